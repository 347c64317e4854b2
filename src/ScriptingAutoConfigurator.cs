/*
 * Runs each scripting model's algorithm entries against the entities its tag filter selects. For
 * every model with algorithm settings, it scans all context entities and collects those whose
 * description contains the filter. It also collects scalar time series reached through the
 * entities' scalar-series references and through their embedded flow-and-volumes references.
 * Property lists come from the model metadata service and are cached per type for the whole run.
 * Nothing happens without scripting models or without that service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Metadata;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Entities;
using FendaVia.Influx.ScriptingEngine;

namespace FendaVia.Influx.MachineLearning;

public class ScriptingAutoConfigurator : IConfigurationVersionAutoConfigurator
{
    public void Configure(IAutoConfigurationVersionContext context)
    {
        // (1) Get scripting models
        IEnumerable<ScriptingModel> scriptingModels = context.Entities.OfType<ScriptingModel>();

        // OfType is a deferred query, so it is evaluated here and again by the loop below.
        if(!scriptingModels.Any())
            return;

        IModelMetadata? modelMetadata = context.TryGetService<IModelMetadata>();

        if (modelMetadata == null)
            return;

        // Cache the properties per type to lower the amount of reflection needed
        var propertiesPerType = new Dictionary<Type, PropertyMetadata[]>();

        // (2) Get tags
        foreach (ScriptingModel scriptingModel in scriptingModels)
        {
            if (scriptingModel.GetAttachedProperty<AlgorithmSettings>() is not { } algorithmSettings)
                continue;

            // (3) Get entities that need these data
            List<EntityBase> matchingEntities = new();
            // The cache of scalar-series property lists is shared by all models, so each type's
            // list is built from metadata only once per run.
            CollectMatchingEntities(context, modelMetadata, propertiesPerType, algorithmSettings, matchingEntities);

            if (matchingEntities.Count == 0)
                continue;

            // (4) Call enrich entities
            foreach (AlgorithmEntry algorithmEntry in algorithmSettings.Extensions)
                algorithmEntry.EnrichEntities(matchingEntities.ToArray(), context);
        }
    }

    /// <summary>
    /// The same entity can be added more than once, for example when its own description matches
    /// and another entity also references it through a scalar-series property. The list is passed
    /// on as collected.
    /// </summary>
    private static void CollectMatchingEntities(IAutoConfigurationVersionContext context, IModelMetadata modelMetadata,
                                                Dictionary<Type, PropertyMetadata[]> propertiesPerType,
                                                AlgorithmSettings algorithmSettings, List<EntityBase> matchingEntities)
    {
        foreach (EntityBase entity in context.Entities)
        {
            // Check if the entity describes itself with the tag filter
            if (HasTagFilterInDescription(entity, algorithmSettings.TagFilter))
                matchingEntities.Add(entity);

            // On a cache miss, the list is built once and reused for later entities of that type
            // and for later models.
            if (!propertiesPerType.TryGetValue(entity.GetType(), out PropertyMetadata[]? properties))
            {
                properties = GetScalarTimeSeriesProperties(entity.GetType(), modelMetadata);
                propertiesPerType.Add(entity.GetType(), properties);
            }

            // Check all the properties that contain a scalartimeseries
            foreach (PropertyMetadata property in properties)
            {
                // Only the referenced series is collected, and only when its own description
                // contains the filter; the owning entity is added only by the check above.
                if (property.GetValue(entity) is EntityReference<ScalarTimeSeries> scalarTimeSeriesEntityReference &&
                    HasTagFilterInDescription(scalarTimeSeriesEntityReference.Instance, algorithmSettings.TagFilter))
                    matchingEntities.Add(scalarTimeSeriesEntityReference.Instance!);
            }

            // Check the properties which are EntityReference<EmbeddedFlowAndVolumes>
            foreach (PropertyMetadata property in GetEmbeddedFlowAndVolumesProperties(entity.GetType(), modelMetadata))
            {
                // Embedded instances that are null are skipped. For a set instance, its
                // scalar-series references are checked in the same way, with its property list
                // cached under the instance's runtime type.
                if (property.GetValue(entity) is EntityReference<EmbeddedFlowAndVolumes>
                            embeddedFlowAndVolumesEntityReference
                    && embeddedFlowAndVolumesEntityReference.Instance != null)
                {
                    if (!propertiesPerType.TryGetValue(embeddedFlowAndVolumesEntityReference.Instance.GetType(),
                                                       out PropertyMetadata[]? embeddedFlowAndVolumesProperties))
                    {
                        embeddedFlowAndVolumesProperties =
                            GetScalarTimeSeriesProperties(
                                embeddedFlowAndVolumesEntityReference.Instance.GetType(), modelMetadata);
                        propertiesPerType.Add(embeddedFlowAndVolumesEntityReference.Instance.GetType(),
                                              embeddedFlowAndVolumesProperties);
                    }

                    foreach (PropertyMetadata propertyMetadata in embeddedFlowAndVolumesProperties)
                    {
                        if (propertyMetadata.GetValue(embeddedFlowAndVolumesEntityReference.Instance) is
                                EntityReference<ScalarTimeSeries> scalarTimeSeriesEntityReference
                            && HasTagFilterInDescription(scalarTimeSeriesEntityReference.Instance,
                                                         algorithmSettings.TagFilter))
                            matchingEntities.Add(scalarTimeSeriesEntityReference.Instance!);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns false for a blank filter or a null entity or description. Otherwise it is a
    /// case-insensitive substring test, so the filter "ml" matches the description "HTML export".
    /// </summary>
    private static bool HasTagFilterInDescription(EntityBase? entity, string? tag)
    {
        if (string.IsNullOrWhiteSpace(tag))
            return false;

        if (entity == null)
            return false;

        return entity.Description?.Contains(tag, StringComparison.InvariantCultureIgnoreCase) == true;
    }

    /// <summary>
    /// Keeps data-member properties that are entity references assignable to a scalar-series
    /// reference, leaving out the listed identity and metadata properties. A type without metadata
    /// yields an empty array.
    /// </summary>
    private static PropertyMetadata[] GetScalarTimeSeriesProperties(Type entityType,
                                                                    IModelMetadata modelMetadata)
    {
        var excludeProperties = new[]
        {
            "Id",
            "Name",
            "Description",
            "Mnemonic",
            "Parent",
            "ParentReference",
            "VersionId",
            "Attributes"
        };

        // Get the types
        TypeMetadataBase? metadata = modelMetadata.GetTypeMetadata(entityType);
        if (metadata == null)
            return Array.Empty<PropertyMetadata>();

        // Load the properties
        return metadata.Properties
                       .Where(p => !string.IsNullOrWhiteSpace(p.DataMemberName) &&
                                   !excludeProperties.Contains(p.Name) &&
                                   p.IsEntityReference &&
                                   typeof(EntityReference<ScalarTimeSeries>).IsAssignableFrom(p.Type.ClrType))
                       .ToArray();
    }

    /// <summary>
    /// Uses the same selection rules as GetScalarTimeSeriesProperties, but for embedded
    /// flow-and-volumes references. This result is not cached, so it is rebuilt for every entity
    /// scanned.
    /// </summary>
    private static PropertyMetadata[] GetEmbeddedFlowAndVolumesProperties(Type entityType,
                                                                          IModelMetadata modelMetadata)
    {
        var excludeProperties = new[]
        {
            "Id",
            "Name",
            "Description",
            "Mnemonic",
            "Parent",
            "ParentReference",
            "VersionId",
            "Attributes"
        };

        // Get the types
        TypeMetadataBase? metadata = modelMetadata.GetTypeMetadata(entityType);
        if (metadata == null)
            return Array.Empty<PropertyMetadata>();

        // Load the properties
        return metadata.Properties
                       .Where(p => !string.IsNullOrWhiteSpace(p.DataMemberName) &&
                                   !excludeProperties.Contains(p.Name) &&
                                   p.IsEntityReference &&
                                   typeof(EntityReference<EmbeddedFlowAndVolumes>).IsAssignableFrom(p.Type.ClrType))
                       .ToArray();
    }
}
