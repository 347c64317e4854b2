/*
 * An abstract base for indicator computation options with a DataContract name and a localized
 * display name. It has no members, and CountAggregation and StandardAggregation derive from it.
 */
using FendaVia.Em2s;
using FendaVia.Influx.Indicators;
using FendaVia.Influx.Indicators.Calculs.Calculator;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace FendaVia.Influx.MachineLearning.Indicators.Computation
{
    [DataContract(Name = "ComputationBase", Namespace = "http://schemas.fendavia.com/configuration/1.0.0")]
    [LocalizableDisplayName(typeof(MachineLearningResources), nameof(MachineLearningResources.CountAggregation))]
    public abstract class ComputationBase
    {
        protected ComputationBase() { }
    }
}
