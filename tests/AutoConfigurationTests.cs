/*
 * Exercises how the auto-configurators handle the scripting model's algorithm entries. Each test
 * builds entities with the TestHost helpers and adds them, together with a model holding entries,
 * through host.Configure, which saves a version and runs every registered auto-configurator. The
 * test then checks what was attached to entities, appended to their descriptions or logged. Some
 * tests save the same entities a second time with SaveVersion to prove that a rerun reuses what
 * the first run created instead of adding copies.
 */
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Entities;
using FendaVia.Influx.TimeSeries;

namespace FendaVia.Influx.MachineLearning.Tests;

/// <summary>
/// The scripting auto-configurator with each algorithm entry, on each new configuration version.
/// </summary>
public class AutoConfigurationTests
{
    /// <summary>
    /// xUnit creates a new instance of the test class for each test, so every test starts with its
    /// own loaded host and an empty configuration.
    /// </summary>
    readonly Lordetro.Em2s.Application.Modularity.InfluxHost host = TestHost.Load();

    [Fact]
    public void TimeSeriesEntry_AttachesOneSourcedSeriesPerTaggedEntityAndShowsItInThePopupOnce()
    {
        var quantity = new Quantity { Name = "m" };
        var entry = new TimeSeriesEntry { Tag = "Score", DisplayInPopup = true };
        entry.ScalarTimeSeries.Name = "Leak score";
        entry.ScalarTimeSeries.Quantity = quantity;
        // Only this meter is given the model's "ml" filter value; "Other" lacks it and must end up
        // with no series at all.
        var meter = TestHost.Meter("Meter", description: "ml");
        // Gives the entry a popup series list to add to, because DisplayInPopup is set.
        meter.SetAttachedProperty(new ExtraDisplayOptions());
        var other = TestHost.Meter("Other");
        host.Configure(meter, other, TestHost.Model("ML", entry));

        // The series is keyed by the entry's Tag and copies the template's name and quantity, with
        // the tag as its mnemonic. It gets its own ModelScalarDataSource rather than the
        // template's, and it is also added to the version.
        var series = meter.AttachedScalarTimeSeries["Score"];
        Assert.Equal(("Leak score", "Score", quantity), (series.Name, series.Mnemonic, series.Quantity));
        Assert.IsType<ModelScalarDataSource>(series.Source);
        Assert.NotSame(entry.ScalarTimeSeries.Source, series.Source);
        Assert.Contains(series, host.Entities);
        Assert.Empty(other.AttachedScalarTimeSeries);

        // Saving the unchanged version runs the auto-configurators again; they must reuse the
        // attached series rather than create a second one or list it twice in the popup options.
        host.SaveVersion(host.Entities);

        Assert.Same(series, meter.AttachedScalarTimeSeries["Score"]);
        Assert.Single(host.Entities.OfType<ScalarTimeSeries>());
        Assert.Same(series, Assert.Single(meter.GetAttachedProperty<ExtraDisplayOptions>()!.Series).TimeSeries);
    }

    [Fact]
    public void TimeSeriesEntry_SkipsAnEntityTheVersionCannotAttachASeriesTo()
    {
        var meter = TestHost.Meter("Meter", description: "ml");

        // Calls the entry directly with a context whose TryAttachScalarTimeSeries returns false,
        // so the entry must skip the meter instead of using the series it gets back.
        new TimeSeriesEntry { Tag = "Score" }.EnrichEntities([meter], new RefusingContext(host));

        Assert.Empty(meter.AttachedScalarTimeSeries);
    }

    /// <summary>
    /// A version context that can attach no series.
    /// </summary>
    sealed class RefusingContext(IServiceProvider services) : IAutoConfigurationVersionContext
    {
        public System.Collections.ObjectModel.ReadOnlyCollection<EntityBase> Entities { get; } = new([]);

        public object? GetService(Type serviceType) => services.GetService(serviceType);

        public void AddEntity(EntityBase entity) { }

        public void UpdateEntity(EntityBase? entity) { }

        public bool TryAttachScalarTimeSeries(EntityBase entity, AttachedEntityTag tag, out ScalarTimeSeries series)
        {
            // The out value is never meant to be read, because the method returns false.
            series = null!;
            return false;
        }
    }

    [Fact]
    public void AutoConfigurator_FindsSeriesTaggedBehindReferencesAndEmbeddedFlowsButNothingWithABlankFilter()
    {
        var level = TestHost.Series("Level", "ml");
        var flowSeries = TestHost.Series("Flow", "ml");
        var meter = TestHost.Meter("Meter");
        meter.Level.Instance = level;
        // One series is reached through a reference property, the other through an embedded
        // flow-and-volumes object, so the search must follow both kinds of link.
        var flow = new FlowMeter { FlowAndVolumes = { Instance = new EmbeddedFlowAndVolumes { Flow = { Instance = flowSeries } } } };

        host.Configure(meter, flow, TestHost.Model("ml", new TimeSeriesEntry { Tag = "Score" }), TestHost.Model(" ", new TimeSeriesEntry { Tag = "Blank" }));

        // The keys are exactly ["Score"], which proves the whitespace-only filter of the second
        // model matched nothing.
        Assert.Equal(["Score"], level.AttachedScalarTimeSeries.Keys);
        Assert.Equal(["Score"], flowSeries.AttachedScalarTimeSeries.Keys);
        Assert.Empty(meter.AttachedScalarTimeSeries);
    }

    [Fact]
    public void AdvancedEntry_GivesATaggedSeriesItsThresholdSeriesOnceAndSkipsOtherEntities()
    {
        var quantity = new Quantity();
        var series = TestHost.Series("Level", "ml");
        series.Quantity = quantity;
        var meter = TestHost.Meter("Meter", description: "ml");
        host.Configure(series, meter, TestHost.Model("ml", new AdvancedScalarTimeSeriesEntry()));
        // Captured after the first save so the later check can prove that the second save keeps
        // the same threshold series.
        var lower = series.WarningLowerThresholdTimeSeries!;

        host.SaveVersion(host.Entities);

        Assert.Equal(("Minimum", "Maximum"), (lower.Name, series.WarningUpperThresholdTimeSeries!.Name));
        Assert.Same(lower, series.WarningLowerThresholdTimeSeries);
        Assert.Same(quantity, lower.Quantity);
        // The level series plus its minimum and maximum threshold series; the second save must add
        // no others.
        Assert.Equal(3, host.Entities.OfType<ScalarTimeSeries>().Count());
        // The meter also matches the filter, but the entry needs a scalar series, so it logs the
        // meter's Id and skips it.
        Assert.Contains(host.Logs.Messages, message => message.Contains($"{meter.Id} is not a scalar timeseries"));
    }

    [Fact]
    public void ClosestEntry_NotesTheNearestReservoirsAndAttachesOneSeriesPerNeighbour()
    {
        var near = new TimeSeriesEntry { Tag = "Near" };
        near.ScalarTimeSeries.Name = "Level of";
        // From the meter, nearest is about 0.001 degrees away on each axis, second 0.01 and third
        // 0.05. notReservoir is closest of all but lacks the Reservoir type. Passing the entities
        // in scrambled order means the ranking has to come from distance, not from input order.
        var meter = TestHost.Meter("Meter", 48.850, 2.350, description: "ml");
        var nearest = TestHost.Meter("Nearest", 48.851, 2.351, SensorWithLevelType.Reservoir, "ml");
        var second = new FlowMeter { Name = "Second", Location = new(48.860, 2.360), Type = SensorWithLevelType.Reservoir };
        var third = TestHost.Meter("Third", 48.900, 2.400, SensorWithLevelType.Reservoir);
        var notReservoir = TestHost.Meter("Not a reservoir", 48.8501, 2.3501);

        host.Configure(third, second, notReservoir, nearest, meter,
            TestHost.Model("ml", new ClosestEntityEntry { NumberOfEntities = 2, Filters = { new ResourceLevelMeterFilter() }, TimeSeries = { near } }));

        // For each of the two nearest reservoirs, in distance order, ",Closest-{rank}_{Id}" is
        // appended to the description, and a series tagged "Near-{rank}" is named after the
        // neighbour.
        Assert.Equal($"ml,Closest-0_{nearest.Id},Closest-1_{second.Id}", meter.Description);
        Assert.Equal(["Level of Nearest", "Level of Second"], new[] { "Near-0", "Near-1" }.Select(tag => meter.AttachedScalarTimeSeries[tag].Name));
        // nearest matches "ml" as well, so it gets its own two nearest reservoirs, second and
        // third; the meter is not a reservoir and is left out.
        Assert.StartsWith($"ml,Closest-0_{second.Id},Closest-1_{third.Id}", nearest.Description);
        // The ranked tags must not be written back onto the template entry.
        Assert.Equal("Near", near.Tag);
    }

    [Fact]
    public void RawRainEntry_NotesTheEnclosingRainAreaSeriesAndSkipsEntitiesOutsideOne()
    {
        var area = new RainArea { RawRain = { Instance = TestHost.Series("Rain") } };
        var district = new InfluxEntity { Parent = area };
        var inside = TestHost.Meter("Inside", description: "ml");
        // inside reaches the rain area only through an intermediate entity, so the lookup has to
        // climb more than one parent.
        inside.Parent = district;
        var outside = TestHost.Meter("Outside", description: "ml");

        host.Configure(area, district, inside, outside, TestHost.Model("ml", new RawRainTimeSeriesEntry()));

        Assert.Equal($"ml,RawRain_{area.RawRain.Instance!.Id}", inside.Description);
        Assert.Equal("ml", outside.Description);
        // outside has no RainArea ancestor, so its description stays unchanged and a log message
        // names its Id.
        Assert.Contains(host.Logs.Messages, message => message.Contains("No parent of type RainArea") && message.Contains(outside.Id.ToString()));
    }
}
