// Stand-in of the host platform: hierarchy names and entity nodes.
using FendaVia.Em2s;

namespace FendaVia.Influx.Em2sExtensions.Hierarchies;

/// <summary>
/// Names of the hierarchies.
/// </summary>
public static class UDHierarchyDefinitions
{
    public const string UDEntityHierarchy = "UDEntityHierarchy";
}

/// <summary>
/// The content of a hierarchy node: an entity.
/// </summary>
public sealed class EntityHierarchyNode(EntityBase entity)
{
    public EntityBase Entity => entity;
}
