// Stand-in of the host platform: entities, references, localizable strings and the shared helpers.
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Reflection;
using FendaVia.Em2s.TimeSeries;

namespace FendaVia.Em2s;

/// <summary>
/// An entity of the configuration.
/// </summary>
public interface IEntityBase
{
    Guid Id { get; }

    string Name { get; }

    string Description { get; }
}

/// <summary>
/// An entity that has a geographic location.
/// </summary>
public interface ILocalizableEntity : IEntityBase
{
    Location? Location { get; }
}

/// <summary>
/// A latitude and longitude, in degrees.
/// </summary>
public sealed record Location(double Latitude, double Longitude);

/// <summary>
/// Severity of a log entry.
/// </summary>
public enum Severity
{
    Warning,
    Error
}

/// <summary>
/// Base of the configuration entities: identity, names, hierarchy parent, owner and attached properties.
/// </summary>
public abstract class EntityBase : IEntityBase
{
    List<object> attachedProperties = new();
    Dictionary<string, ScalarTimeSeries> attachedScalarTimeSeries = new();

    public Guid Id { get; set; } = Guid.NewGuid();

    public string Name { get; set; } = "";

    public string Description { get; set; } = "";

    public string Mnemonic { get; set; } = "";

    public EntityBase? Parent { get; set; }

    /// <summary>
    /// The entity that owns this one: an attached series is owned by the entity it is attached to.
    /// </summary>
    public EntityBase? Owner { get; internal set; }

    public IEnumerable<object> AttachedProperties => attachedProperties;

    public IReadOnlyDictionary<string, ScalarTimeSeries> AttachedScalarTimeSeries => attachedScalarTimeSeries;

    /// <summary>
    /// Climbs the owners; an entity that no one owns is its own root.
    /// </summary>
    public EntityBase GetRoot() => Owner?.GetRoot() ?? this;

    public T? GetAttachedProperty<T>() where T : class => attachedProperties.OfType<T>().FirstOrDefault();

    public bool TryGetAttachedProperty<T>([NotNullWhen(true)] out T? property) where T : class
    {
        property = GetAttachedProperty<T>();
        return property != null;
    }

    /// <summary>
    /// Attaches the property, replacing one of the same type.
    /// </summary>
    public void SetAttachedProperty(object property)
    {
        attachedProperties.RemoveAll(existing => existing.GetType() == property.GetType());
        attachedProperties.Add(property);
    }

    /// <summary>
    /// Finds, among the given entities, the series attached to this entity under the tag.
    /// </summary>
    public bool TryGetAttachedScalarTimeSeries(IEnumerable<EntityBase> entities, AttachedEntityTag tag, [NotNullWhen(true)] out ScalarTimeSeries? series)
    {
        series = attachedScalarTimeSeries.GetValueOrDefault(tag.Name);
        return series != null && entities.Contains(series);
    }

    internal void Attach(string tag, ScalarTimeSeries series)
    {
        series.Owner = this;
        attachedScalarTimeSeries[tag] = series;
    }

    internal EntityBase CloneValues()
    {
        var clone = (EntityBase)MemberwiseClone();
        clone.attachedProperties = new List<object>(attachedProperties);
        clone.attachedScalarTimeSeries = new Dictionary<string, ScalarTimeSeries>(attachedScalarTimeSeries);
        return clone;
    }
}

/// <summary>
/// A persisted reference to another entity.
/// </summary>
public class EntityReference<T> where T : class
{
    public T? Instance { get; set; }
}

/// <summary>
/// The tag under which a series is attached to an entity.
/// </summary>
public sealed class AttachedEntityTag
{
    AttachedEntityTag(string name, LocalizableString displayName)
    {
        Name = name;
        DisplayName = displayName;
    }

    public string Name { get; }

    public LocalizableString DisplayName { get; }

    public static AttachedEntityTag Create(string name, LocalizableString displayName) => new(name, displayName);
}

/// <summary>
/// A text given as is or read from a resource class when it is shown.
/// </summary>
public sealed class LocalizableString
{
    readonly Func<string> text;

    LocalizableString(Func<string> text) => this.text = text;

    public static LocalizableString FromString(string text) => new(() => text);

    public static LocalizableString FromResource(Type resourceType, string resourceName) =>
        new(() => (string)resourceType.GetProperty(resourceName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)!.GetValue(null)!);

    public static LocalizableString FromResource(Expression<Func<string>> resource) => new(resource.Compile());

    public static explicit operator string(LocalizableString value) => value.text();

    public override string ToString() => text();
}

/// <summary>
/// The display name of a type or property, read from a resource class.
/// </summary>
[AttributeUsage(AttributeTargets.All)]
public sealed class LocalizableDisplayNameAttribute(Type resourceType, string resourceName) : Attribute
{
    public LocalizableString DisplayName => LocalizableString.FromResource(resourceType, resourceName);
}

/// <summary>
/// Shared constants.
/// </summary>
public static class Constants
{
    public const string XmlNamespace = "http://schemas.fendavia.com/configuration/1.0.0";
}

/// <summary>
/// Argument checks.
/// </summary>
public static class ValidationHelper
{
    public static void IsNotNull(this object? value)
    {
        ArgumentNullException.ThrowIfNull(value);
    }

    public static void AllItemsAreNotNull<T>(this IEnumerable<T> items)
    {
        if (items.Any(item => item is null))
            throw new ArgumentException("The collection holds a null item.", nameof(items));
    }
}

/// <summary>
/// Sequence helpers.
/// </summary>
public static class EnumerableExtensions
{
    public static IEnumerable<TResult> SelectNonNull<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, TResult?> selector)
        where TResult : class => source.Select(selector).SelectNonNull();

    public static IEnumerable<T> SelectNonNull<T>(this IEnumerable<T?> source) where T : class => source.Where(item => item != null)!;

    public static IEnumerable<T> AsEnumerable<T>(this T item) => [item];
}

/// <summary>
/// Typed service look-ups.
/// </summary>
public static class ServiceProviderExtensions
{
    public static T GetService<T>(this IServiceProvider provider) where T : class =>
        provider.TryGetService<T>() ?? throw new InvalidOperationException($"No service {typeof(T).Name} is registered.");

    public static T? TryGetService<T>(this IServiceProvider provider) where T : class => provider.GetService(typeof(T)) as T;

    public static T? GetServiceOrNull<T>(this IServiceProvider provider) where T : class => provider.TryGetService<T>();
}

/// <summary>
/// The services of the running application, for code that has no context at hand.
/// </summary>
public static class ServiceProvider
{
    public static IServiceProvider? Current { get; set; }

    public static T GetService<T>() where T : class => Current!.GetService<T>();
}

/// <summary>
/// Copies entities.
/// </summary>
public static class EntityCloner
{
    /// <summary>
    /// Copies the entity's own values and keeps its references to other entities. The stand-in clones
    /// one entity at a time, so it takes no map of clones already made.
    /// </summary>
    public static T DeepCloneByPreservingReferences<T>(T entity, IDictionary<object, object>? clones) where T : EntityBase =>
        (T)entity.CloneValues();
}

/// <summary>
/// Distances on the earth.
/// </summary>
public static class DistanceHelper
{
    const double EarthRadius = 6371000;

    /// <summary>
    /// The great-circle distance in metres.
    /// </summary>
    public static double ComputeDistance(Location from, Location to)
    {
        double Radians(double degrees) => degrees * Math.PI / 180;
        var latitude = Radians(to.Latitude - from.Latitude);
        var longitude = Radians(to.Longitude - from.Longitude);
        var a = Math.Pow(Math.Sin(latitude / 2), 2) +
                Math.Cos(Radians(from.Latitude)) * Math.Cos(Radians(to.Latitude)) * Math.Pow(Math.Sin(longitude / 2), 2);
        return 2 * EarthRadius * Math.Asin(Math.Sqrt(a));
    }
}
