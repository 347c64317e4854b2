// Stand-in of the host platform: the context handed to a module when it is initialized.
using Lordetro.Em2s.Application.Configurator;

namespace FendaVia.Em2s.Runtime;

/// <summary>
/// Handed to a module's OnInitialize.
/// </summary>
public sealed class RuntimeInitializationContext(RuntimeFeatures features)
{
    public RuntimeFeatures Features => features;
}

/// <summary>
/// The features a module can extend; the configurator is reached through its extension method.
/// </summary>
public sealed class RuntimeFeatures(Configurator configurator)
{
    internal Configurator ConfiguratorFeature => configurator;
}
