// The host's part: loads the module in the stand-in host, runs each phase on a small configuration
// and prints what it did.
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Events;
using FendaVia.Influx.Indicators;
using FendaVia.Influx.Indicators.Calculs.Calculator;
using FendaVia.Influx.MachineLearning;
using FendaVia.Influx.MachineLearning.Entities;
using FendaVia.Influx.MachineLearning.Events;
using FendaVia.Influx.MachineLearning.Indicators.Computation;
using FendaVia.Influx.ScriptingEngine;
using FendaVia.Influx.TimeSeries;
using Lordetro.Em2s.Application.Configurator;
using Lordetro.Em2s.Application.Modularity;

// Runs the module through one host in a fixed order: load, build the configuration tree and forms,
// configure entities, import an asset file, read the auto-configuration results, validate, start,
// feed samples and evaluate events, compute indicators, then close. Later phases read what earlier
// ones left on the host. The event phase indexes the tank meter's "Near-0" series and the tank
// level's warning threshold series without null checks. The program needs one argument naming the
// asset file; without it, indexing args throws at the import phase.
var host = new InfluxHost();

Console.WriteLine("== Module set-up");
host.Load<MachineLearningModule>();
Console.WriteLine("Loaded: " + string.Join(", ", host.Modules.Select(module => module.GetType().Name)));
foreach (var type in host.Configurator.ObjectTypes)
    Console.WriteLine($"  type {type.Name}: {Configurator.GetDisplayName(type)}");
// nameof keeps these four names tied to real properties, so the null-forgiving GetProperty results
// hold as long as the properties stay public.
foreach (var property in new[]
         {
             typeof(AlgorithmSettings).GetProperty(nameof(AlgorithmSettings.Extensions))!,
             typeof(IndicatorDefinition).GetProperty(nameof(IndicatorDefinition.SamplesComputer))!,
             typeof(IndicatorDefinition).GetProperty(nameof(IndicatorDefinition.EntityFilters))!,
             typeof(ClosestEntityEntry).GetProperty(nameof(ClosestEntityEntry.Filters))!
         })
    Console.WriteLine($"  {property.DeclaringType!.Name}.{property.Name} ({Configurator.GetDisplayName(property)}) may hold: " +
                      string.Join(", ", host.Configurator.GetAllowedTypes(property).Select(Configurator.GetDisplayName)));

Console.WriteLine("== Configuration tree and forms");
var tree = host.BuildTree();
// The tree is read from the system node down one level only, by that node's id.
var system = tree.GetSystemNode();
Console.WriteLine($"  {system.DisplayName}");
foreach (var node in tree.GetChildren(system.Id))
    Console.WriteLine($"    {node.DisplayName} ({node.GetType().Name})");
foreach (var form in host.BuildForms().Forms.Values)
    Console.WriteLine($"  form {form.EntityType.Name}: sections " + string.Join(", ", form.Sections.Select(section => section.Title)));

// The configuration: a rain area above a tank meter and a flow meter, three reservoirs, a lone meter.
ScalarTimeSeries Series(string name, string description = "") => new() { Name = name, Description = description, Source = new ModelScalarDataSource() };
// Each series gets a model data source. Only the descriptions "ml level" and "ml flow" carry the
// "ml" text that the settings' TagFilter and the DescriptionFilter below are set to.
var rainArea = new RainArea { Name = "Rain area North" };
rainArea.RawRain.Instance = Series("Raw rain North");
var tankLevel = Series("Tank level", "ml level");
// The fixed Id lets later phases find this meter in host.Entities by Id rather than by reference
// to this object.
var tank = new LevelMeter { Id = Guid.Parse("b15d6d8a-8529-4c9d-b301-54776c6736e5"), Name = "Tank meter", Parent = rainArea, Location = new(48.8550, 2.3520) };
tank.Level.Instance = tankLevel;
// The tank's popup listing reads this attached property with a null-forgiving operator, so
// removing it makes that listing throw.
tank.SetAttachedProperty(new ExtraDisplayOptions());
// Parent links form the hierarchy: tank level under the tank meter, which is under the rain area;
// the lone meter and reservoirs B and C have no parent.
tankLevel.Parent = tank;
var flow = new FlowMeter { Id = Guid.Parse("e05cc444-00e0-40c5-9f8d-2f20a7b2819e"), Name = "Flow meter 1", Parent = rainArea, Location = new(48.8600, 2.3400) };
flow.FlowAndVolumes.Instance = new EmbeddedFlowAndVolumes { Name = "Flow meter 1 volumes" };
flow.FlowAndVolumes.Instance.Flow.Instance = Series("Flow 1", "ml flow");
var lone = new LevelMeter { Id = Guid.Parse("0d3f889d-eac4-495e-bb24-315ef904c8cc"), Name = "Lone meter", Location = new(45.7600, 4.8400) };
lone.Level.Instance = Series("Lone level", "ml level");
var levelA = Series("Level A");
// By DistanceHelper.ComputeDistance, reservoir A lies about 133 m from the tank meter, reservoir B
// about 1.77 km, and reservoir C about 390 km.
var reservoirA = new LevelMeter { Name = "Reservoir A", Type = SensorWithLevelType.Reservoir, Parent = rainArea, Location = new(48.8560, 2.3530) };
reservoirA.Level.Instance = levelA;
var reservoirB = new LevelMeter { Name = "Reservoir B", Type = SensorWithLevelType.Reservoir, Location = new(48.8700, 2.3600) };
var reservoirC = new FlowMeter { Name = "Reservoir C", Type = SensorWithLevelType.Reservoir, Location = new(45.7700, 4.8500) };

// The threshold level and its GreaterThan condition both use 80, so a sample of exactly 80 does
// not meet the condition.
var threshold = new SensorThreshold { Level = 80, GenerateEvent = true, Conditions = { new ConfigurationCondition { Operator = ConditionOperator.GreaterThan, Value = 80 } } };
MachineLearningEventConfiguration EventConfiguration(string name) => new() { Name = name, MinimalDetectionDuration = TimeSpan.FromHours(1), AutoCloseDuration = TimeSpan.FromHours(1) };
// This is the only entry here with DisplayInPopup set.
var score = new TimeSeriesEntry { Tag = "Score", DisplayInPopup = true, Thresholds = { threshold }, EventConfiguration = EventConfiguration("High leak score") };
score.ScalarTimeSeries.Name = "Leak score";
// This entry belongs to the ClosestEntityEntry below. The event phase reads the tank meter's
// series under "Near-0", so that key must exist by then or the indexer throws.
var near = new TimeSeriesEntry { Tag = "Near", EventConfiguration = EventConfiguration("Neighbour above 100") };
near.ScalarTimeSeries.Name = "Neighbour level";
near.Thresholds.Add(new SensorThreshold { Level = 100, GenerateEvent = true, Conditions = { new ConfigurationCondition { Operator = ConditionOperator.GreaterThan, Value = 100 } } });
var settings = new AlgorithmSettings { TagFilter = "ml" };
settings.Extensions.Add(score);
settings.Extensions.Add(new AdvancedScalarTimeSeriesEntry { EventConfiguration = EventConfiguration("Out of band") });
settings.Extensions.Add(new ClosestEntityEntry { NumberOfEntities = 2, Filters = { new ResourceLevelMeterFilter() }, TimeSeries = { near } });
settings.Extensions.Add(new RawRainTimeSeriesEntry());
var model = new ScriptingModel { Name = "Leak model" };
model.SetAttachedProperty(settings);

var indicators = new MachineLearningIndicators();
// For RainArea entities over the Level property: each series' samples are averaged, then the
// series are summed. The first hour of Level A holds 10 and 20, whose average is 15.
indicators.Definitions.Add(new ScalarIndicatorDefinition
{
    Identifier = "level-sum", Name = "Level sum", EntityTypes = { nameof(RainArea) }, TimeSeriesPropertyName = nameof(LevelMeter.Level),
    SamplesComputer = new StandardAggregation { AggregationFunction = AggregationFunction.Average },
    SeriesComputer = new StandardAggregation { AggregationFunction = AggregationFunction.Sum }
});
// Only tank level and lone level carry "ml" in their description, and only the tank sits under the
// rain area.
indicators.Definitions.Add(new InstantIndicatorDefinition
{
    Identifier = "tagged-level", Name = "Tagged level", EntityTypes = { nameof(RainArea) }, TimeSeriesPropertyName = nameof(LevelMeter.Level),
    EntityFilters = { new DescriptionFilter { Description = "ml" } },
    SamplesComputer = new StandardAggregation { AggregationFunction = AggregationFunction.Maximum },
    SeriesComputer = new StandardAggregation { AggregationFunction = AggregationFunction.Maximum },
    ResultComputer = new StandardAggregation { AggregationFunction = AggregationFunction.Average }
});
var connector = new MachineLearningSynchronizableEntity { Name = "ML tags" };
// These entities form the whole configuration. The flow meter's embedded series and the lone
// meter's level are reached only through their references.
host.Configure(rainArea, rainArea.RawRain.Instance, tank, tankLevel, flow, lone, reservoirA, levelA, reservoirB, reservoirC, model, indicators, connector);

Console.WriteLine($"== Asset import of {args[0]}");
// The whole file is read into memory before the import.
var result = await host.SynchronizeAsync(connector, File.ReadAllBytes(args[0]));
foreach (var entry in result.LogEntries)
    Console.WriteLine($"  {entry.Severity}: {entry.Message}");
Console.WriteLine($"  {result.UpdatedEntities.Count} entities updated");

Console.WriteLine("== Auto-configuration");
foreach (var (change, entity) in host.Changes)
    Console.WriteLine($"  {change} {entity.GetType().Name} \"{entity.Name}\" ({entity.Description})");
foreach (var message in host.Logs.Messages)
    Console.WriteLine($"  log {message}");
// Keys are the tag names under which each series was attached.
foreach (var entity in host.Entities.Where(entity => entity.AttachedScalarTimeSeries.Count > 0))
    Console.WriteLine($"  {entity.Name} has " + string.Join(", ", entity.AttachedScalarTimeSeries.Select(pair => $"{pair.Key}: \"{pair.Value.Name}\"")));
// Single throws unless exactly one level meter has the tank's Id.
Console.WriteLine($"  Tank meter popup: " + string.Join(", ", host.Entities.OfType<LevelMeter>().Single(meter => meter.Id == tank.Id)
                                                            .GetAttachedProperty<ExtraDisplayOptions>()!.Series.Select(series => series.TimeSeries!.Name)));
// A missing threshold series prints as an empty name.
Console.WriteLine($"  Tank level thresholds: {tankLevel.WarningLowerThresholdTimeSeries?.Name}, {tankLevel.WarningUpperThresholdTimeSeries?.Name}");

Console.WriteLine("== Validation");
var errors = host.Validate();
Console.WriteLine($"  {errors.Count} errors");
foreach (var error in errors)
    Console.WriteLine($"  {error.Target.GetType().Name}.{error.PropertyName}: {error.Message}");

Console.WriteLine("== Start");
host.Start();
foreach (var indicator in host.Indicators.Indicators)
    Console.WriteLine($"  indicator {indicator.Identifier} \"{indicator.Name}\" for {indicator.EntityType.Name}, every {indicator.DefaultAggregationPeriod}");
// Registered is read through the type itself, so it is compared again after Close.
Console.WriteLine("  event definitions: " + string.Join(", ", EventDefinition.Registered.Select(definition => definition.Name)));

Console.WriteLine("== Events");
// A fixed UTC hour keeps each sample time an exact key, since stored samples are looked up by
// exact time.
var start = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
var tankMeter = host.Entities.OfType<LevelMeter>().Single(meter => meter.Id == tank.Id);
// Against the 80 condition, hours 1 and 2 exceed it as valid samples. Hour 3 stores nothing, and
// hour 4 (95) is stored as invalid.
double?[] tankValues = [50, 85, 90, null, 95, 40];
for (var hour = 0; hour < tankValues.Length; hour++)
{
    if (tankValues[hour] is { } value)
        host.AddSample(tankLevel, start.AddHours(hour), value, isValid: hour != 4);
    // The 45 to 88 band is written every hour, even hour 3. Hours 2 (90) and 4 (95) are above it,
    // and hour 5 (40) is below.
    host.AddSample(tankLevel.WarningLowerThresholdTimeSeries!, start.AddHours(hour), 45);
    host.AddSample(tankLevel.WarningUpperThresholdTimeSeries!, start.AddHours(hour), 88);
}
// A single sample of 120 exceeds the neighbour threshold of 100.
host.AddSample(tankMeter.AttachedScalarTimeSeries["Near-0"], start, 120);
host.AddSample(levelA, start, 10);
// Level A's half-hour sample falls between the hourly steps.
host.AddSample(levelA, start.AddMinutes(30), 20);
host.AddSample(levelA, start.AddHours(1), 30);
// Six one-hour steps cover the six tank hours.
foreach (var entityEvent in host.EvaluateEvents(start, start.AddHours(6), TimeSpan.FromHours(1)))
{
    // A null CloseTime prints "open", and null contextual data prints "none".
    Console.WriteLine($"  {entityEvent.Definition.Name} on {entityEvent.AttachedEntity.Name}: {entityEvent.OpenTime:HH:mm} to " +
                      $"{entityEvent.CloseTime?.ToString("HH:mm") ?? "open"}, value {entityEvent.Value}, contextual data {entityEvent.ContextualData ?? "none"}");
    foreach (var group in entityEvent.Details.MainChart.Groups)
        Console.WriteLine("    chart: " + string.Join(", ", group.TimeSeries.Select(series => series.Name)) +
                          (group.Annotations.Count > 0 ? "; annotations " + string.Join(", ", group.Annotations) : ""));
}

Console.WriteLine("== Indicators over two hours");
foreach (var sample in await host.ComputeIndicatorAsync<DataSample<double>>("level-sum", rainArea, start, start.AddHours(2)))
    Console.WriteLine($"  level-sum {sample.Time:HH:mm}: {(sample.IsMissing ? "missing" : sample.Value)}{(sample.IsValid ? "" : " (invalid)")}");
foreach (var value in await host.ComputeIndicatorAsync<DoubleNamedValue>("tagged-level", rainArea, start, start.AddHours(2)))
    Console.WriteLine($"  tagged-level: {value.Name} = {value.Value}");

Console.WriteLine("== Close");
host.Close();
// After Close, the running flags and the count of remaining event definitions show what Close left
// active.
Console.WriteLine($"  custom services running: {host.CustomServices.IsRunning}, task manager running: {host.Tasks.IsRunning}");
Console.WriteLine($"  event definitions left: {EventDefinition.Registered.Count}");
