// Stand-in of the host platform: the details panel of an event and its chart.
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Entities;

namespace FendaVia.Influx.Client;

/// <summary>
/// The details shown for an event.
/// </summary>
public sealed class EntityDetails
{
    public Chart MainChart { get; } = new();
}

/// <summary>
/// A chart made of groups.
/// </summary>
public sealed class Chart
{
    public List<ChartGroup> Groups { get; } = new();

    public ChartGroup CreateGroup()
    {
        var group = new ChartGroup();
        Groups.Add(group);
        return group;
    }
}

/// <summary>
/// A group of series and annotations in a chart.
/// </summary>
public sealed class ChartGroup
{
    public List<ScalarTimeSeries> TimeSeries { get; } = new();

    public List<string> Annotations { get; } = new();

    public ChartGroup AddTimeSeries(ScalarTimeSeries series)
    {
        TimeSeries.Add(series);
        return this;
    }

    public ChartGroup CreateScalarTimeSeries(ScalarTimeSeries series) => AddTimeSeries(series);

    /// <summary>
    /// Adds the series' threshold series to the group.
    /// </summary>
    public ChartGroup AddChildrenTimeSeries(ChartGroup group, ScalarTimeSeries series)
    {
        foreach (var child in new[] { series.WarningLowerThresholdTimeSeries, series.WarningUpperThresholdTimeSeries })
        {
            if (child != null)
                group.AddTimeSeries(child);
        }
        return this;
    }

    public ChartGroup AddAnnotations(IEnumerable<SensorThreshold> thresholds, Quantity? quantity)
    {
        Annotations.AddRange(thresholds.Select(threshold => $"{threshold.Level} {quantity?.Name}".TrimEnd()));
        return this;
    }
}
