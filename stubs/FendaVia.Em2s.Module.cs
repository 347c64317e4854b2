// Stand-in of the host platform: module dependencies.
namespace FendaVia.Em2s.Module;

/// <summary>
/// A module that must be loaded and initialized before this one.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class ModuleDependencyAttribute(Type moduleType) : Attribute
{
    public Type ModuleType => moduleType;
}
