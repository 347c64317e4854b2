using FendaVia.Em2s;
using FendaVia.Influx.Indicators;
using FendaVia.Influx.Indicators.Calculs.Calculator;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace FendaVia.Influx.MachineLearning.Indicators.Computation
{
    /// <summary>
    /// Lets the user pick the aggregation function for indicator data.
    /// </summary>
    [DataContract(Namespace = "http://schemas.fendavia.com/configuration/1.0.0")]
    [LocalizableDisplayName(typeof(MachineLearningResources), nameof(MachineLearningResources.StandardAggregation))]
    public class StandardAggregation : ComputationBase
    {
        /// <summary>
        /// Defines which aggregation function to use to aggregate indicator data.
        /// </summary>
        [DataMember]
        [LocalizableDisplayName(typeof(MachineLearningResources), nameof(MachineLearningResources.AggregationFunction))]
        [FendaVia.Em2s.Configuration.ConfigurationPersistable]
        public AggregationFunction AggregationFunction { get; set; }
    }
}
