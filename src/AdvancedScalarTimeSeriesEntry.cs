/*
 * Watches selected scalar time series against lower and upper threshold series, and raises a
 * user-defined event when a value falls outside that band. During auto-configuration,
 * EnrichEntities gives each scalar series any missing lower or upper threshold series, backed by a
 * model data source. It adds these to the context and updates the series' root entity. At
 * execution, CreateEventDefinition builds one definition keyed by Identifier. RegisterEvent finds
 * that definition again by the same Identifier and registers DetectTimeSeriesEvent as the
 * per-instant check over the series and its thresholds. When the series has a root entity, the
 * event and its details chart are attached to that root.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using FendaVia.Influx.Events;
using Microsoft.Extensions.Logging;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Execution;
using FendaVia.Influx.MachineLearning.Events;
using FendaVia.Influx.Client;
using FendaVia.Influx.ScriptingEngine;
using FendaVia.Influx.TimeSeries;

namespace FendaVia.Influx.MachineLearning;

[DataContract(Namespace = "http://schemas.fendavia.com/configuration/1.0.0")]
[LocalizableDisplayName(typeof(MachineLearningResources), nameof(MachineLearningResources.AdvancedScalarTimeSeriesEntry))]
public sealed class AdvancedScalarTimeSeriesEntry : AlgorithmEntry
{
    #region Constructors

    /// <summary>
    /// Each new entry gets its own Identifier, which becomes the event definition id in
    /// CreateEventDefinition and is matched again in RegisterEvent.
    /// </summary>
    public AdvancedScalarTimeSeriesEntry()
    {
        Identifier = Guid.NewGuid();
    }

    #endregion

    #region Properties
    /// <summary>
    /// Events are possible only with an event configuration; without one, CreateEventDefinition
    /// returns an empty sequence.
    /// </summary>
    public override bool CanGenerateEvent => EventConfiguration != null;

    /// <summary>
    /// Persisted with the configuration, so the event definition id stays the same after the
    /// configuration is reloaded instead of taking the constructor's new value.
    /// </summary>
    [DataMember]
    [ConfigurationPersistable]
    [LocalizableDisplayName(typeof(MachineLearningResources), nameof(MachineLearningResources.EventConfiguration))]
    public Guid Identifier { get; set; }

    /// <summary>
    /// Supplies the event type, name, quantification methods, unit, minimal detection duration and
    /// auto-close duration; null turns event generation off.
    /// </summary>
    [DataMember]
    [ConfigurationPersistable]
    [LocalizableDisplayName(typeof(MachineLearningResources), nameof(MachineLearningResources.EventConfiguration))]
    public MachineLearningEventConfiguration EventConfiguration { get; set; }
    #endregion

    #region Methods

    /// <summary>
    /// The logger is created once for the whole batch and stays null when the context offers no
    /// logger factory; non-scalar entities are then skipped without a warning.
    /// </summary>
    public override void EnrichEntities(EntityBase[] entities, IAutoConfigurationVersionContext autoConfigurationVersionContext)
    {
        var logger = autoConfigurationVersionContext.TryGetService<ILoggerFactory>()?.CreateLogger<AdvancedScalarTimeSeriesEntry>();
        foreach (EntityBase entity in entities)
        {
            EnrichEntity(entity, autoConfigurationVersionContext, logger);
        }
    }

    /// <summary>
    /// Yields one definition whose id is Identifier and whose quantification unit is the configured
    /// quantity.
    /// </summary>
    public override IEnumerable<EventDefinition> CreateEventDefinition()
    {
        if (EventConfiguration == null)
            return Array.Empty<EventDefinition>();

        EventDefinition result = EventDefinition.Create(Identifier, EventCategory.Userdefined,
            EventConfiguration.EventType, LocalizableString.FromString(EventConfiguration.Name),
            EventConfiguration.GetEventQuantificationMethod(), EventConfiguration.GetOccurrenceQuantificationMethod());
        result.WithQuantificationUnit(EventConfiguration.Quantity);
        return [result];
    }

    /// <summary>
    /// Does nothing for non-scalar entities, for series with neither threshold, or when no supplied
    /// definition has this entry's Identifier. SingleOrDefault throws if more than one definition
    /// shares that id.
    /// </summary>
    public override void RegisterEvent(EntityBase entity, IExecutionEntityStore store, IEnumerable<EventDefinition> eventDefinitions, IEntityEventDependencies dependencies)
    {
        if (entity is not ScalarTimeSeries scalarTimeSeries) return;
        if (scalarTimeSeries.WarningUpperThresholdTimeSeries is null && scalarTimeSeries.WarningLowerThresholdTimeSeries is null) return;

        var eventDefinition = eventDefinitions.SingleOrDefault(e => e.Id == Identifier);
        if (eventDefinition is null) return;

        // Declaring the series and its thresholds as dependencies makes their samples readable
        // through context.Get in DetectTimeSeriesEvent. A threshold may still be null here, so the
        // list is filtered before registration.
        List<ScalarTimeSeries?> timeSeriesDependencies =
        [
            scalarTimeSeries,
            scalarTimeSeries.WarningLowerThresholdTimeSeries,
            scalarTimeSeries.WarningUpperThresholdTimeSeries
        ];
        var eventInstance = dependencies.RegisterEventInstantMethod(entity, eventDefinition,
            (e, context) => DetectTimeSeriesEvent(context, scalarTimeSeries), timeSeriesDependencies.SelectNonNull().ToArray());

        // The event belongs to the series itself unless the series has a root entity; in that case
        // both the event instance and the details handler below use the root.
        EntityBase attachedEntity = scalarTimeSeries;

        if (scalarTimeSeries.GetRoot() is EntityBase root)
        {
            eventInstance.ChangeAttachedEntity(root);
            attachedEntity = root;
        }
        eventInstance.SetMinimalDetectionDuration(EventConfiguration.MinimalDetectionDuration);
        eventInstance.SetCloseDuration(EventConfiguration.AutoCloseDuration);

        // The handler is registered per entity type, so it can run for other entities of that
        // type. The id check limits the chart to the entity this event is attached to.
        dependencies.RegisterEventDetailsContent(eventDefinition, attachedEntity.GetType(), (e, @event, entityDetails) =>
        {
            //Only handle the event in his "parent" context
            if (e.Id != attachedEntity.Id)
                return;

            // The watched series is drawn in a new group of the main chart, together with the
            // series added by AddChildrenTimeSeries.
            var mainChart = entityDetails.MainChart.CreateGroup();
            mainChart.CreateScalarTimeSeries(scalarTimeSeries).AddChildrenTimeSeries(mainChart, scalarTimeSeries);
        });
    }

    /// <summary>
    /// Adds only the thresholds that are missing, so running this again on an enriched series
    /// changes nothing. New thresholds take the series' quantity and its root as parent, and the
    /// root is updated only when at least one threshold was added.
    /// </summary>
    private void EnrichEntity(EntityBase entity, IAutoConfigurationVersionContext autoConfigurationVersionContext, ILogger<AdvancedScalarTimeSeriesEntry>? logger)
    {
        if (entity is not ScalarTimeSeries scalarTimeSeries)
        {
            logger?.LogWarning("Advanced Scalartimeseries entry only works with scalartimeseries. {EntityId} is not a scalar timeseries", entity.Id);
            return;
        }

        var parent = scalarTimeSeries.GetRoot() as EntityBase;
        bool changed = false;

        if (scalarTimeSeries.WarningLowerThresholdTimeSeries == null)
        {
            var lowerThreshold = new ScalarTimeSeries()
            {
                Name = MachineLearningResources.Minimum,
                Source = new ModelScalarDataSource(),
                Quantity = scalarTimeSeries.Quantity,
                Parent = parent
            };

            scalarTimeSeries.WarningLowerThresholdTimeSeries = lowerThreshold;
            autoConfigurationVersionContext.AddEntity(lowerThreshold);
            changed = true;
        }
        if (scalarTimeSeries.WarningUpperThresholdTimeSeries == null)
        {
            var upperThreshold = new ScalarTimeSeries()
            {
                Name = MachineLearningResources.Maximum,
                Source = new ModelScalarDataSource(),
                Quantity = scalarTimeSeries.Quantity,
                Parent = parent
            };

            scalarTimeSeries.WarningUpperThresholdTimeSeries = upperThreshold;
            autoConfigurationVersionContext.AddEntity(upperThreshold);
            changed = true;
        }

        if (changed)
            autoConfigurationVersionContext.UpdateEntity(parent);
    }

    /// <summary>
    /// An invalid or missing sample gives an empty result at the current time. Otherwise the lower
    /// threshold is checked first, then the upper, and the first breach yields event data carrying
    /// the sample value. An invalid or missing threshold is ignored, and a value equal to a
    /// threshold raises nothing. Example: with thresholds 10 and 20, a sample of 25 gives event
    /// data with value 25, while a sample of 20 gives an empty result.
    /// </summary>
    private EventData DetectTimeSeriesEvent(EntityEventInstantDataComputeContext context, ScalarTimeSeries timeSeries)
    {
        DataSample<double> cleaned = context.Get(timeSeries);
        if (cleaned.IsInvalidOrMissing())
            return EventData.CreateEmpty(context.Time);
        if (timeSeries.WarningLowerThresholdTimeSeries != null)
        {
            var lowerThreshold = context.Get(timeSeries.WarningLowerThresholdTimeSeries);
            if (lowerThreshold.IsValidAndNotMissing() && cleaned.Value < lowerThreshold.Value)
                return EventData.Create(context.Time, cleaned.Value);
        }
        if (timeSeries.WarningUpperThresholdTimeSeries != null)
        {
            var upperThreshold = context.Get(timeSeries.WarningUpperThresholdTimeSeries);
            if (upperThreshold.IsValidAndNotMissing() && cleaned.Value > upperThreshold.Value)
                return EventData.Create(context.Time, cleaned.Value);
        }
        return EventData.CreateEmpty(context.Time);
    }
    #endregion
}
