// Stand-in of the host platform: the running configuration's entities and the task manager.
using System.Collections.ObjectModel;
using FendaVia.Em2s;

namespace FendaVia.Influx.Execution;

/// <summary>
/// The entities of the running configuration.
/// </summary>
public interface IExecutionEntityStore
{
    ReadOnlyCollection<EntityBase> Entities { get; }

    IEnumerable<T> GetEntities<T>();

    T GetSingleton<T>();
}

/// <summary>
/// The store over the entities of the current configuration version.
/// </summary>
public sealed class ExecutionEntityStore(IList<EntityBase> entities) : IExecutionEntityStore
{
    public ReadOnlyCollection<EntityBase> Entities => new(entities);

    public IEnumerable<T> GetEntities<T>() => entities.OfType<T>();

    public T GetSingleton<T>() => entities.OfType<T>().Single();
}

/// <summary>
/// Runs the application's scheduled tasks.
/// </summary>
public interface ITaskManager
{
    void Stop();
}

/// <summary>
/// The task manager: running until stopped.
/// </summary>
public sealed class TaskManager : ITaskManager
{
    public bool IsRunning { get; private set; } = true;

    public void Stop() => IsRunning = false;
}
