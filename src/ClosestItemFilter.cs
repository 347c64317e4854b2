/*
 * The base for closest-entity candidate filters; Filter returns true to keep an entity.
 */
using System.Runtime.Serialization;
using FendaVia.Em2s;

namespace FendaVia.Influx.MachineLearning;

[DataContract(Name = nameof(ClosestItemFilter), Namespace = Constants.XmlNamespace)]
public abstract class ClosestItemFilter
{
    public abstract bool Filter(IEntityBase entity);
}
