using System.Runtime.Serialization;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;

namespace FendaVia.Influx.MachineLearning.Entities;

/// <summary>
/// Singleton entity holding the configured indicator definitions; each definition is registered as
/// indicators when the application starts.
/// </summary>
[DataContract(Namespace = "http://schemas.fendavia.com/configuration/1.0.0")]
[LocalizableDisplayName(typeof(MachineLearningResources), nameof(MachineLearningResources.MachineLearningIndicators))]
public class MachineLearningIndicators : EntityBase
{
    /// <summary>
    /// Definitions starts empty so a new singleton can be iterated without a null check.
    /// </summary>
    public MachineLearningIndicators()
    {
        Definitions = new List<IndicatorDefinition>();
    }

    /// <summary>
    /// The indicator definitions.
    /// </summary>
    [DataMember]
    [ConfigurationPersistable]
    [LocalizableDisplayName(typeof(MachineLearningResources), nameof(MachineLearningResources.Definitions))]
    public IList<IndicatorDefinition> Definitions { get; set; }
}
