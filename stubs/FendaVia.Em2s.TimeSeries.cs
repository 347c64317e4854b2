// Stand-in of the host platform: scalar time series, their samples and the sample store.
using FendaVia.Influx.Entities;

namespace FendaVia.Em2s.TimeSeries;

/// <summary>
/// A series of double samples.
/// </summary>
public class ScalarTimeSeries : EntityBase
{
    public ScalarDataSource? Source { get; set; }

    public Quantity? Quantity { get; set; }

    public ScalarTimeSeries? WarningLowerThresholdTimeSeries { get; set; }

    public ScalarTimeSeries? WarningUpperThresholdTimeSeries { get; set; }

    public ScalarTimeSeries AssignNameIfNotConfigured(string name)
    {
        if (string.IsNullOrEmpty(Name))
            Name = name;
        return this;
    }

    public ScalarTimeSeries AssignSourceIfNotConfigured(Func<ScalarDataSource?> source)
    {
        Source ??= source();
        return this;
    }

    public ScalarTimeSeries AssignMnemonicIfNotConfigured(Func<string> mnemonic)
    {
        if (string.IsNullOrEmpty(Mnemonic))
            Mnemonic = mnemonic();
        return this;
    }

    public ScalarTimeSeries AssignStandardQuantityIfNotConfigured(Quantity quantity)
    {
        Quantity ??= quantity;
        return this;
    }
}

/// <summary>
/// Base of the sources that feed a series.
/// </summary>
public abstract class ScalarDataSource
{
}

/// <summary>
/// A reference to a series; an embedded one holds a series of its own.
/// </summary>
public class ScalarTimeSeriesReference(bool isEmbedded) : EntityReference<ScalarTimeSeries>
{
    public bool IsEmbedded => isEmbedded;
}

/// <summary>
/// One sample of a series.
/// </summary>
public readonly record struct DataSample<T>(DateTime Time, T Value, bool IsValid = true, bool IsMissing = false)
{
    public static DataSample<T> CreateMissing(DateTime time) => new(time, default!, false, true);

    public DataSample<T> DuplicateWithValidity(bool isValid) => this with { IsValid = isValid };
}

/// <summary>
/// Sample state checks.
/// </summary>
public static class DataSampleHelper
{
    public static bool IsInvalid<T>(this DataSample<T> sample) => !sample.IsValid;

    public static bool IsInvalidOrMissing<T>(this DataSample<T> sample) => sample.IsMissing || !sample.IsValid;

    public static bool IsValidAndNotMissing<T>(this DataSample<T> sample) => !sample.IsInvalidOrMissing();
}

/// <summary>
/// The stored samples of the series, by series and time.
/// </summary>
public sealed class SampleStore
{
    readonly Dictionary<Guid, SortedList<DateTime, DataSample<double>>> samples = new();

    public void Add(ScalarTimeSeries series, DataSample<double> sample)
    {
        if (!samples.TryGetValue(series.Id, out var list))
            samples[series.Id] = list = new SortedList<DateTime, DataSample<double>>();
        list[sample.Time] = sample;
    }

    /// <summary>
    /// The sample stored at that time, missing when there is none.
    /// </summary>
    public DataSample<double> Get(ScalarTimeSeries series, DateTime time) =>
        samples.TryGetValue(series.Id, out var list) && list.TryGetValue(time, out var sample) ? sample : DataSample<double>.CreateMissing(time);

    /// <summary>
    /// The samples stored in [from, to).
    /// </summary>
    public IEnumerable<DataSample<double>> Range(ScalarTimeSeries series, DateTime from, DateTime to) =>
        samples.GetValueOrDefault(series.Id)?.Values.Where(sample => sample.Time >= from && sample.Time < to) ?? [];
}
