// Stand-in of the host platform: configuration rules, validation and auto-configuration contracts.
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.Serialization;
using FendaVia.Em2s.TimeSeries;

namespace FendaVia.Em2s.Configuration;

/// <summary>
/// Marks a property that is saved with the configuration.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class ConfigurationPersistableAttribute : Attribute
{
}

/// <summary>
/// The entity reference must point at an entity.
/// </summary>
public sealed class RequiredEntityReferenceAttribute : ValidationAttribute
{
    public RequiredEntityReferenceAttribute() : base("The {0} reference is required.")
    {
    }

    public override bool IsValid(object? value) => value?.GetType().GetProperty(nameof(EntityReference<EntityBase>.Instance))?.GetValue(value) != null;
}

/// <summary>
/// The duration must be positive; zero passes only when allowed.
/// </summary>
public sealed class PositiveTimeSpanAttribute : ValidationAttribute
{
    public PositiveTimeSpanAttribute() : base("The {0} field must be a positive duration.")
    {
    }

    public bool AllowZero { get; set; }

    public override bool IsValid(object? value) => value is not TimeSpan span || span > TimeSpan.Zero || (AllowZero && span == TimeSpan.Zero);
}

/// <summary>
/// The value must be positive; zero is rejected too when it is validated.
/// </summary>
public sealed class PositiveValueAttribute(bool validateZeroValue) : ValidationAttribute("The {0} field must be positive.")
{
    public override bool IsValid(object? value) =>
        value is not TimeSpan span || span > TimeSpan.Zero || (!validateZeroValue && span == TimeSpan.Zero);
}

/// <summary>
/// An object that checks itself when the configuration is validated.
/// </summary>
public interface IContextualValidatableObject
{
    void Validate(IObjectValidationContext context);
}

/// <summary>
/// Receives the errors of one validated object.
/// </summary>
public interface IObjectValidationContext
{
    void AddError(string message);

    void AddPropertyError<T>(Expression<Func<T>> property, string message);
}

/// <summary>
/// One validation error: the object, its property when one is named, and the message.
/// </summary>
public sealed record ValidationError(object Target, string? PropertyName, string Message);

/// <summary>
/// Validates a configuration: each entity, its attached properties and the persisted objects they
/// hold, through their own checks and the rule attributes on their data members.
/// </summary>
public sealed class ConfigurationValidator
{
    readonly List<ValidationError> errors = new();
    readonly HashSet<object> visited = new(ReferenceEqualityComparer.Instance);

    public static IReadOnlyList<ValidationError> Validate(IEnumerable<EntityBase> entities)
    {
        var validator = new ConfigurationValidator();
        foreach (var entity in entities)
        {
            validator.Visit(entity);
            foreach (var property in entity.AttachedProperties)
                validator.Visit(property);
        }
        return validator.errors;
    }

    void Visit(object target)
    {
        if (!visited.Add(target))
            return;
        if (target is IContextualValidatableObject validatable)
            validatable.Validate(new ObjectValidationContext(target, errors));

        var properties = target.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                               .Where(property => property.IsDefined(typeof(DataMemberAttribute)));
        foreach (var property in properties)
        {
            var value = property.GetValue(target);
            foreach (var rule in property.GetCustomAttributes<ValidationAttribute>().Where(rule => !rule.IsValid(value)))
                errors.Add(new ValidationError(target, property.Name, rule.FormatErrorMessage(property.Name)));

            IEnumerable<object?> children = value switch
            {
                null or string or EntityBase => [],
                IEnumerable items => items.Cast<object?>(),
                _ => [value]
            };
            foreach (var child in children)
            {
                if (child is not null and not EntityBase && child.GetType().IsDefined(typeof(DataContractAttribute)))
                    Visit(child);
            }
        }
    }

    sealed class ObjectValidationContext(object target, List<ValidationError> errors) : IObjectValidationContext
    {
        public void AddError(string message) => errors.Add(new ValidationError(target, null, message));

        public void AddPropertyError<T>(Expression<Func<T>> property, string message) =>
            errors.Add(new ValidationError(target, ((MemberExpression)property.Body).Member.Name, message));
    }
}

/// <summary>
/// A new configuration version being auto-configured.
/// </summary>
public interface IAutoConfigurationVersionContext : IServiceProvider
{
    /// <summary>
    /// The version's entities, as they stand when read.
    /// </summary>
    ReadOnlyCollection<EntityBase> Entities { get; }

    void AddEntity(EntityBase entity);

    void UpdateEntity(EntityBase? entity);

    bool TryAttachScalarTimeSeries(EntityBase entity, AttachedEntityTag tag, out ScalarTimeSeries series);
}

/// <summary>
/// Runs on each new configuration version.
/// </summary>
public interface IConfigurationVersionAutoConfigurator
{
    void Configure(IAutoConfigurationVersionContext context);
}

/// <summary>
/// The version context: adds and updates are made on the version's entities and recorded.
/// </summary>
public sealed class AutoConfigurationVersionContext(List<EntityBase> entities, IServiceProvider services, List<(string Change, EntityBase Entity)> changes) : IAutoConfigurationVersionContext
{
    public ReadOnlyCollection<EntityBase> Entities => entities.ToList().AsReadOnly();

    public object? GetService(Type serviceType) => services.GetService(serviceType);

    public void AddEntity(EntityBase entity)
    {
        entities.Add(entity);
        changes.Add(("added", entity));
    }

    public void UpdateEntity(EntityBase? entity)
    {
        if (entity != null)
            changes.Add(("updated", entity));
    }

    /// <summary>
    /// Attaches a new series to the entity under the tag and adds it to the version.
    /// </summary>
    public bool TryAttachScalarTimeSeries(EntityBase entity, AttachedEntityTag tag, out ScalarTimeSeries series)
    {
        series = new ScalarTimeSeries();
        entity.Attach(tag.Name, series);
        AddEntity(series);
        return true;
    }
}
