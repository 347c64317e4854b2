// Stand-in of the host platform: the custom services.
namespace FendaVia.Influx.Em2sExtensions.Lifecycle;

/// <summary>
/// Runs the custom services.
/// </summary>
public interface ICustomServicesManager
{
    void StopAll();
}

/// <summary>
/// The custom services: running until stopped.
/// </summary>
public sealed class CustomServicesManager : ICustomServicesManager
{
    public bool IsRunning { get; private set; } = true;

    public void StopAll() => IsRunning = false;
}
