/*
 * Finds, for each entity that has a location, the nearest other located entities that pass every
 * filter, and attaches their time series under indexed tags. EnrichEntities adds text of the form
 * "{Tag}-{i}_{id}" to each entity's description. It also creates or renames one scalar series per
 * TimeSeries entry and neighbour index i. RegisterEvent later looks those series up by
 * "{seriesTag}-{i}" and registers each child entry's events on them. Both paths rank neighbours
 * with the same two helpers, so index i points to the same neighbour as long as the entity set,
 * locations and filters stay the same between the calls.
 */
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Events;
using FendaVia.Influx.Execution;

namespace FendaVia.Influx.MachineLearning;

[DataContract(Namespace = Constants.XmlNamespace)]
[LocalizableDisplayName(typeof(MachineLearningResources), nameof(MachineLearningResources.ClosestEntityEntry))]
public class ClosestEntityEntry : AlgorithmEntry, IContextualValidatableObject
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
    public ClosestEntityEntry()
    {
        // The default tag satisfies the alphanumeric rule checked in Validate; a value like
        // "Closest-1" would not.
        Tag = "Closest";
        Filters = new List<ClosestItemFilter>();
        TimeSeries = new List<TimeSeriesEntry>();
    }

    /// <summary>
    /// The result is true if any child series entry can generate events, and false when TimeSeries
    /// is empty.
    /// </summary>
    public override bool CanGenerateEvent => TimeSeries.Any(series => series.CanGenerateEvent);

    /// <summary>
    /// Used as the prefix of the description text that UpdateEntityDescription adds for each
    /// neighbour.
    /// </summary>
    [DataMember]
    [LocalizableDisplayName(typeof(MachineLearningResources), nameof(MachineLearningResources.Tag))]
    [ConfigurationPersistable]
    public string Tag { get; set; }

    /// <summary>
    ///     Number of entities to find
    /// </summary>
    [DataMember]
    [LocalizableDisplayName(typeof(MachineLearningResources), nameof(MachineLearningResources.NumberOfEntities))]
    [ConfigurationPersistable]
    public int NumberOfEntities { get; set; }

    /// <summary>
    /// Each entry is applied once per neighbour index, under its own Tag with "-{index}" added to
    /// the end.
    /// </summary>
    [DataMember]
    [LocalizableDisplayName(typeof(MachineLearningResources), nameof(MachineLearningResources.TimeSeriesEntry))]
    [ConfigurationPersistable]
    public IList<TimeSeriesEntry> TimeSeries { get; set; }

    /// <summary>
    /// An entity must pass every filter to be a neighbour candidate; a null or empty list means no
    /// filtering.
    /// </summary>
    [DataMember]
    [LocalizableDisplayName(typeof(MachineLearningResources), nameof(MachineLearningResources.Filters))]
    [ConfigurationPersistable]
    public IList<ClosestItemFilter> Filters { get; set; }

    public override IEnumerable<EventDefinition> CreateEventDefinition()
    {
        var eventDefinitions = new List<EventDefinition>();
        // The definitions are collected once per child entry, not once per neighbour;
        // RegisterEvent reuses them for every index.
        foreach (var timeSeriesEntry in TimeSeries) eventDefinitions.AddRange(timeSeriesEntry.CreateEventDefinition());

        return eventDefinitions;
    }

    public override void RegisterEvent(EntityBase entity, IExecutionEntityStore store, IEnumerable<EventDefinition> eventDefinitions,
        IEntityEventDependencies dependencies)
    {
        // Nothing is registered unless the entity is an InfluxEntity and also a localizable entity
        // with a non-null location.
        if (entity is not InfluxEntity influxEntity || entity is not ILocalizableEntity { Location: not null })
            return;

        // Keep only entities having a location
        var entitiesWithCoordinates = GetEntitiesWithCoordinates(store.Entities);

        // Get scalar time series of those entities
        foreach (var timeSeriesEntry in TimeSeries)
        {
            var closestEntities = GetClosestEntities(entitiesWithCoordinates, entity);
            for (var i = 0; i < closestEntities.Count; ++i)
            {
                // This rebuilds the tag that AppendExtraSeries attached; for example, entry tag
                // "Flow" and i = 1 give "Flow-1".
                var tag = $"{timeSeriesEntry.Tag}-{i}";
                var scalarTimeSeries = influxEntity.GetAttachedScalarTimeSeries(tag);
                timeSeriesEntry.RegisterEvent(scalarTimeSeries, store, eventDefinitions, dependencies);
            }
        }
    }

    public override void EnrichEntities(EntityBase[] entities, IAutoConfigurationVersionContext autoConfigurationVersionContext)
    {
        // Keep only entities having a location
        var entitiesWithCoordinates = GetEntitiesWithCoordinates(autoConfigurationVersionContext.Entities);

        foreach (var entity in entities)
        {
            // An entity without a location gets an empty list, so it is left unchanged.
            var closestEntities = GetClosestEntities(entitiesWithCoordinates, entity);
            for (var i = 0; i < closestEntities.Count; ++i)
            {
                var closestEntity = closestEntities[i];
                UpdateEntityDescription(entity, i, closestEntity);
                AppendExtraSeries(entity, i, closestEntity, autoConfigurationVersionContext);
                // This is called once per neighbour, after both the description and the extra
                // series have been updated.
                autoConfigurationVersionContext.UpdateEntity(entity);
            }
        }
    }

    /// <summary>
    ///     Gets entities having a location that pass all filters
    /// </summary>
    /// <param name="entities"></param>
    /// <returns></returns>
    private IEnumerable<ILocalizableEntity> GetEntitiesWithCoordinates(ReadOnlyCollection<EntityBase> entities)
    {
        // The query is lazy, so the location check and the filters run again each time
        // GetClosestEntities enumerates it.
        var filteredEntities = entities.OfType<ILocalizableEntity>()
                                       .Where(localizableEntity => localizableEntity.Location != null);

        // Apply filters
        if (Filters?.Any() == true)
        {
            // Each Where captures its own filter variable, so the conditions are combined with
            // AND.
            foreach (var filter in Filters)
                filteredEntities = filteredEntities.Where(entity => filter.Filter(entity));
        }

        return filteredEntities;
    }

    /// <summary>
    ///     Gets closest entities
    /// </summary>
    /// <param name="entitiesWithCoordinates"></param>
    /// <param name="entity"></param>
    /// <returns>Closest entities, excluding the specified entity</returns>
    private List<ILocalizableEntity> GetClosestEntities(IEnumerable<ILocalizableEntity> entitiesWithCoordinates, EntityBase entity)
    {
        if (entity is not ILocalizableEntity localizableEntity || localizableEntity.Location == null)
            return [];

        // The entity itself is excluded by Id. Candidates are sorted by ascending distance, and
        // the stable OrderBy keeps source order for ties. Take returns fewer items when there are
        // not enough candidates, and none when NumberOfEntities is zero or negative.
        return entitiesWithCoordinates.Where(e => e.Id != entity.Id)
                                      .Select(e => new
                                                   {
                                                       Entity = e,
                                                       Distance = DistanceHelper.ComputeDistance(e.Location, localizableEntity.Location)
                                                   })
                                      .OrderBy(e => e.Distance)
                                      .Take(NumberOfEntities)
                                      .Select(e => e.Entity)
                                      .ToList();
    }

    private void UpdateEntityDescription(EntityBase entity, int index, IEntityBase closestEntity)
    {
        // For example, Tag "Closest", index 0 and neighbour Id 42 give "Closest-0_42".
        var value = $"{Tag}-{index}_{closestEntity.Id}";
        entity.AppendToDescription(value);
    }

    private void AppendExtraSeries(EntityBase entity, int index, IEntityBase closestEntity, IAutoConfigurationVersionContext autoConfigurationVersionContext)
    {
        foreach (var timeSeriesEntry in TimeSeries)
        {
            var tag = $"{timeSeriesEntry.Tag}-{index}";
            // For example, a series named "Level" and a neighbour named "North" give "Level
            // North".
            var customName = timeSeriesEntry.ScalarTimeSeries.Name + " " + closestEntity.Name;
            var attachedEntityTag = AttachedEntityTag.Create(tag, LocalizableString.FromString(tag));

            // A series that already exists for this index is not recreated. Its name is corrected
            // only when it differs other than by case.
            if (entity.TryGetAttachedScalarTimeSeries(autoConfigurationVersionContext.Entities, attachedEntityTag,
                                                      out var existingAttachedTimeSeries))
            {
                if (!existingAttachedTimeSeries.Name
                                               .Equals(customName, StringComparison.InvariantCultureIgnoreCase))
                {
                    existingAttachedTimeSeries.Name = customName;
                    autoConfigurationVersionContext.UpdateEntity(existingAttachedTimeSeries);
                }

                // Also add them in the display override so it shows up in the info panel
                if (timeSeriesEntry.DisplayInPopup)
                    timeSeriesEntry.AddTimeSeriesToExtraDisplayOptions(entity, existingAttachedTimeSeries);
                // This skips the creation steps below, which apply only when no series with this
                // tag is attached yet.
                continue;
            }

            // Create new time series for the closest item

            // 1. Set tag name
            var originalTag = timeSeriesEntry.Tag;
            // The child's EnrichEntities creates the series under its own Tag, so the indexed tag
            // is set here and the original is put back after creation.
            timeSeriesEntry.Tag = tag;

            // 2. Create
            timeSeriesEntry.EnrichEntities([entity], autoConfigurationVersionContext);

            // 3. set the name
            if (entity.TryGetAttachedScalarTimeSeries(autoConfigurationVersionContext.Entities, attachedEntityTag, out var scalarTimeSeries))
            {
                // The new series gets the same name format that the existing-series branch
                // enforces.
                scalarTimeSeries.Name = customName;
            }

            // 4. restore tag.
            timeSeriesEntry.Tag = originalTag;
        }
    }

    public void Validate(IObjectValidationContext context)
    {
        // The tag must be at least one ASCII letter or digit, in any case, with no other
        // characters.
        if (AlphaNumericRegex.IsMatch(Tag))
            return;
        context.AddPropertyError(() => Tag, (string)LocalizableString.FromResource(typeof(MachineLearningResources), nameof(MachineLearningResources.AlphanumericalTagOnly)));
    }
}
