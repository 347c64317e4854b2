// Stand-in of the host platform: hierarchies, built from the entities' Parent links.
using FendaVia.Influx.Em2sExtensions.Hierarchies;

namespace FendaVia.Em2s.Hierarchies;

/// <summary>
/// A named hierarchy.
/// </summary>
public sealed class HierarchyDefinition(string name)
{
    public const string DefaultHierarchy = "Default";

    public string Name => name;
}

/// <summary>
/// One entity's place in a hierarchy.
/// </summary>
public sealed class HierarchyNode(EntityHierarchyNode node, HierarchyNode? parent)
{
    public EntityHierarchyNode Node => node;

    public HierarchyNode? Parent => parent;

    public List<HierarchyNode> Children { get; } = new();

    /// <summary>
    /// The nearest ancestor whose entity is a <typeparamref name="T"/>.
    /// </summary>
    public HierarchyNode? FindParent<T>()
    {
        for (var ancestor = parent; ancestor != null; ancestor = ancestor.Parent)
        {
            if (ancestor.Node.Entity is T)
                return ancestor;
        }
        return null;
    }
}

/// <summary>
/// The hierarchies of the configuration.
/// </summary>
public interface IHierarchyService
{
    HierarchyDefinition? GetDefinition(string name);

    HierarchyNode? GetNode(HierarchyDefinition definition, Guid entityId);
}

/// <summary>
/// The UD entity hierarchy and the default hierarchy are both the tree of the Parent links.
/// </summary>
public sealed class HierarchyService(Func<IEnumerable<EntityBase>> entities) : IHierarchyService
{
    public HierarchyDefinition? GetDefinition(string name) =>
        name is UDHierarchyDefinitions.UDEntityHierarchy or HierarchyDefinition.DefaultHierarchy ? new HierarchyDefinition(name) : null;

    public HierarchyNode? GetNode(HierarchyDefinition definition, Guid entityId)
    {
        var byId = entities().ToDictionary(entity => entity.Id);
        var nodes = new Dictionary<Guid, HierarchyNode>();

        HierarchyNode Build(EntityBase entity)
        {
            if (nodes.TryGetValue(entity.Id, out var node))
                return node;
            var parent = entity.Parent != null && byId.TryGetValue(entity.Parent.Id, out var parentEntity) ? Build(parentEntity) : null;
            node = nodes[entity.Id] = new HierarchyNode(new EntityHierarchyNode(entity), parent);
            parent?.Children.Add(node);
            return node;
        }

        foreach (var entity in byId.Values)
            Build(entity);
        return nodes.GetValueOrDefault(entityId);
    }
}
