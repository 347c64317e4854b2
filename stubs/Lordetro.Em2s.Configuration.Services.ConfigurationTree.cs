// Stand-in of the host platform: the configurator's tree.
using FendaVia.Em2s;

namespace Lordetro.Em2s.Configuration.Services.ConfigurationTree;

/// <summary>
/// A node of the configuration tree.
/// </summary>
public abstract class ConfigurationTreeNode(string name, LocalizableString displayName)
{
    public Guid Id { get; } = Guid.NewGuid();

    public string Name => name;

    public LocalizableString DisplayName => displayName;
}

/// <summary>
/// A node that holds other nodes.
/// </summary>
public sealed class NodeContainerNode(string name, LocalizableString displayName) : ConfigurationTreeNode(name, displayName)
{
}

/// <summary>
/// The configuration tree that builders add nodes to.
/// </summary>
public interface IConfigurationTreeService
{
    NodeContainerNode GetSystemNode();

    void AddNode(ConfigurationTreeNode node, Guid parentId);
}

/// <summary>
/// The tree, with a system node at its root.
/// </summary>
public sealed class ConfigurationTreeService : IConfigurationTreeService
{
    readonly NodeContainerNode systemNode = new("System", LocalizableString.FromString("System"));
    readonly List<(ConfigurationTreeNode Node, Guid ParentId)> nodes = new();

    public NodeContainerNode GetSystemNode() => systemNode;

    public void AddNode(ConfigurationTreeNode node, Guid parentId) => nodes.Add((node, parentId));

    public IEnumerable<ConfigurationTreeNode> GetChildren(Guid parentId) => nodes.Where(entry => entry.ParentId == parentId).Select(entry => entry.Node);
}
