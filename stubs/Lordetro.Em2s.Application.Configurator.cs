// Stand-in of the host platform: the configurator, where modules register their configuration types.
using System.Reflection;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Runtime;
using Lordetro.Em2s.Configuration.Services;

namespace Lordetro.Em2s.Application.Configurator;

/// <summary>
/// Records the object types, singleton entities, auto-configurators, attached properties and
/// builders that the modules register.
/// </summary>
public sealed class Configurator
{
    public List<Type> ObjectTypes { get; } = new();

    public List<Type> SingletonEntityTypes { get; } = new();

    public List<IConfigurationVersionAutoConfigurator> AutoConfigurators { get; } = new();

    public List<(Type EntityType, Type PropertyType)> AttachedProperties { get; } = new();

    public List<IConfigurationTreeServiceBuilder> TreeBuilders { get; } = new();

    public List<IConfiguratorFormMetadataBuilder> FormBuilders { get; } = new();

    /// <summary>
    /// Registers the assembly's non-abstract entity types.
    /// </summary>
    public void RegisterObjectEntitiesFromAssembly(Assembly assembly)
    {
        foreach (var type in assembly.GetTypes().Where(type => !type.IsAbstract && type.IsSubclassOf(typeof(EntityBase))))
            RegisterObject(type);
    }

    public void RegisterObject<T>() => RegisterObject(typeof(T));

    void RegisterObject(Type type)
    {
        if (!ObjectTypes.Contains(type))
            ObjectTypes.Add(type);
    }

    public void RegisterSingletonEntity<T>() where T : EntityBase, new() => SingletonEntityTypes.Add(typeof(T));

    public void RegisterAutoConfigurator<T>() where T : IConfigurationVersionAutoConfigurator, new() => AutoConfigurators.Add(new T());

    public void RegisterAttachedProperty<TEntity, TProperty>() where TEntity : EntityBase => AttachedProperties.Add((typeof(TEntity), typeof(TProperty)));

    public void RegisterConfiguratorTreeBuilder<T>() where T : IConfigurationTreeServiceBuilder, new() => TreeBuilders.Add(new T());

    public void RegisterConfiguratorFormMetadataBuilder<T>() where T : IConfiguratorFormMetadataBuilder, new() => FormBuilders.Add(new T());

    /// <summary>
    /// The display name that the type or property declares, else its name.
    /// </summary>
    public static string GetDisplayName(MemberInfo member) =>
        member.GetCustomAttribute<LocalizableDisplayNameAttribute>() is { } attribute ? (string)attribute.DisplayName : member.Name;

    /// <summary>
    /// The registered non-abstract types that the property, or each item of a list property, may hold.
    /// </summary>
    public IEnumerable<Type> GetAllowedTypes(PropertyInfo property)
    {
        var type = property.PropertyType.IsGenericType ? property.PropertyType.GetGenericArguments()[0] : property.PropertyType;
        return ObjectTypes.Where(candidate => !candidate.IsAbstract && type.IsAssignableFrom(candidate));
    }
}

/// <summary>
/// Reaches the configurator from the runtime features.
/// </summary>
public static class ConfiguratorFeatureExtensions
{
    public static void Configurator(this RuntimeFeatures features, Action<Configurator> configure) => configure(features.ConfiguratorFeature);
}
