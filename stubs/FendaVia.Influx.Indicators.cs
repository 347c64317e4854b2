// Stand-in of the host platform: indicators, their registration and their computation.
using FendaVia.Em2s;
using FendaVia.Em2s.Hierarchies;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Indicators.Calculs.Calculator;

namespace FendaVia.Influx.Indicators;

/// <summary>
/// An indicator of the entities of one type.
/// </summary>
public abstract class Indicator(Type entityType, string identifier, LocalizableString name, Quantity? quantity)
{
    public Type EntityType => entityType;

    public string Identifier => identifier;

    public LocalizableString Name => name;

    public Quantity? Quantity => quantity;

    public TimeSpan DefaultAggregationPeriod { get; set; }
}

/// <summary>
/// An indicator computed by a method of the module.
/// </summary>
public abstract class Indicator<TValue>(Type entityType, string identifier, LocalizableString name, Quantity? quantity,
    Func<object, IIndicatorComputeContext, Task<IEnumerable<TValue>>> compute) : Indicator(entityType, identifier, name, quantity)
{
    public Task<IEnumerable<TValue>> ComputeAsync(object instance, IIndicatorComputeContext context) => compute(instance, context);
}

/// <summary>
/// An indicator giving one sample per aggregation period.
/// </summary>
public sealed class ScalarIndicator(Type entityType, string identifier, LocalizableString name, Quantity? quantity,
    Func<object, IIndicatorComputeContext, Task<IEnumerable<DataSample<double>>>> compute)
    : Indicator<DataSample<double>>(entityType, identifier, name, quantity, compute)
{
    public static ScalarIndicator Create(Type entityType, string identifier, LocalizableString name, Quantity? quantity,
        Func<object, IIndicatorComputeContext, Task<IEnumerable<DataSample<double>>>> compute) => new(entityType, identifier, name, quantity, compute);
}

/// <summary>
/// An indicator giving named values.
/// </summary>
public sealed class InstantIndicator(Type entityType, string identifier, LocalizableString name, Quantity? quantity,
    Func<object, IIndicatorComputeContext, Task<IEnumerable<DoubleNamedValue>>> compute)
    : Indicator<DoubleNamedValue>(entityType, identifier, name, quantity, compute)
{
    public static InstantIndicator Create(Type entityType, string identifier, LocalizableString name, Quantity? quantity,
        Func<object, IIndicatorComputeContext, Task<IEnumerable<DoubleNamedValue>>> compute) => new(entityType, identifier, name, quantity, compute);
}

/// <summary>
/// A named value.
/// </summary>
public sealed record DoubleNamedValue(string Name, double? Value)
{
    public static DoubleNamedValue Create(string name, double? value) => new(name, value);
}

/// <summary>
/// Registers the indicators of the application.
/// </summary>
public interface IIndicatorManager
{
    void Register(Indicator indicator);
}

/// <summary>
/// The registered indicators.
/// </summary>
public sealed class IndicatorManager : IIndicatorManager
{
    public List<Indicator> Indicators { get; } = new();

    public void Register(Indicator indicator) => Indicators.Add(indicator);
}

/// <summary>
/// What an indicator is computed over: [From, To) cut into aggregation periods.
/// </summary>
public interface IIndicatorComputeContext
{
    IHierarchyService HierarchyService { get; }

    IServiceProvider ServiceProvider { get; }

    DateTime From { get; }

    DateTime To { get; }

    TimeSpan AggregationPeriod { get; }
}

/// <summary>
/// The compute context the host hands to an indicator.
/// </summary>
public sealed record IndicatorComputeContext(IHierarchyService HierarchyService, IServiceProvider ServiceProvider, DateTime From, DateTime To,
    TimeSpan AggregationPeriod) : IIndicatorComputeContext;

/// <summary>
/// A built computation: series, sample filter and computers.
/// </summary>
public sealed record IndicatorContext(IIndicatorComputeContext ComputeContext, ScalarTimeSeries[] Series, IScalarSampleFilter? SampleFilter,
    ISamplesComputer SamplesComputer, ISamplesComputer? SeriesComputer, ISamplesComputer? ResultsComputer);

/// <summary>
/// Collects the series, filter and computers of a computation; the samples computer averages until set.
/// </summary>
public abstract class IndicatorContextBuilder<TContextBuilder>(IIndicatorComputeContext context)
{
    ScalarTimeSeries[] series = [];
    IScalarSampleFilter? sampleFilter;
    ISamplesComputer samplesComputer = new AggregationComputer(AggregationFunction.Average);
    ISamplesComputer? seriesComputer;

    public void RegisterTimeSeries(ScalarTimeSeries[] timeSeries) => series = timeSeries;

    public void UseSampleFilter(IScalarSampleFilter filter) => sampleFilter = filter;

    public void UseSamplesComputer(AggregationFunction function) => samplesComputer = new AggregationComputer(function);

    public void UseSamplesComputer(ISamplesComputer computer) => samplesComputer = computer;

    public TContextBuilder UseSeriesComputer(AggregationFunction function) => UseSeriesComputer(new AggregationComputer(function));

    public TContextBuilder UseSeriesComputer(ISamplesComputer computer)
    {
        seriesComputer = computer;
        return (TContextBuilder)(object)this;
    }

    protected IndicatorContext Build(ISamplesComputer? resultsComputer) =>
        new(context, series, sampleFilter, samplesComputer, seriesComputer, resultsComputer);
}

/// <summary>
/// Builds the context of a scalar indicator.
/// </summary>
public sealed class ScalarIndicatorContextBuilder(IIndicatorComputeContext context) : IndicatorContextBuilder<ScalarIndicatorContextBuilder>(context)
{
    public static ScalarIndicatorContextBuilder Create(IIndicatorComputeContext context) => new(context);

    public IndicatorContext BuildIndicatorContext() => Build(null);
}

/// <summary>
/// Builds the context of an instant indicator, with its results computer.
/// </summary>
public sealed class InstantIndicatorContextBuilder(IIndicatorComputeContext context) : IndicatorContextBuilder<InstantIndicatorContextBuilder>(context)
{
    ISamplesComputer? resultsComputer;

    public static InstantIndicatorContextBuilder Create(IIndicatorComputeContext context) => new(context);

    public InstantIndicatorContextBuilder UseResultsComputer(AggregationFunction function) => UseResultsComputer(new AggregationComputer(function));

    public InstantIndicatorContextBuilder UseResultsComputer(ISamplesComputer computer)
    {
        resultsComputer = computer;
        return this;
    }

    public IndicatorContext BuildIndicatorContext() => Build(resultsComputer);
}

public interface IScalarIndicatorComputer
{
    Task<IEnumerable<DataSample<double>>> ComputeAsync(IndicatorContext context);
}

public interface IInstantIndicatorComputer
{
    Task<double?> ComputeAsync(IndicatorContext context);
}

/// <summary>
/// Per period and series, the samples that the filter accepts go to the samples computer; the
/// per-series values go to the series computer, one sample per period, missing when no value and
/// invalid when an input was. The instant result reduces the period values with the results computer.
/// </summary>
public sealed class IndicatorComputer(SampleStore samples) : IScalarIndicatorComputer, IInstantIndicatorComputer
{
    public Task<IEnumerable<DataSample<double>>> ComputeAsync(IndicatorContext context)
    {
        var result = new List<DataSample<double>>();
        var compute = context.ComputeContext;
        for (var start = compute.From; start < compute.To; start += compute.AggregationPeriod)
        {
            var end = start + compute.AggregationPeriod < compute.To ? start + compute.AggregationPeriod : compute.To;
            var values = new List<DataSample<double>>();
            foreach (var series in context.Series)
            {
                var used = samples.Range(series, start, end).Where(sample => context.SampleFilter?.CanUseSample(sample) ?? !sample.IsMissing).ToList();
                if (used.Count > 0 && context.SamplesComputer.ComputeSamples(new IndicatorComputationContext(used)) is { } value)
                    values.Add(new DataSample<double>(start, value, used.All(sample => sample.IsValid)));
            }
            var period = values.Count > 0 ? context.SeriesComputer!.ComputeSamples(new IndicatorComputationContext(values)) : null;
            result.Add(period is { } total ? new DataSample<double>(start, total, values.All(sample => sample.IsValid)) : DataSample<double>.CreateMissing(start));
        }
        return Task.FromResult<IEnumerable<DataSample<double>>>(result);
    }

    async Task<double?> IInstantIndicatorComputer.ComputeAsync(IndicatorContext context)
    {
        var periods = (await ComputeAsync(context)).Where(sample => !sample.IsMissing).ToList();
        return periods.Count > 0 ? context.ResultsComputer!.ComputeSamples(new IndicatorComputationContext(periods)) : null;
    }
}
