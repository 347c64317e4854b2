/*
 * Checks the events raised by configured entries after the host starts. Each test configures
 * entities and a model, then calls Start, which runs the modules' starting step and lets the event
 * manager build its instances from the saved entities, so Configure must come first. The tests
 * then feed samples through the Samples helper and evaluate events over a window stepped by Hour.
 */
using FendaVia.Influx.Entities;
using FendaVia.Influx.Events;
using static FendaVia.Influx.MachineLearning.Tests.TestHost;

namespace FendaVia.Influx.MachineLearning.Tests;

/// <summary>
/// Events raised by the event manager through the module's event factory.
/// </summary>
public class EventTests
{
    readonly Lordetro.Em2s.Application.Modularity.InfluxHost host = Load();
    static readonly TimeSpan Hour = TimeSpan.FromHours(1);

    [Fact]
    public void TimeSeriesEntry_RaisesAnEventOnTheOwnerWhileAThresholdConditionHoldsOnValidSamples()
    {
        var meter = Meter("Meter");
        var series = Series("Score", "ml");
        series.Parent = meter;
        // Threshold 80, a two-hour minimal duration and a one-hour close delay.
        host.Configure(meter, series, Model("ml", Entry("Score", 80, minimalHours: 2, closeHours: 1)));
        host.Start();
        host.Samples(series, 50, 85, 90, null, 70, 60);
        host.AddSample(series, T0.AddHours(3), 95, isValid: false);

        // The values exceed 80 at hours 1 and 2 (85 and 90), which meets the two-hour minimum. The
        // invalid 95 at hour 3 must not extend the event, so it closes at hour 3. The event is
        // attached to the series' parent meter, takes the first exceeding value and carries the
        // threshold as contextual data.
        var raised = Assert.Single(host.EvaluateEvents(T0, T0.AddHours(6), Hour));

        Assert.Equal((meter, T0.AddHours(1), T0.AddHours(3), 85.0, (object)80.0),
            (raised.AttachedEntity, raised.OpenTime, raised.CloseTime, raised.Value, raised.ContextualData));
        var chart = Assert.Single(raised.Details.MainChart.Groups);
        Assert.Same(series, Assert.Single(chart.TimeSeries));
        Assert.Equal("80", Assert.Single(chart.Annotations));
    }

    [Fact]
    public void AdvancedEntry_RaisesBelowTheMinimumSeriesOrAboveTheMaximumSeriesButNotOnEqualValues()
    {
        var series = Series("Level", "ml");
        host.Configure(series, Model("ml", new AdvancedScalarTimeSeriesEntry { EventConfiguration = TestHost.Events("Out of band") }));
        host.Start();
        host.Samples(series, 5, 10, 20, 25, 15);
        host.Samples(series.WarningLowerThresholdTimeSeries!, 10, 10, 10, 10, 10);
        host.Samples(series.WarningUpperThresholdTimeSeries!, 20, 20, 20, 20, 20);

        // With a minimum of 10 and a maximum of 20, hour 0 (5) opens an event that closes at hour
        // 1 (10, equal). Hour 2 (20) is equal and raises nothing. Hour 3 (25) opens an event that
        // closes at hour 4 (15).
        var raised = host.EvaluateEvents(T0, T0.AddHours(5), Hour);

        Assert.Equal([(T0, T0.AddHours(1), 5.0), (T0.AddHours(3), T0.AddHours(4), 25.0)],
            raised.Select(entityEvent => (entityEvent.OpenTime, entityEvent.CloseTime!.Value, entityEvent.Value)));
        Assert.All(raised, entityEvent => Assert.Same(series, entityEvent.AttachedEntity));
        Assert.Equal(["Level", "Minimum", "Maximum"], raised[0].Details.MainChart.Groups.Single().TimeSeries.Select(chartSeries => chartSeries.Name));
    }

    [Fact]
    public void ClosestEntry_RegistersItsTimeSeriesEntriesOnEachNeighbourSeries()
    {
        var meter = Meter("Meter", description: "ml");
        host.Configure(meter, Meter("A", 48.86, 2.36, SensorWithLevelType.Reservoir), Meter("B", 48.87, 2.37, SensorWithLevelType.Reservoir),
            Model("ml", new ClosestEntityEntry { NumberOfEntities = 2, TimeSeries = { Entry("Near", 100) } }));
        host.Start();
        host.Samples(meter.AttachedScalarTimeSeries["Near-1"], 120);

        // Only the Near-1 series gets a sample, and 120 exceeds 100, so one event is raised,
        // attached to the meter. Both neighbour series still get event instances.
        var raised = Assert.Single(host.EvaluateEvents(T0, T0.AddHours(2), Hour));

        Assert.Equal(2, host.Events.Instances.Count);
        Assert.Equal((meter, 120.0), (raised.AttachedEntity, raised.Value));
    }

    [Fact]
    public void EntriesThatCannotGenerateEventsRegisterNothing()
    {
        var entry = Entry("Quiet", 10, generateEvent: false);
        // A disabled entry, an advanced entry without an event configuration and a closest entry
        // without series entries must each register nothing.
        host.Configure(Series("Level", "ml"), Model("ml", entry, new AdvancedScalarTimeSeriesEntry(), new ClosestEntityEntry()));

        host.Start();

        Assert.Empty(host.Events.Instances);
        Assert.DoesNotContain(EventDefinition.Registered, definition => definition.Id == entry.ScalarTimeSeries.Id);
    }
}
