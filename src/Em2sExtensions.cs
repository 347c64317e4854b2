/*
 * Helpers that add text to an entity without duplicating it; both return the same entity, so calls
 * can be chained.
 */
using System;
using System.Globalization;
using Lordetro.Em2s.Application.Entities;
using FendaVia.Em2s;

namespace FendaVia.Influx.MachineLearning
{
    internal static class Em2sExtensions
    {

        /// <summary>
        /// Replaces a blank description. Otherwise it appends the text after the invariant
        /// culture's list separator, unless the text already occurs, ignoring case. Example: "Pump"
        /// plus "flow" gives "Pump,flow".
        /// </summary>
        public static EntityBase AppendToDescription(this EntityBase entity, string description)
        {
            if (string.IsNullOrWhiteSpace(entity.Description))
            {
                entity.Description = description;
            }
            else if (!entity.Description.Contains(description, StringComparison.InvariantCultureIgnoreCase))
            {
                entity.Description += CultureInfo.InvariantCulture.TextInfo.ListSeparator + description;
            }
            return entity;
        }

        /// <summary>
        /// Adds the tag only when it is absent and the entity carries a tags property; otherwise
        /// the entity is returned unchanged.
        /// </summary>
        public static EntityBase AppendTag(this EntityBase entity, string tag)
        {
            if (!entity.HasEntityTag(tag) && entity.TryGetAttachedProperty(out EntityTagsAttachedProperty? attachedProperty))
            {
                attachedProperty?.Tags?.Add(tag);
            }
            return entity;
        }
    }
}
