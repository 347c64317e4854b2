/*
 * Keeps only level meters and flow meters whose Type is Reservoir, so closest-entity searches
 * consider reservoir sensors only.
 */
using System.Runtime.Serialization;
using FendaVia.Em2s;
using FendaVia.Influx.Entities;

namespace FendaVia.Influx.MachineLearning;

[DataContract(Namespace = Constants.XmlNamespace)]
[LocalizableDisplayName(typeof(MachineLearningResources), nameof(MachineLearningResources.ResourceLevelMeterFilter))]
public class ResourceLevelMeterFilter : ClosestItemFilter
{
    public override bool Filter(IEntityBase entity)
    {
        if (entity is LevelMeter levelMeter && levelMeter.Type == SensorWithLevelType.Reservoir)
            return true;
        // Every other entity type is rejected.
        return entity is FlowMeter flowmeter && flowmeter.Type == SensorWithLevelType.Reservoir;
    }
}
