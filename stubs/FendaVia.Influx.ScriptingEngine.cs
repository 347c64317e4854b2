// Stand-in of the host platform: the scripting engine's module and model entity.
using FendaVia.Em2s;
using FendaVia.Influx.Module;

namespace FendaVia.Influx.ScriptingEngine;

/// <summary>
/// A scripting model of the configuration.
/// </summary>
public class ScriptingModel : EntityBase
{
}

/// <summary>
/// The scripting engine module.
/// </summary>
public class ScriptingEngineModule : InfluxModule
{
}
