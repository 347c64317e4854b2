// Stand-in of the host platform: module markers.
namespace Lordetro.Em2s.Application.BuildingBlocks.Modularity;

/// <summary>
/// A plain marker on a module class.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class IgnoreLicenseCheckAttribute : Attribute
{
}
