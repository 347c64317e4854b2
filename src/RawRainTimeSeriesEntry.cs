/*
 * Links each entity to the raw rain series of its nearest RainArea ancestor in the UD entity
 * hierarchy by adding "{Tag}_{seriesId}" to the entity's description. EnrichEntities resolves the
 * hierarchy once, walks up from each entity's node, and passes any RainArea it finds to
 * EnrichEntity. If the hierarchy service or definition is missing, it logs an error and enriches
 * nothing. Entities without a RainArea parent, or whose area has no raw rain series, are logged as
 * warnings and skipped. Validate keeps Tag to letters and digits.
 */
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Hierarchies;
using FendaVia.Influx.Em2sExtensions.DataSources;
using FendaVia.Influx.Em2sExtensions.Hierarchies;
using FendaVia.Influx.Entities;

namespace FendaVia.Influx.MachineLearning;

[DataContract(Namespace = Constants.XmlNamespace)]
[LocalizableDisplayName(typeof(MachineLearningResources), nameof(MachineLearningResources.RawRainTimeSeriesEntry))]
public class RawRainTimeSeriesEntry : AlgorithmEntry, IContextualValidatableObject
{
    /// <summary>
    ///     Regular expression Tag naming rule
    /// </summary>
    private static readonly Regex AlphaNumericRegex =
        new("^[0-9a-z]+$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    ///     Default constructor.
    /// </summary>
    public RawRainTimeSeriesEntry()
    {
        // The default tag satisfies the alphanumeric rule in Validate.
        Tag = "RawRain";
    }

    [DataMember]
    [LocalizableDisplayName(typeof(MachineLearningResources), nameof(MachineLearningResources.Tag))]
    [ConfigurationPersistable]
    public string Tag { get; set; }

    public override void EnrichEntities(EntityBase[] entities, IAutoConfigurationVersionContext autoConfigurationVersionContext)
    {
        // The logger factory is fetched with GetService, while the hierarchy service is fetched
        // with GetServiceOrNull and its null case is handled below.
        var logger = autoConfigurationVersionContext.GetService<ILoggerFactory>()
                                                    .CreateLogger<RawRainTimeSeriesEntry>();

        var hierarchyService = autoConfigurationVersionContext.GetServiceOrNull<IHierarchyService>();
        var hierarchyDefinition = hierarchyService?.GetDefinition(UDHierarchyDefinitions.UDEntityHierarchy);
        // A null here means either the service or the definition was not found; both cases stop
        // the whole run.
        if (hierarchyDefinition is null)
        {
            logger.LogError("No hierarchy found with name {HierarchyName}", UDHierarchyDefinitions.UDEntityHierarchy);
            return;
        }

        foreach (var entity in entities)
        {
            var node = hierarchyService.GetNode(hierarchyDefinition, entity.Id);
            // An entity that has no node in the hierarchy also reaches the warning, through the
            // null-conditional call.
            var parent = node?.FindParent<RainArea>();
            if (parent is null)
            {
                logger.LogWarning("No parent of type RainArea found for entity \"{EntityName}\" ({EntityId}) ", entity.Name,
                                  entity.Id);
                continue;
            }

            // These two checks skip the entity without logging when the found parent is not backed
            // by a RainArea entity.
            if (parent.Node is not EntityHierarchyNode entityNode)
                continue;

            if (entityNode.Entity is not RainArea rainArea)
                continue;

            EnrichEntity(autoConfigurationVersionContext, entity, rainArea, logger);
        }
    }

    public void Validate(IObjectValidationContext context)
    {
        if (AlphaNumericRegex.IsMatch(Tag))
            return;
        context.AddPropertyError(() => Tag, (string)LocalizableString.FromResource(typeof(MachineLearningResources), nameof(MachineLearningResources.AlphanumericalTagOnly)));
    }

    private void EnrichEntity(IAutoConfigurationVersionContext context, EntityBase entity, RainArea rainArea, ILogger logger)
    {
        var rawRainTimeSeries = rainArea.GetRawRainTimeSeries();
        if (rawRainTimeSeries is null)
        {
            logger.LogWarning("No raw rain series found for  \"{EntityName}\" ({EntityId}) ", rainArea.Name, rainArea.Id);
            return;
        }

        // For example, Tag "RawRain" and series Id 7 give "RawRain_7".
        var extra = $"{Tag}_{rawRainTimeSeries.Id}";
        entity.AppendToDescription(extra);
        context.UpdateEntity(entity);
    }
}
