using System.Runtime.Serialization;
using FendaVia.Em2s;

namespace FendaVia.Influx.MachineLearning;

/// <summary>
/// Class EntityFilter.
/// </summary>
[DataContract(Name = "EntityFilter", Namespace = "http://schemas.fendavia.com/configuration/1.0.0")]
[LocalizableDisplayName(typeof(MachineLearningResources), nameof(MachineLearningResources.EntityFilter))]
public abstract class EntityFilter
{
    /// <summary>
    /// Filters the specified entity.
    /// </summary>
    /// <param name="entity">The entity.</param>
    /// <returns>
    ///   <c>true</c> if the specified entity is filtered; otherwise, <c>false</c>.
    /// </returns>
    public abstract bool Filter(IEntityBase entity);
}
