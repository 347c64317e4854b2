// Stand-in of the host platform: entity tags.
using FendaVia.Em2s;

namespace Lordetro.Em2s.Application.Entities;

/// <summary>
/// The tags of an entity.
/// </summary>
public class EntityTagsAttachedProperty
{
    public ICollection<string>? Tags { get; set; } = new List<string>();
}

/// <summary>
/// Tag queries.
/// </summary>
public static class EntityTagExtensions
{
    public static bool HasEntityTag(this EntityBase entity, string tag) =>
        entity.GetAttachedProperty<EntityTagsAttachedProperty>()?.Tags?.Contains(tag) == true;
}
