// Stand-in of the host platform: event definitions, their registry and the event manager.
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Client;
using FendaVia.Influx.Execution;

namespace FendaVia.Influx.Events;

public enum EventCategory
{
    Unknown,
    AlgorithmEvent,
    Userdefined
}

public enum EventConfigurationQuantificationMethod
{
    DetectionCount
}

/// <summary>
/// Units of event quantification.
/// </summary>
public enum StandardQuantities
{
}

/// <summary>
/// A category of events.
/// </summary>
public class EventType : EntityBase
{
}

/// <summary>
/// The definition of an event; registered ones stand in one registry.
/// </summary>
public sealed class EventDefinition
{
    static readonly Dictionary<Guid, EventDefinition> Registry = new();

    EventDefinition(Guid id, LocalizableString name)
    {
        Id = id;
        Name = name;
    }

    public Guid Id { get; }

    public LocalizableString Name { get; }

    public EventCategory Category { get; private init; }

    public EventType? EventType { get; private init; }

    public EventConfigurationQuantificationMethod EventQuantificationMethod { get; private init; }

    public EventConfigurationQuantificationMethod OccurrenceQuantificationMethod { get; private init; }

    public StandardQuantities? QuantificationUnit { get; private set; }

    public static IReadOnlyCollection<EventDefinition> Registered => Registry.Values;

    public static EventDefinition Create(Guid id, EventCategory category, EventType? eventType, LocalizableString name,
        EventConfigurationQuantificationMethod eventQuantificationMethod, EventConfigurationQuantificationMethod occurrenceQuantificationMethod) =>
        new(id, name)
        {
            Category = category,
            EventType = eventType,
            EventQuantificationMethod = eventQuantificationMethod,
            OccurrenceQuantificationMethod = occurrenceQuantificationMethod
        };

    public EventDefinition WithQuantificationUnit(StandardQuantities unit)
    {
        QuantificationUnit = unit;
        return this;
    }

    public void Register() => Registry[Id] = this;

    public static void ClearCustomEventDefinitionRegistration(IEnumerable<Guid> ids)
    {
        foreach (var id in ids)
            Registry.Remove(id);
    }
}

/// <summary>
/// The result of one evaluation: a detection with its value, or empty.
/// </summary>
public sealed class EventData
{
    EventData(DateTime time, double? value)
    {
        Time = time;
        Value = value;
    }

    public DateTime Time { get; }

    public double? Value { get; }

    public object? ContextualData { get; set; }

    public bool IsEmpty => Value == null;

    public static EventData Create(DateTime time, double value) => new(time, value);

    public static EventData CreateEmpty(DateTime time) => new(time, null);
}

/// <summary>
/// The time evaluated and the stored samples at that time.
/// </summary>
public sealed class EntityEventInstantDataComputeContext(DateTime time, SampleStore samples)
{
    public DateTime Time => time;

    public DataSample<double> Get(ScalarTimeSeries series) => samples.Get(series, time);
}

/// <summary>
/// A registered instant method, its attached entity and durations.
/// </summary>
public interface IEventDefinitionInstance
{
    void ChangeAttachedEntity(EntityBase entity);

    void SetMinimalDetectionDuration(TimeSpan duration);

    void SetCloseDuration(TimeSpan duration);
}

/// <summary>
/// What a factory registers events with.
/// </summary>
public interface IEntityEventDependencies
{
    IEventDefinitionInstance RegisterEventInstantMethod(EntityBase entity, EventDefinition definition,
        Func<EntityBase, EntityEventInstantDataComputeContext, EventData> method, params ScalarTimeSeries[] dependencies);

    void RegisterEventDetailsContent(EventDefinition definition, Type entityType, Action<EntityBase, EntityEvent, EntityDetails> content);
}

/// <summary>
/// Registers the events of a module.
/// </summary>
public interface IEntityEventFactory
{
    void InitializeEventDependencies(IExecutionEntityStore store, IEntityEventDependencies dependencies);
}

/// <summary>
/// Where modules register their event factories.
/// </summary>
public interface IEventManagerConfiguration
{
    void RegisterEntityEventFactory(IEntityEventFactory factory);
}

/// <summary>
/// A raised event.
/// </summary>
public sealed class EntityEvent(EventDefinition definition, EntityBase attachedEntity, DateTime openTime, double value, object? contextualData)
{
    public EventDefinition Definition => definition;

    public EntityBase AttachedEntity => attachedEntity;

    public DateTime OpenTime => openTime;

    public DateTime? CloseTime { get; internal set; }

    public double Value => value;

    public object? ContextualData => contextualData;

    public EntityDetails Details { get; } = new();
}

/// <summary>
/// The event manager: runs the registered factories, evaluates their instant methods over the stored
/// samples, and opens and closes events.
/// </summary>
public sealed class EventManager(SampleStore samples) : IEventManagerConfiguration, IEntityEventDependencies
{
    readonly List<IEntityEventFactory> factories = new();
    readonly List<Instance> instances = new();
    readonly List<(EventDefinition Definition, Type EntityType, Action<EntityBase, EntityEvent, EntityDetails> Content)> contents = new();

    public IReadOnlyCollection<IEventDefinitionInstance> Instances => instances;

    public void RegisterEntityEventFactory(IEntityEventFactory factory) => factories.Add(factory);

    public void Initialize(IExecutionEntityStore store)
    {
        foreach (var factory in factories)
            factory.InitializeEventDependencies(store, this);
    }

    public IEventDefinitionInstance RegisterEventInstantMethod(EntityBase entity, EventDefinition definition,
        Func<EntityBase, EntityEventInstantDataComputeContext, EventData> method, params ScalarTimeSeries[] dependencies)
    {
        var instance = new Instance(entity, definition, method) { AttachedEntity = entity };
        instances.Add(instance);
        return instance;
    }

    public void RegisterEventDetailsContent(EventDefinition definition, Type entityType, Action<EntityBase, EntityEvent, EntityDetails> content) =>
        contents.Add((definition, entityType, content));

    /// <summary>
    /// Evaluates each instance at each step of [from, to), a detection lasting its step: an event opens
    /// once detections have lasted the minimal detection duration, and closes after the close duration
    /// without a detection.
    /// </summary>
    public IReadOnlyList<EntityEvent> Evaluate(DateTime from, DateTime to, TimeSpan step)
    {
        var events = new List<EntityEvent>();
        foreach (var instance in instances)
        {
            EntityEvent? open = null;
            EventData? first = null;
            DateTime lastDetection = default;
            for (var time = from; time < to; time += step)
            {
                var data = instance.Method(instance.Entity, new EntityEventInstantDataComputeContext(time, samples));
                if (!data.IsEmpty)
                {
                    first ??= data;
                    lastDetection = time;
                    if (open == null && time + step - first.Time >= instance.MinimalDetectionDuration)
                        events.Add(open = new EntityEvent(instance.Definition, instance.AttachedEntity, first.Time, first.Value!.Value, first.ContextualData));
                }
                else if (open == null)
                {
                    first = null;
                }
                else if (time - lastDetection >= instance.CloseDuration)
                {
                    open.CloseTime = time;
                    open = null;
                    first = null;
                }
            }
        }

        foreach (var entityEvent in events)
        {
            foreach (var content in contents.Where(content => content.Definition == entityEvent.Definition &&
                                                              content.EntityType.IsInstanceOfType(entityEvent.AttachedEntity)))
                content.Content(entityEvent.AttachedEntity, entityEvent, entityEvent.Details);
        }
        return events;
    }

    sealed class Instance(EntityBase entity, EventDefinition definition, Func<EntityBase, EntityEventInstantDataComputeContext, EventData> method)
        : IEventDefinitionInstance
    {
        public EntityBase Entity => entity;

        public EventDefinition Definition => definition;

        public Func<EntityBase, EntityEventInstantDataComputeContext, EventData> Method => method;

        public required EntityBase AttachedEntity { get; set; }

        public TimeSpan MinimalDetectionDuration { get; private set; }

        public TimeSpan CloseDuration { get; private set; }

        public void ChangeAttachedEntity(EntityBase entity) => AttachedEntity = entity;

        public void SetMinimalDetectionDuration(TimeSpan duration) => MinimalDetectionDuration = duration;

        public void SetCloseDuration(TimeSpan duration) => CloseDuration = duration;
    }
}
