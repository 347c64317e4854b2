// Stand-in of the host platform: the configuration tree's entity container node.
using FendaVia.Em2s;
using Lordetro.Em2s.Configuration.Services.ConfigurationTree;

namespace FendaVia.Influx.Configuration;

/// <summary>
/// A tree node that lists the entities of one type.
/// </summary>
public sealed class EntityContainerNode : ConfigurationTreeNode
{
    EntityContainerNode(Type entityType, string name, LocalizableString displayName) : base(name, displayName) => EntityType = entityType;

    public Type EntityType { get; }

    public static Builder Create<TEntity>() where TEntity : EntityBase => new(typeof(TEntity));

    /// <summary>
    /// Builds an entity container node.
    /// </summary>
    public sealed class Builder(Type entityType)
    {
        string name = entityType.Name;
        LocalizableString displayName = LocalizableString.FromString(entityType.Name);

        public Builder WithDisplayName(LocalizableString value)
        {
            displayName = value;
            return this;
        }

        public Builder WithName(string value)
        {
            name = value;
            return this;
        }

        public EntityContainerNode Build() => new(entityType, name, displayName);
    }
}
