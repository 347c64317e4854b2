// Stand-in of the host platform: the contexts handed to the modules when the application starts and closes.
using FendaVia.Influx.Execution;

namespace FendaVia.Em2s.Execution;

/// <summary>
/// Handed to each module when the application starts.
/// </summary>
public interface IExecutionApplicationModuleStartingContext : IServiceProvider
{
    IExecutionEntityStore EntityStore { get; }
}

/// <summary>
/// Handed to each module when the application closes.
/// </summary>
public interface IExecutionApplicationModuleClosingContext : IServiceProvider
{
    IExecutionEntityStore EntityStore { get; }
}

/// <summary>
/// The starting and closing context: the host's services over the running configuration.
/// </summary>
public sealed class ExecutionApplicationModuleContext(IServiceProvider services, IExecutionEntityStore entityStore)
    : IExecutionApplicationModuleStartingContext, IExecutionApplicationModuleClosingContext
{
    public IExecutionEntityStore EntityStore => entityStore;

    public object? GetService(Type serviceType) => services.GetService(serviceType);
}
