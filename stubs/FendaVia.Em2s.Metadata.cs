// Stand-in of the host platform: model metadata, read by reflection from the [DataMember] properties.
using System.Reflection;
using System.Runtime.Serialization;
using FendaVia.Em2s.Configuration;
using Lordetro.Em2s.Application.Configurator;

namespace FendaVia.Em2s.Metadata;

/// <summary>
/// The metadata of the model's types.
/// </summary>
public interface IModelMetadata
{
    /// <summary>
    /// The metadata of a type of the model; null when unknown.
    /// </summary>
    TypeMetadataBase? GetTypeMetadata(Type type);

    /// <summary>
    /// The metadata of the model type of that name; null when unknown.
    /// </summary>
    TypeMetadataBase? GetTypeMetadata(string name);
}

/// <summary>
/// The metadata of one type: its persisted properties, private ones too.
/// </summary>
public class TypeMetadataBase(Type clrType)
{
    public Type ClrType => clrType;

    public IEnumerable<PropertyMetadata> Properties =>
        clrType.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
               .Where(property => property.IsDefined(typeof(DataMemberAttribute)))
               .Select(property => new PropertyMetadata(property));
}

/// <summary>
/// The metadata of one persisted property.
/// </summary>
public class PropertyMetadata(PropertyInfo property)
{
    public string Name => property.Name;

    public string? DataMemberName => property.GetCustomAttribute<DataMemberAttribute>()?.Name ?? property.Name;

    public TypeMetadataBase Type => new(property.PropertyType);

    public bool IsConfigurationPersistable => property.IsDefined(typeof(ConfigurationPersistableAttribute));

    public bool IsEntityReference
    {
        get
        {
            for (var type = property.PropertyType; type != null; type = type.BaseType)
            {
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(EntityReference<>))
                    return true;
            }
            return false;
        }
    }

    public object? GetValue(object instance) => property.GetValue(instance);

    public void SetValue(object instance, object? value) => property.SetValue(instance, value);
}

/// <summary>
/// Metadata over the entity types, the data contract types and the types registered with the
/// configurator; null for any other type.
/// </summary>
public sealed class ModelMetadata(Configurator configurator) : IModelMetadata
{
    public TypeMetadataBase? GetTypeMetadata(Type type) =>
        type.IsSubclassOf(typeof(EntityBase)) || type.IsDefined(typeof(DataContractAttribute)) || configurator.ObjectTypes.Contains(type)
            ? new TypeMetadataBase(type)
            : null;

    public TypeMetadataBase? GetTypeMetadata(string name) =>
        typeof(EntityBase).Assembly.GetTypes().Concat(configurator.ObjectTypes).FirstOrDefault(type => type.Name == name) is { } type
            ? GetTypeMetadata(type)
            : null;
}
