using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Entities;
using FendaVia.Influx.MachineLearning.Events;
using FendaVia.Influx.ScriptingEngine;
using FendaVia.Influx.TimeSeries;
using Lordetro.Em2s.Application.Modularity;

// The host's registries are process-wide, as in the platform, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FendaVia.Influx.MachineLearning.Tests;

/// <summary>
/// Builds the configurations the tests run in the stand-in host.
/// </summary>
internal static class TestHost
{
    public static readonly DateTime T0 = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    public static InfluxHost Load()
    {
        var host = new InfluxHost();
        host.Load<MachineLearningModule>();
        return host;
    }

    public static ScriptingModel Model(string tagFilter, params AlgorithmEntry[] entries)
    {
        var settings = new AlgorithmSettings { TagFilter = tagFilter };
        foreach (var entry in entries)
            settings.Extensions.Add(entry);
        var model = new ScriptingModel();
        model.SetAttachedProperty(settings);
        return model;
    }

    public static ScalarTimeSeries Series(string name, string description = "") =>
        new() { Name = name, Description = description, Source = new ModelScalarDataSource() };

    public static LevelMeter Meter(string name, double latitude = 48.85, double longitude = 2.35,
        SensorWithLevelType type = SensorWithLevelType.Unknown, string description = "") =>
        new() { Name = name, Location = new Location(latitude, longitude), Type = type, Description = description };

    public static MachineLearningEventConfiguration Events(string name, double minimalHours = 1, double closeHours = 1) =>
        new() { Name = name, MinimalDetectionDuration = TimeSpan.FromHours(minimalHours), AutoCloseDuration = TimeSpan.FromHours(closeHours) };

    /// <summary>
    /// A time series entry whose one threshold is crossed above <paramref name="level"/>.
    /// </summary>
    public static TimeSeriesEntry Entry(string tag, double level, bool generateEvent = true, double minimalHours = 1, double closeHours = 1)
    {
        var entry = new TimeSeriesEntry { Tag = tag, EventConfiguration = Events(tag, minimalHours, closeHours) };
        entry.ScalarTimeSeries.Name = tag + " series";
        entry.Thresholds.Add(new SensorThreshold
        {
            Level = level,
            GenerateEvent = generateEvent,
            Conditions = { new ConfigurationCondition { Operator = ConditionOperator.GreaterThan, Value = level } }
        });
        return entry;
    }

    /// <summary>
    /// Stores one sample an hour from T0; null leaves that hour without a sample.
    /// </summary>
    public static void Samples(this InfluxHost host, ScalarTimeSeries series, params double?[] values)
    {
        for (var hour = 0; hour < values.Length; hour++)
        {
            if (values[hour] is { } value)
                host.AddSample(series, T0.AddHours(hour), value);
        }
    }
}
