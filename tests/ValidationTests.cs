/*
 * Builds a configuration of indicators and algorithm entries that break validation rules, and
 * checks that host.Validate reports exactly the expected errors. Each error is formatted as the
 * target's type name, property name and message, then sorted, so the order in which the host
 * reports them does not matter.
 */
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.MachineLearning.Entities;
using FendaVia.Influx.MachineLearning.Indicators.Computation;

namespace FendaVia.Influx.MachineLearning.Tests;

/// <summary>
/// Validation of the module's configuration objects by the host.
/// </summary>
public class ValidationTests
{
    /// <summary>
    /// An empty ScalarDataSource subtype other than the ModelScalarDataSource used by
    /// TestHost.Series, and the expected list holds no error for it.
    /// </summary>
    sealed class OtherSource : ScalarDataSource
    {
    }

    [Fact]
    public void Validate_ReturnsEachBrokenRuleWithItsObjectAndProperty()
    {
        var host = TestHost.Load();
        var otherSource = new TimeSeriesEntry { Tag = "x" };
        otherSource.ScalarTimeSeries.Source = new OtherSource();
        var indicators = new MachineLearningIndicators();
        // The zero period and the missing samples computer each give an error, and of the two
        // description filters only the blank one is reported, with an empty property name.
        indicators.Definitions.Add(new ScalarIndicatorDefinition
        {
            DefaultAggregationPeriod = TimeSpan.Zero,
            SeriesComputer = new CountAggregation(),
            EntityFilters = { new DescriptionFilter { Description = " " }, new DescriptionFilter { Description = "north" } }
        });
        // The dash in "no-dash" and the space in "raw rain" break the alphanumeric rule, the null
        // series gives two errors, the advanced entry fails because its minimal detection duration
        // is not positive, and the "Valid" entry gives no error.
        host.Configure(indicators, TestHost.Model("ml",
            new ClosestEntityEntry { Tag = "no-dash", TimeSeries = { otherSource } },
            new RawRainTimeSeriesEntry { Tag = "raw rain" },
            new TimeSeriesEntry { Tag = "y", ScalarTimeSeries = null! },
            new AdvancedScalarTimeSeriesEntry { EventConfiguration = new() { AutoCloseDuration = TimeSpan.FromHours(1) } },
            TestHost.Entry("Valid", 10)));

        var errors = host.Validate().Select(error => $"{error.Target.GetType().Name}.{error.PropertyName}: {error.Message}").Order();

        Assert.Equal(new[]
        {
            "ClosestEntityEntry.Tag: Tag content can only contain alphanumerical characters (A to Z and 0 to 9)",
            "DescriptionFilter.: Entity description is required",
            "MachineLearningEventConfiguration.MinimalDetectionDuration: The MinimalDetectionDuration field must be positive.",
            "RawRainTimeSeriesEntry.Tag: Tag content can only contain alphanumerical characters (A to Z and 0 to 9)",
            "ScalarIndicatorDefinition.DefaultAggregationPeriod: The DefaultAggregationPeriod field must be a positive duration.",
            "ScalarIndicatorDefinition.SamplesComputer: The SamplesComputer field is required.",
            "TimeSeriesEntry.ScalarTimeSeries: Required source",
            "TimeSeriesEntry.ScalarTimeSeriesReference: The ScalarTimeSeriesReference reference is required."
        }, errors);
    }
}
