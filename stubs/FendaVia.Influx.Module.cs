// Stand-in of the host platform: the module base and the core module.
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Runtime;

namespace FendaVia.Influx.Module;

/// <summary>
/// A module that the host initializes, starts and closes.
/// </summary>
public abstract class InfluxModule
{
    public void Initialize(RuntimeInitializationContext context) => OnInitialize(context);

    protected virtual void OnInitialize(RuntimeInitializationContext context)
    {
    }

    public virtual void Starting(IExecutionApplicationModuleStartingContext context)
    {
    }

    public virtual void Closing(IExecutionApplicationModuleClosingContext context)
    {
    }
}

/// <summary>
/// The core module.
/// </summary>
public class InfluxCoreModule : InfluxModule
{
}
