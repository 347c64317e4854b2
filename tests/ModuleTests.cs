/*
 * Checks what loading, configuring, starting and closing the machine learning module does to the
 * host. The tests cover the module load order and the types and builders the configurator
 * receives, including display names and the subtypes a property may hold. They also check the tree
 * node and form section the module adds, the indicators and event definitions created at Start,
 * and the shutdown of services. Each test loads its own host, and because the event definition
 * registry is static, Close must remove what Start added.
 */
using FendaVia.Influx.Configuration;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Events;
using FendaVia.Influx.MachineLearning.Configuration;
using FendaVia.Influx.MachineLearning.Entities;
using FendaVia.Influx.MachineLearning.Indicators.Computation;
using FendaVia.Influx.Module;
using FendaVia.Influx.ScriptingEngine;
using Lordetro.Em2s.Application.Configurator;

namespace FendaVia.Influx.MachineLearning.Tests;

/// <summary>
/// Set-up, configurator, tree, form, start and close of the module.
/// </summary>
public class ModuleTests
{
    [Fact]
    public void Load_InitializesTheDependenciesFirstAndEveryRegistrationTakesEffect()
    {
        var host = TestHost.Load();
        var configurator = host.Configurator;

        // Dependencies come first in load order: core, then scripting, then this module.
        Assert.Equal([typeof(InfluxCoreModule), typeof(ScriptingEngineModule), typeof(MachineLearningModule)], host.Modules.Select(module => module.GetType()));
        Assert.Contains(typeof(MachineLearningSynchronizableEntity), configurator.ObjectTypes);
        Assert.Contains(typeof(MachineLearningIndicators), configurator.ObjectTypes);
        Assert.Contains(typeof(TimeSeriesEntry), configurator.ObjectTypes);
        // Assert.Single means each kind of registration is added exactly once.
        Assert.IsType<ScriptingAutoConfigurator>(Assert.Single(configurator.AutoConfigurators));
        Assert.Equal((typeof(ScriptingModel), typeof(AlgorithmSettings)), Assert.Single(configurator.AttachedProperties));
        Assert.IsType<MachineLearningConfigurationTreeBuilder>(Assert.Single(configurator.TreeBuilders));
        Assert.IsType<MachineLearningConfigurationFormBuilder>(Assert.Single(configurator.FormBuilders));

        // Configuring with no entities still leaves one MachineLearningIndicators entity in the
        // host.
        host.Configure();
        Assert.IsType<MachineLearningIndicators>(Assert.Single(host.Entities));
    }

    [Fact]
    public void Configurator_ListsTheResourceDisplayNamesAndTheSubtypesABasePropertyMayHold()
    {
        var configurator = TestHost.Load().Configurator;
        IEnumerable<Type> Allowed(Type owner, string property) => configurator.GetAllowedTypes(owner.GetProperty(property)!);

        // Every registered object type must resolve to a non-empty display name.
        Assert.All(configurator.ObjectTypes, type => Assert.False(string.IsNullOrEmpty(Configurator.GetDisplayName(type))));
        Assert.Equal("Closest entities", Configurator.GetDisplayName(typeof(ClosestEntityEntry)));
        Assert.Equal("Connector provider for machine learning entities", Configurator.GetDisplayName(typeof(MachineLearningSynchronizableEntity)));
        Assert.Equal("Algorithms", Configurator.GetDisplayName(typeof(AlgorithmSettings).GetProperty(nameof(AlgorithmSettings.Extensions))!));
        // Assert.Equal compares the sequences in order, so the order of the allowed subtypes is
        // part of the expectation.
        Assert.Equal([typeof(TimeSeriesEntry), typeof(RawRainTimeSeriesEntry), typeof(ClosestEntityEntry), typeof(AdvancedScalarTimeSeriesEntry)],
            Allowed(typeof(AlgorithmSettings), nameof(AlgorithmSettings.Extensions)));
        Assert.Equal([typeof(StandardAggregation), typeof(CountAggregation)], Allowed(typeof(IndicatorDefinition), nameof(IndicatorDefinition.SamplesComputer)));
        Assert.Equal([typeof(DescriptionFilter)], Allowed(typeof(IndicatorDefinition), nameof(IndicatorDefinition.EntityFilters)));
        Assert.Equal([typeof(ResourceLevelMeterFilter)], Allowed(typeof(ClosestEntityEntry), nameof(ClosestEntityEntry.Filters)));
    }

    [Fact]
    public void TreeBuilder_AddsTheMachineLearningContainerUnderTheSystemNode()
    {
        var tree = TestHost.Load().BuildTree();

        // The machine learning container is the only child of the system node.
        var node = Assert.IsType<EntityContainerNode>(Assert.Single(tree.GetChildren(tree.GetSystemNode().Id)));
        Assert.Equal(typeof(MachineLearningSynchronizableEntity), node.EntityType);
        // The display name is kept as the unformatted "Reference to {0}" pattern.
        Assert.Equal("Reference to {0}", node.DisplayName.ToString());
    }

    [Fact]
    public void FormBuilder_PutsTheAlgorithmSettingsOnTheScriptingModelForm()
    {
        var form = Assert.Single(TestHost.Load().BuildForms().Forms.Values);

        Assert.Equal(typeof(ScriptingModel), form.EntityType);
        var section = Assert.Single(form.Sections);
        Assert.Equal((typeof(AlgorithmSettings), "Algorithm settings"), (section.PropertyType, section.Title.ToString()));
    }

    [Fact]
    public void Start_RegistersOneIndicatorPerEntityTypeAndTheEventFactory()
    {
        var host = TestHost.Load();
        var indicators = new MachineLearningIndicators();
        // "s" covers two entity types and sets a 2-hour period.
        indicators.Definitions.Add(new ScalarIndicatorDefinition { Identifier = "s", EntityTypes = { nameof(RainArea), nameof(LevelMeter) }, DefaultAggregationPeriod = TimeSpan.FromHours(2) });
        indicators.Definitions.Add(new InstantIndicatorDefinition { Identifier = "i", EntityTypes = { nameof(RainArea) } });
        var entry = TestHost.Entry("Score", 80);
        host.Configure(indicators, TestHost.Series("Level", "ml"), TestHost.Model("ml", entry));

        host.Start();

        // One indicator is created for each pair of definition and entity type, ordered by
        // definition and then by that definition's entity types.
        Assert.Equal([("s", typeof(RainArea)), ("s", typeof(LevelMeter)), ("i", typeof(RainArea))],
            host.Indicators.Indicators.Select(indicator => (indicator.Identifier, indicator.EntityType)));
        // "i" sets no period and gets 1 hour.
        Assert.Equal([2, 2, 1], host.Indicators.Indicators.Select(indicator => indicator.DefaultAggregationPeriod.TotalHours));
        // The entry's time series id appears in the static event definition registry after Start.
        Assert.Contains(EventDefinition.Registered, definition => definition.Id == entry.ScalarTimeSeries.Id);
        Assert.Single(host.Events.Instances);
    }

    [Fact]
    public void Start_ThrowsOnAnEntityTypeTheMetadataDoesNotKnow()
    {
        var host = TestHost.Load();
        var indicators = new MachineLearningIndicators();
        // "Pipe" is not an entity type the metadata knows.
        indicators.Definitions.Add(new InstantIndicatorDefinition { Identifier = "i", EntityTypes = { "Pipe" } });
        host.Configure(indicators);

        // The failure surfaces at Start, not at Configure.
        Assert.Throws<NotSupportedException>(host.Start);
    }

    [Fact]
    public void Close_StopsTheServicesAndClearsTheModuleEventDefinitions()
    {
        var host = TestHost.Load();
        var entry = TestHost.Entry("Score", 80);
        host.Configure(TestHost.Series("Level", "ml"), TestHost.Model("ml", entry));
        host.Start();

        host.Close();

        Assert.False(host.CustomServices.IsRunning);
        Assert.False(host.Tasks.IsRunning);
        // Close removes the entry's event definition from the static registry, so later tests
        // start without it.
        Assert.DoesNotContain(EventDefinition.Registered, definition => definition.Id == entry.ScalarTimeSeries.Id);
    }
}
