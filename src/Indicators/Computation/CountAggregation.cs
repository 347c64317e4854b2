/*
 * A computation option whose computer returns the number of samples in the context and ignores
 * their values.
 */
using FendaVia.Em2s;
using FendaVia.Influx.Indicators;
using FendaVia.Influx.Indicators.Calculs.Calculator;
using System.Runtime.Serialization;

namespace FendaVia.Influx.MachineLearning.Indicators.Computation
{
    [DataContract(Namespace = "http://schemas.fendavia.com/configuration/1.0.0")]
    [LocalizableDisplayName(typeof(MachineLearningResources), nameof(MachineLearningResources.CountAggregation))]
    public class CountAggregation: ComputationBase
    {
        public ISamplesComputer GetComputeMethod()
        {
            // Each call returns a new CounterComputer, which holds no state.
            return new CounterComputer();
        }

        class CounterComputer : ISamplesComputer
        {
            public double? ComputeSamples(IIndicatorComputationContext context)
            {
                // The count is returned as a double, so an empty sample set gives 0 and never
                // null.
                return context.Samples.Count();
            }
        }
    }
}
