// Stand-in of the host platform: the network entities, attached properties and thresholds.
using System.Runtime.Serialization;
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;

namespace FendaVia.Influx.Entities;

/// <summary>
/// The kind of place a level or flow meter measures.
/// </summary>
public enum SensorWithLevelType
{
    Unknown,
    Reservoir
}

/// <summary>
/// A located level meter.
/// </summary>
public class LevelMeter : InfluxEntity, ILocalizableEntity
{
    public Location? Location { get; set; }

    public SensorWithLevelType Type { get; set; }

    [DataMember]
    public EntityReference<ScalarTimeSeries> Level { get; set; } = new();
}

/// <summary>
/// A located flow meter; its series are embedded.
/// </summary>
public class FlowMeter : InfluxEntity, ILocalizableEntity
{
    public Location? Location { get; set; }

    public SensorWithLevelType Type { get; set; }

    [DataMember]
    public EntityReference<EmbeddedFlowAndVolumes> FlowAndVolumes { get; set; } = new();
}

/// <summary>
/// The flow series embedded in a meter.
/// </summary>
public class EmbeddedFlowAndVolumes : EntityBase
{
    [DataMember]
    public EntityReference<ScalarTimeSeries> Flow { get; set; } = new();
}

/// <summary>
/// An area with its raw rain series.
/// </summary>
public class RainArea : InfluxEntity
{
    [DataMember]
    public EntityReference<ScalarTimeSeries> RawRain { get; set; } = new();
}

/// <summary>
/// A physical quantity.
/// </summary>
public class Quantity : EntityBase
{
}

/// <summary>
/// Base of the properties attached to entities of type <typeparamref name="TEntity"/>.
/// </summary>
public abstract class InfluxAttachedProperty<TEntity> where TEntity : EntityBase
{
}

/// <summary>
/// The series shown in the entity's popup.
/// </summary>
public class ExtraDisplayOptions
{
    public IList<ExtraDisplayOptionsTimeSeries> Series { get; } = new List<ExtraDisplayOptionsTimeSeries>();
}

/// <summary>
/// One series shown in a popup.
/// </summary>
public class ExtraDisplayOptionsTimeSeries(ScalarTimeSeries timeSeries)
{
    public ScalarTimeSeries? TimeSeries => timeSeries;
}

/// <summary>
/// A threshold level and the conditions that cross it.
/// </summary>
public class SensorThreshold
{
    public double Level { get; set; }

    public bool GenerateEvent { get; set; }

    public IList<ConfigurationCondition> Conditions { get; set; } = new List<ConfigurationCondition>();
}

/// <summary>
/// Comparison of a condition.
/// </summary>
public enum ConditionOperator
{
    LessThan,
    GreaterThan
}

/// <summary>
/// A comparison of a value with a configured value.
/// </summary>
public class ConfigurationCondition
{
    public ConditionOperator Operator { get; set; }

    public double Value { get; set; }

    public bool IsConditionVerified(double value) => Operator == ConditionOperator.LessThan ? value < Value : value > Value;
}
