// Stand-in of the host platform: the runtime that loads the modules, holds the services and runs the
// application's phases on its configuration.
using System.Collections.ObjectModel;
using System.Reflection;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Hierarchies;
using FendaVia.Em2s.Metadata;
using FendaVia.Em2s.Module;
using FendaVia.Em2s.Runtime;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Em2sExtensions.Lifecycle;
using FendaVia.Influx.Events;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Indicators;
using FendaVia.Influx.Module;
using Lordetro.Em2s.Configuration.Services;
using Lordetro.Em2s.Configuration.Services.ConfigurationTree;
using Microsoft.Extensions.Logging;

namespace Lordetro.Em2s.Application.Modularity;

/// <summary>
/// The host runtime.
/// </summary>
public sealed class InfluxHost : IServiceProvider, IConfigurationRepositoriesFactory
{
    readonly Dictionary<Type, object> services = new();
    readonly List<InfluxModule> modules = new();
    List<EntityBase> entities = new();

    public InfluxHost()
    {
        Events = new EventManager(Samples);
        var indicatorComputer = new IndicatorComputer(Samples);
        Add<ILoggerFactory>(new LoggerFactory([Logs]));
        Add<IModelMetadata>(new ModelMetadata(Configurator));
        Add<IHierarchyService>(new HierarchyService(() => entities));
        Add<IIndicatorManager>(Indicators);
        Add<IEventManagerConfiguration>(Events);
        Add<ICustomServicesManager>(CustomServices);
        Add<ITaskManager>(Tasks);
        Add<IConfigurationRepositoriesFactory>(this);
        Add<IScalarIndicatorComputer>(indicatorComputer);
        Add<IInstantIndicatorComputer>(indicatorComputer);
        ServiceProvider.Current = this;
    }

    public Configurator.Configurator Configurator { get; } = new();

    public SampleStore Samples { get; } = new();

    public LogRecorder Logs { get; } = new();

    public IndicatorManager Indicators { get; } = new();

    public EventManager Events { get; }

    public CustomServicesManager CustomServices { get; } = new();

    public TaskManager Tasks { get; } = new();

    /// <summary>
    /// The entities added and updated by the auto-configurators.
    /// </summary>
    public List<(string Change, EntityBase Entity)> Changes { get; } = new();

    public IReadOnlyList<InfluxModule> Modules => modules;

    /// <summary>
    /// The current configuration version.
    /// </summary>
    public ReadOnlyCollection<EntityBase> Entities => entities.AsReadOnly();

    public object? GetService(Type serviceType) => services.GetValueOrDefault(serviceType);

    void Add<T>(T service) where T : notnull => services[typeof(T)] = service;

    /// <summary>
    /// Creates and initializes the module, after its [ModuleDependency] modules.
    /// </summary>
    public void Load<TModule>() where TModule : InfluxModule => Load(typeof(TModule));

    void Load(Type moduleType)
    {
        if (modules.Any(module => module.GetType() == moduleType))
            return;
        foreach (var dependency in moduleType.GetCustomAttributes<ModuleDependencyAttribute>())
            Load(dependency.ModuleType);
        var module = (InfluxModule)Activator.CreateInstance(moduleType)!;
        module.Initialize(new RuntimeInitializationContext(new RuntimeFeatures(Configurator)));
        modules.Add(module);
    }

    /// <summary>
    /// Saves a new configuration version: each registered singleton entity gets an instance when it
    /// has none, then the auto-configurators run on the version.
    /// </summary>
    public void SaveVersion(IEnumerable<EntityBase> version)
    {
        entities = version.ToList();
        foreach (var type in Configurator.SingletonEntityTypes.Where(type => !entities.Any(type.IsInstanceOfType)))
            entities.Add((EntityBase)Activator.CreateInstance(type)!);
        var context = new AutoConfigurationVersionContext(entities, this, Changes);
        foreach (var autoConfigurator in Configurator.AutoConfigurators)
            autoConfigurator.Configure(context);
    }

    /// <summary>
    /// Adds entities to the configuration, as a new version.
    /// </summary>
    public void Configure(params EntityBase[] added) => SaveVersion(entities.Concat(added));

    /// <summary>
    /// Imports an uploaded file and saves the updated entities, in place of those with the same Id, as
    /// a new version.
    /// </summary>
    public async Task<AssetProviderSynchronizationResult> SynchronizeAsync(IAssetSynchronizationEntity entity, byte[] content)
    {
        var result = await entity.SynchronizeAsync(new AssetConnectorContext(content));
        if (result.UpdatedEntities.Count > 0)
            SaveVersion(entities.Select(current => result.UpdatedEntities.LastOrDefault(updated => updated.Id == current.Id) ?? current));
        return result;
    }

    public IConfigurationRepository CreateConfigurationRepositoryFromCurrentVersion() => new ConfigurationRepository(entities.ToList());

    public IReadOnlyList<ValidationError> Validate() => ConfigurationValidator.Validate(entities);

    public ConfigurationTreeService BuildTree()
    {
        var tree = new ConfigurationTreeService();
        foreach (var builder in Configurator.TreeBuilders)
            builder.Configure(tree);
        return tree;
    }

    public ConfiguratorFormMetadataService BuildForms()
    {
        var forms = new ConfiguratorFormMetadataService();
        foreach (var builder in Configurator.FormBuilders)
            builder.Configure(forms);
        return forms;
    }

    /// <summary>
    /// Starts the modules, then the event manager runs the registered event factories.
    /// </summary>
    public void Start()
    {
        var store = new ExecutionEntityStore(entities);
        var context = new ExecutionApplicationModuleContext(this, store);
        foreach (var module in modules)
            module.Starting(context);
        Events.Initialize(store);
    }

    public void AddSample(ScalarTimeSeries series, DateTime time, double value, bool isValid = true) =>
        Samples.Add(series, new DataSample<double>(time, value, isValid));

    public IReadOnlyList<EntityEvent> EvaluateEvents(DateTime from, DateTime to, TimeSpan step) => Events.Evaluate(from, to, step);

    /// <summary>
    /// Computes the registered indicator for the entity over [from, to), by its default aggregation period.
    /// </summary>
    public Task<IEnumerable<TValue>> ComputeIndicatorAsync<TValue>(string identifier, EntityBase entity, DateTime from, DateTime to)
    {
        var indicator = Indicators.Indicators.OfType<Indicator<TValue>>()
                                  .Single(candidate => candidate.Identifier == identifier && candidate.EntityType.IsInstanceOfType(entity));
        return indicator.ComputeAsync(entity,
            new IndicatorComputeContext(this.GetService<IHierarchyService>(), this, from, to, indicator.DefaultAggregationPeriod));
    }

    /// <summary>
    /// Closes the modules, the last loaded first.
    /// </summary>
    public void Close()
    {
        var context = new ExecutionApplicationModuleContext(this, new ExecutionEntityStore(entities));
        foreach (var module in Enumerable.Reverse(modules))
            module.Closing(context);
    }
}

/// <summary>
/// Keeps the messages logged through the host's logger factory.
/// </summary>
public sealed class LogRecorder : ILoggerProvider, ILogger
{
    public List<string> Messages { get; } = new();

    public ILogger CreateLogger(string categoryName) => this;

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    public bool IsEnabled(LogLevel logLevel) => true;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
        Messages.Add($"{logLevel}: {formatter(state, exception)}");

    public void Dispose()
    {
    }
}
