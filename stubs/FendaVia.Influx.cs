// Stand-in of the host platform: the base of the network entities.
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;

namespace FendaVia.Influx;

/// <summary>
/// A network entity, with its series reached by property name or by attachment tag.
/// </summary>
public class InfluxEntity : EntityBase
{
    public ScalarTimeSeries? GetAttachedScalarTimeSeries(string tag) => AttachedScalarTimeSeries.GetValueOrDefault(tag);

    /// <summary>
    /// The series that the entity's series reference property of that name points at.
    /// </summary>
    public ScalarTimeSeries? GetScalarTimeSeriesByPropertyName(string propertyName) =>
        (GetType().GetProperty(propertyName)?.GetValue(this) as EntityReference<ScalarTimeSeries>)?.Instance;
}
