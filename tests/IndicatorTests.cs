/*
 * Checks that indicator definitions held by a MachineLearningIndicators entity become indicators
 * once the host starts, computed for a rain area from the Level series of its child meters. Start
 * configures the area with a north meter (description "north") and a south meter (null
 * description) and then starts the host. Scalar computes the scalar indicator over two hours from
 * T0 and turns each sample into a value, or null when missing, together with its validity flag.
 * Values are aggregated first within each series for a period, then across series, and for instant
 * indicators across periods. The tests cover plain and count aggregation, entity and value
 * filters, and a missing series computer.
 */
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Indicators;
using FendaVia.Influx.Indicators.Calculs.Calculator;
using FendaVia.Influx.MachineLearning.Entities;
using FendaVia.Influx.MachineLearning.Indicators.Computation;
using static FendaVia.Influx.MachineLearning.Tests.TestHost;

namespace FendaVia.Influx.MachineLearning.Tests;

/// <summary>
/// Indicators registered at start and computed over a rain area's descendants.
/// </summary>
public class IndicatorTests
{
    readonly Lordetro.Em2s.Application.Modularity.InfluxHost host = Load();
    readonly RainArea area = new();
    readonly ScalarTimeSeries north = Series("North");
    readonly ScalarTimeSeries south = Series("South");

    /// <summary>
    /// Wraps one aggregation function as a computer for any stage of a definition.
    /// </summary>
    static StandardAggregation Standard(AggregationFunction function) => new() { AggregationFunction = function };

    /// <summary>
    /// Starts with the definitions, each identified by its type name, over a rain area holding a
    /// north meter and a south meter with no description.
    /// </summary>
    void Start(params IndicatorDefinition[] definitions)
    {
        var indicators = new MachineLearningIndicators();
        foreach (var definition in definitions)
        {
            // Using the type name as the identifier lets tests look an indicator up with nameof,
            // so each test passes at most one definition of each type.
            definition.Identifier = definition.GetType().Name;
            definition.Name = "Indicator";
            definition.EntityTypes.Add(nameof(RainArea));
            // Indicators read the Level series of the area's descendants.
            definition.TimeSeriesPropertyName = nameof(LevelMeter.Level);
            indicators.Definitions.Add(definition);
        }
        var northMeter = Meter("North meter", description: "north");
        northMeter.Level.Instance = north;
        var southMeter = Meter("South meter", description: null!);
        southMeter.Level.Instance = south;
        // Both meters become descendants of the area, which is what the indicators aggregate over.
        northMeter.Parent = southMeter.Parent = area;
        host.Configure(area, northMeter, southMeter, indicators);
        // Definitions only become indicators at Start (see ModuleTests), so Start has to follow
        // Configure.
        host.Start();
    }

    async Task<(double? Value, bool IsValid)[]> Scalar() =>
        (await host.ComputeIndicatorAsync<DataSample<double>>(nameof(ScalarIndicatorDefinition), area, T0, T0.AddHours(2)))
        .Select(sample => (sample.IsMissing ? (double?)null : sample.Value, sample.IsValid)).ToArray();

    [Fact]
    public async Task ScalarIndicator_GivesOneSamplePerPeriodFromTheDescendantsSeries()
    {
        Start(new ScalarIndicatorDefinition { SamplesComputer = Standard(AggregationFunction.Average), SeriesComputer = Standard(AggregationFunction.Sum) });
        host.AddSample(north, T0, 10);
        host.AddSample(north, T0.AddMinutes(30), 20);
        host.AddSample(south, T0, 1);

        // Hour 0: north averages (10 + 20) / 2 = 15, south is 1, and the sum gives 16. Hour 1 has
        // no samples, so it is missing and invalid.
        Assert.Equal([(16.0, true), (null, false)], await Scalar());
    }

    [Fact]
    public async Task InstantIndicator_ReducesThePeriodValuesToOneNamedValue()
    {
        Start(new InstantIndicatorDefinition
        {
            SamplesComputer = Standard(AggregationFunction.Maximum),
            SeriesComputer = Standard(AggregationFunction.Minimum),
            ResultComputer = Standard(AggregationFunction.Average)
        });
        host.Samples(north, 10, 30);
        host.Samples(south, 20, 50);

        // North gives 10 then 30 and south gives 20 then 50. The per-hour maxima, reduced by
        // minimum across series, are 10 and 30, and their average is 20.
        var value = Assert.Single(await host.ComputeIndicatorAsync<DoubleNamedValue>(nameof(InstantIndicatorDefinition), area, T0, T0.AddHours(2)));

        // The named value takes the definition's Name set in Start.
        Assert.Equal(("Indicator", 20.0), (value.Name, value.Value));
    }

    [Fact]
    public async Task CountAggregation_CountsTheSamplesOfASeriesAndThePeriodsWithAValue()
    {
        Start(new ScalarIndicatorDefinition { SamplesComputer = new CountAggregation(), SeriesComputer = Standard(AggregationFunction.Sum) },
            new InstantIndicatorDefinition { SamplesComputer = new CountAggregation(), SeriesComputer = Standard(AggregationFunction.Sum), ResultComputer = new CountAggregation() });
        host.Samples(north, 7, 8);
        host.AddSample(north, T0.AddMinutes(20), 9);
        host.AddSample(north, T0.AddMinutes(40), 9);
        host.AddSample(south, T0, 1);

        // Hour 0: north has 7, 9 and 9 (3 samples) and south has 1 sample, so the sum is 4. Hour 1
        // has only north's 8, so the sum is 1.
        Assert.Equal([(4.0, true), (1.0, true)], await Scalar());
        // The instant indicator counts the two periods that have a value.
        Assert.Equal(2.0, (await host.ComputeIndicatorAsync<DoubleNamedValue>(nameof(InstantIndicatorDefinition), area, T0, T0.AddHours(2))).Single().Value);
    }

    [Fact]
    public async Task Filters_KeepTheDescendantsAndSamplesTheyAcceptAndInvalidInputsGiveValidResults()
    {
        var definition = new ScalarIndicatorDefinition
        {
            SamplesComputer = Standard(AggregationFunction.Average),
            SeriesComputer = Standard(AggregationFunction.Sum),
            EntityFilters = { new DescriptionFilter { Description = "NORTH" } },
            ScalarValueFilters = { new ConfigurationCondition { Operator = ConditionOperator.GreaterThan, Value = 20 } }
        };
        Start(definition);
        host.AddSample(north, T0, 10);
        host.AddSample(north, T0.AddMinutes(10), 50);
        host.AddSample(north, T0.AddMinutes(20), 30, isValid: false);
        host.AddSample(south, T0, 100);

        // Of the samples in hour 0, 10 fails the > 20 condition and 30 is invalid, so only 50
        // remains.
        Assert.Equal([(50.0, true), (null, false)], await Scalar());

        // Changing the definition after Start affects the next computation, so the started
        // indicator reads this same object.
        definition.AllowInvalidValuesForComputation = true;
        // With invalid values allowed, (50 + 30) / 2 = 40, and the result is still valid.
        Assert.Equal([(40.0, true), (null, false)], await Scalar());
    }

    [Fact]
    public async Task ScalarIndicator_ThrowsWithoutASupportedSeriesComputer()
    {
        Start(new ScalarIndicatorDefinition { SamplesComputer = Standard(AggregationFunction.Sum) });

        // The missing series computer only fails at computation, not at Start.
        await Assert.ThrowsAsync<NotSupportedException>(Scalar);
    }
}
