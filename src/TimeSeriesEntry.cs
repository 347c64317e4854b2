/*
 * Configures a tagged scalar time series that auto-configuration attaches to target entities,
 * together with threshold-based events on that series. During enrichment each entity gets an
 * existing or newly attached series under Tag, and the template series fills in its name, source,
 * mnemonic and quantity only where those are still unset. When a threshold has GenerateEvent set,
 * CreateEventDefinition builds one definition keyed by the template series id. RegisterEvent finds
 * that definition by the same id, so it must run afterwards. It then wires a per-series detector
 * that checks the sample against the thresholds, moves the event onto the series' owner and adds
 * chart details.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Metadata;
using FendaVia.Em2s.TimeSeries;
using Lordetro.Em2s.Application.Entities;
using FendaVia.Influx.Client;
using FendaVia.Influx.Events;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Execution;
using FendaVia.Influx.MachineLearning.Events;
using FendaVia.Influx.ScriptingEngine;
using FendaVia.Influx.TimeSeries;

namespace FendaVia.Influx.MachineLearning;

/// <summary>
/// TimeSeries
/// </summary>
[DataContract(Namespace = "http://schemas.fendavia.com/configuration/1.0.0")]
[LocalizableDisplayName(typeof(MachineLearningResources), nameof(MachineLearningResources.TimeSeriesEntry))]
public class TimeSeriesEntry : AlgorithmEntry, IContextualValidatableObject
{
    #region Construction

    /// <summary>
    /// Initializes a new instance of the <see cref="TimeSeriesEntry" /> class.
    /// </summary>
    public TimeSeriesEntry()
    {
        // The template series lives inside this reference, which is what gets serialized, so it
        // has to exist before the next line, whose setter writes through it.
        ScalarTimeSeriesReference = new ScalarTimeSeriesReference(true);
        // The default source is a ModelScalarDataSource, the only source type Validate accepts.
        ScalarTimeSeries = new ScalarTimeSeries { Source = new ModelScalarDataSource() };
        // Starts empty, so CanGenerateEvent stays false until a threshold with GenerateEvent is
        // added.
        Thresholds = new Collection<SensorThreshold>();
    }

    #endregion

    #region Properties

    /// <inheritdoc />
    public override bool CanGenerateEvent => Thresholds.Any(static threshold => threshold.GenerateEvent) ;

    /// <summary>
    ///     Gets or sets the Device ML output defined by this entry.
    /// </summary>
    [DataMember]
    [LocalizableDisplayName(typeof(MachineLearningResources), nameof(MachineLearningResources.Tag))]
    [ConfigurationPersistable]
    public string Tag { get; set; }

    /// <summary>
    ///     Gets or sets a value indicating whether display in popup.
    /// </summary>
    [DataMember]
    [LocalizableDisplayName(typeof(MachineLearningResources), nameof(MachineLearningResources.DisplayInPopup))]
    [ConfigurationPersistable]
    public bool DisplayInPopup { get; set; }

    /// <summary>
    ///     Gets or sets the set of <see cref="SensorThreshold" /> that trigger an event.
    /// </summary>
    [DataMember]
    [ConfigurationPersistable]
    [LocalizableDisplayName(typeof(MachineLearningResources), nameof(MachineLearningResources.Thresholds))]
    public Collection<SensorThreshold> Thresholds { get; set; }

    /// <summary>
    /// Gets or sets the event configuration.
    /// </summary>
    /// <value>
    /// The event configuration.
    /// </value>
    [DataMember]
    [ConfigurationPersistable]
    [LocalizableDisplayName(typeof(MachineLearningResources), nameof(MachineLearningResources.EventConfiguration))]
    public MachineLearningEventConfiguration EventConfiguration { get; set; }

    #endregion

    #region Properties

    /// <summary>
    ///     Gets or sets the scalar time series.
    /// </summary>
    public ScalarTimeSeries ScalarTimeSeries
    {
        get => ScalarTimeSeriesReference.Instance;
        set => ScalarTimeSeriesReference.Instance = value;
    }

    /// <summary>
    /// Private but serialized under the public name ScalarTimeSeries and marked as a required
    /// reference; the public property only reads and writes its Instance.
    /// </summary>
    [DataMember(Name = "ScalarTimeSeries")]
    [ConfigurationPersistable]
    [LocalizableDisplayName(typeof(MachineLearningResources), nameof(MachineLearningResources.ScalarTimeSeries))]
    [RequiredEntityReference]
    private ScalarTimeSeriesReference ScalarTimeSeriesReference { get; set; }

    #endregion

    /// <inheritdoc />
    public override void EnrichEntities(EntityBase[] entities, IAutoConfigurationVersionContext autoConfigurationVersionContext)
    {
        // Each entity is enriched on its own; one that cannot get a series is skipped without
        // affecting the rest.
        foreach(EntityBase entity in entities)
        {
            EnrichEntity(entity, autoConfigurationVersionContext);
        }
    }

    #region Implementation of IValidatableObject

    /// <inheritdoc />
    public void Validate(IObjectValidationContext context)
    {
        if(ScalarTimeSeries != null)
        {
            // No source, or any other source type, is reported on the ScalarTimeSeries property; a
            // null template series passes validation.
            if(ScalarTimeSeries.Source == null || !( ScalarTimeSeries.Source is ModelScalarDataSource ))
            {
                context.AddPropertyError(() => ScalarTimeSeries, MachineLearningResources.RequiredSource);
            }
        }
    }

    #endregion

    #region Overrides of AlgorithmEntry

    /// <inheritdoc />
    public override IEnumerable<EventDefinition> CreateEventDefinition()
    {
        // A definition needs an event configuration, a template series and at least one
        // event-generating threshold; otherwise no events exist for this entry.
        if(EventConfiguration == null || ScalarTimeSeries == null || !Thresholds.Any(e => e.GenerateEvent))
        {
            return Array.Empty<EventDefinition>();
        }

        // The template series id becomes the definition id, the key RegisterEvent uses to find
        // this definition again.
        EventDefinition definition = EventDefinition.Create(
            ScalarTimeSeries.Id,
            EventCategory.AlgorithmEvent,
            EventConfiguration.EventType,
            LocalizableString.FromString(EventConfiguration.Name),
            EventConfiguration.GetEventQuantificationMethod(),
            EventConfiguration.GetOccurrenceQuantificationMethod());

        definition.WithQuantificationUnit(EventConfiguration.Quantity);
        return new[] { definition };
    }

    /// <inheritdoc />
    public override void RegisterEvent(
        EntityBase entity,
        IExecutionEntityStore store,
        IEnumerable<EventDefinition> eventDefinitions,
        IEntityEventDependencies dependencies)
    {
        // An absent definition means this entry produced none, so nothing is registered;
        // SingleOrDefault throws if two definitions share the id.
        EventDefinition eventDefinition = eventDefinitions.SingleOrDefault(e => e.Id == ScalarTimeSeries.Id);
        if(eventDefinition == null)
        {
            return;
        }

        if(entity is not ScalarTimeSeries series)
        {
            return;
        }

        // The lambda captures series, so each registered entity checks its own samples against the
        // shared Thresholds.
        IEventDefinitionInstance eventInstance = dependencies.RegisterEventInstantMethod(
            entity,
            eventDefinition,
            (_, context) => DetectTimeSeriesEvent(context, Thresholds, series),
            series);

        // The event is moved to the series' owner: to its parent when the series is its own root,
        // to the root when that is another entity, and it stays on the series when there is no
        // parent. A root that is not an EntityBase leaves the attachment unchanged.
        object root = series.GetRoot();
        EntityBase attachedEntity = series;
        if(root != null && root is EntityBase entityBaseRoot)
        {
            if(ReferenceEquals(root, series) && entityBaseRoot.Parent != null)
            {
                attachedEntity = entityBaseRoot.Parent;
            }
            else if(!ReferenceEquals(entityBaseRoot, series))
            {
                attachedEntity = entityBaseRoot;
            }

            eventInstance?.ChangeAttachedEntity(attachedEntity);
        }

        // EventConfiguration is non-null whenever the definition came from this entry's
        // CreateEventDefinition, which returns nothing without it.
        eventInstance?.SetMinimalDetectionDuration(EventConfiguration.MinimalDetectionDuration);
        eventInstance?.SetCloseDuration(EventConfiguration.AutoCloseDuration);

        // Content is registered per entity type, so the handler checks the id and only builds the
        // chart for events on this attached entity.
        dependencies.RegisterEventDetailsContent(
            eventDefinition,
            attachedEntity.GetType(),
            (e, _, entityDetails) =>
            {
                if(e.Id != attachedEntity.Id)
                {
                    return;
                }

                // The chart shows the series with its thresholds drawn as annotations in the
                // series' quantity.
                entityDetails.MainChart.CreateGroup()
                    .AddTimeSeries(series)
                    .AddAnnotations(Thresholds, series.Quantity);
            });
    }

    #endregion

    internal void AddTimeSeriesToExtraDisplayOptions(
        EntityBase entity,
        ScalarTimeSeries scalarTimeSeries)
    {
        // Nothing is added when the entity has no ExtraDisplayOptions, and matching by mnemonic
        // stops repeated enrichment from adding the same series twice.
        if(entity.TryGetAttachedProperty(out ExtraDisplayOptions options))
        {
            if(!options.Series.Any(series => series.TimeSeries?.Mnemonic == scalarTimeSeries.Mnemonic))
            {
                options.Series.Add(new ExtraDisplayOptionsTimeSeries(scalarTimeSeries));
            }
        }
    }

    private void EnrichEntity(EntityBase entity, IAutoConfigurationVersionContext autoConfigurationVersionContext)
    {
        IModelMetadata modelMetadata = autoConfigurationVersionContext.GetService<IModelMetadata>();

        // The Tag string serves both as the attachment key and as its display text.
        AttachedEntityTag tag = AttachedEntityTag.Create(Tag, LocalizableString.FromString(Tag));
        // An existing attached series with this tag is reused; otherwise one is created through
        // the context, and an entity the context can't attach one to is skipped.
        if(!entity.TryGetAttachedScalarTimeSeries(autoConfigurationVersionContext.Entities, tag, out ScalarTimeSeries timeSeries)
           && !autoConfigurationVersionContext.TryAttachScalarTimeSeries(entity, tag, out timeSeries))
        {
            return;
        }

        // Each assignment keeps a value already set on the attached series. The source and the
        // mnemonic are passed as delegates, and the mnemonic falls back to Tag.
        timeSeries
            .AssignNameIfNotConfigured(ScalarTimeSeries.Name)
            .AssignSourceIfNotConfigured(() => CopySource(modelMetadata))
            .AssignMnemonicIfNotConfigured(() => Tag);

        // A null template quantity leaves the attached series' quantity as it is.
        if(ScalarTimeSeries.Quantity != null)
        {
            timeSeries.AssignStandardQuantityIfNotConfigured(ScalarTimeSeries.Quantity);
        }

        // Extra display option support
        if(DisplayInPopup)
        {
            AddTimeSeriesToExtraDisplayOptions(entity, timeSeries);
        }
    }

    /// <summary>
    /// Creates a new object of the template source's runtime type and copies over only the
    /// properties the model metadata marks as configuration persistable, so each attached series
    /// gets its own source object. Activator.CreateInstance needs a public parameterless
    /// constructor. The final as-cast yields null for a type that is not a ModelScalarDataSource.
    /// </summary>
    private ModelScalarDataSource CopySource(IModelMetadata modelMetadata)
    {
        if(ScalarTimeSeries.Source == null)
        {
            return null;
        }

        Type sourceType = ScalarTimeSeries.Source.GetType();
        TypeMetadataBase metadata = modelMetadata.GetTypeMetadata(sourceType);

        object clonedSource = Activator.CreateInstance(sourceType);

        foreach(PropertyMetadata property in metadata.Properties.Where(p => p.IsConfigurationPersistable))
        {
            object value = property.GetValue(ScalarTimeSeries.Source);
            property.SetValue(clonedSource, value);
        }

        return clonedSource as ModelScalarDataSource;
    }

    private EventData DetectTimeSeriesEvent(EntityEventInstantDataComputeContext context, IList<SensorThreshold> thresholds, ScalarTimeSeries timeSeries)
    {
        DataSample<double> value = context.Get(timeSeries);
        // An invalid or missing sample produces an empty event at the context time rather than no
        // result.
        if(DataSampleHelper.IsInvalidOrMissing(value))
        {
            return EventData.CreateEmpty(context.Time);
        }

        // Thresholds are tried in list order and conditions within each; the first condition that
        // holds wins. For example, if the first and second thresholds both accept a value of 95,
        // the event carries 95 and the first threshold's Level.
        foreach(SensorThreshold threshold in thresholds.Where(t => t.GenerateEvent))
        {
            foreach(ConfigurationCondition condition in threshold.Conditions)
            {
                if(condition.IsConditionVerified(value.Value))
                {
                    EventData detectedData = EventData.Create(context.Time, value.Value);
                    detectedData.ContextualData = threshold.Level;
                    return detectedData;
                }
            }
        }

        return EventData.CreateEmpty(context.Time);
    }
}
