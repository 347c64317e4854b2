// Stand-in of the host platform: the computers of the indicator calculation.
using FendaVia.Em2s.TimeSeries;

namespace FendaVia.Influx.Indicators.Calculs.Calculator;

public enum AggregationFunction
{
    Sum,
    Average,
    Minimum,
    Maximum
}

/// <summary>
/// The samples a computer reduces.
/// </summary>
public interface IIndicatorComputationContext
{
    IEnumerable<DataSample<double>> Samples { get; }
}

/// <summary>
/// Reduces samples to one value.
/// </summary>
public interface ISamplesComputer
{
    double? ComputeSamples(IIndicatorComputationContext context);
}

/// <summary>
/// Tells which samples take part in a computation.
/// </summary>
public interface IScalarSampleFilter
{
    bool CanUseSample(DataSample<double> sample);
}

/// <summary>
/// The samples handed to a computer.
/// </summary>
public sealed record IndicatorComputationContext(IEnumerable<DataSample<double>> Samples) : IIndicatorComputationContext;

/// <summary>
/// Reduces samples with an aggregation function; no value without samples.
/// </summary>
public sealed class AggregationComputer(AggregationFunction function) : ISamplesComputer
{
    public double? ComputeSamples(IIndicatorComputationContext context)
    {
        var values = context.Samples.Select(sample => sample.Value).ToList();
        if (values.Count == 0)
            return null;
        return function switch
        {
            AggregationFunction.Sum => values.Sum(),
            AggregationFunction.Average => values.Average(),
            AggregationFunction.Minimum => values.Min(),
            _ => values.Max()
        };
    }
}
