// Stand-in of the host platform: descendants in the default hierarchy.
using FendaVia.Em2s;
using FendaVia.Em2s.Hierarchies;

namespace FendaVia.Influx.Hierarchies;

/// <summary>
/// Hierarchy queries.
/// </summary>
public static class HierarchyServiceExtensions
{
    /// <summary>
    /// The entity's descendants in the default hierarchy; the stand-in has no user rights, so none
    /// is filtered out.
    /// </summary>
    public static IEnumerable<IEntityBase> GetDescendantsUsingDefaultHierarchyAndRightsFilter(this IHierarchyService service, Guid entityId)
    {
        var definition = service.GetDefinition(HierarchyDefinition.DefaultHierarchy);
        var node = definition == null ? null : service.GetNode(definition, entityId);
        return node == null ? [] : Descendants(node);
    }

    static IEnumerable<IEntityBase> Descendants(HierarchyNode node) =>
        node.Children.SelectMany(child => Descendants(child).Prepend(child.Node.Entity));
}
