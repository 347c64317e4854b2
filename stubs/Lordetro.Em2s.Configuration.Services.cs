// Stand-in of the host platform: tree and form builders, asset import and the configuration repository.
using FendaVia.Em2s;
using Lordetro.Em2s.Configuration.Services.ConfigurationTree;

namespace Lordetro.Em2s.Configuration.Services;

/// <summary>
/// Adds nodes to the configuration tree.
/// </summary>
public interface IConfigurationTreeServiceBuilder
{
    void Configure(IConfigurationTreeService service);
}

/// <summary>
/// Adds sections to the configurator's forms.
/// </summary>
public interface IConfiguratorFormMetadataBuilder
{
    void Configure(IConfiguratorFormMetadataService service);
}

/// <summary>
/// The forms of the configurator, one per entity type.
/// </summary>
public interface IConfiguratorFormMetadataService
{
    FormMetadata GetForm<TEntity>() where TEntity : EntityBase;
}

/// <summary>
/// The form of one entity type and its attached property sections.
/// </summary>
public sealed class FormMetadata(Type entityType)
{
    public Type EntityType => entityType;

    public List<(Type PropertyType, LocalizableString Title)> Sections { get; } = new();

    public FormMetadata AddAttachedProperty<TProperty>(LocalizableString title)
    {
        Sections.Add((typeof(TProperty), title));
        return this;
    }
}

/// <summary>
/// The forms built so far.
/// </summary>
public sealed class ConfiguratorFormMetadataService : IConfiguratorFormMetadataService
{
    public Dictionary<Type, FormMetadata> Forms { get; } = new();

    public FormMetadata GetForm<TEntity>() where TEntity : EntityBase
    {
        if (!Forms.TryGetValue(typeof(TEntity), out var form))
            Forms[typeof(TEntity)] = form = new FormMetadata(typeof(TEntity));
        return form;
    }
}

/// <summary>
/// An entity that imports an uploaded file.
/// </summary>
public interface IAssetSynchronizationEntity
{
    bool RequiresInput { get; }

    Task<AssetProviderSynchronizationResult> SynchronizeAsync(AssetConnectorContext context);
}

/// <summary>
/// The uploaded file.
/// </summary>
public sealed class AssetConnectorContext(byte[]? content)
{
    public byte[]? AssetConnectorFileContent => content;
}

public sealed record AssetLogEntry(Severity Severity, LocalizableString Message);

/// <summary>
/// The log entries and updated entities of an import.
/// </summary>
public sealed class AssetProviderSynchronizationResult(IReadOnlyList<AssetLogEntry> logEntries, IReadOnlyList<EntityBase> updatedEntities)
{
    public IReadOnlyList<AssetLogEntry> LogEntries => logEntries;

    public IReadOnlyList<EntityBase> UpdatedEntities => updatedEntities;
}

/// <summary>
/// Builds an import result.
/// </summary>
public sealed class AssetProviderSynchronizationResultBuilder
{
    readonly List<AssetLogEntry> logEntries = new();
    readonly List<EntityBase> updatedEntities = new();

    public static AssetProviderSynchronizationResultBuilder Create() => new();

    public AssetProviderSynchronizationResultBuilder AddLogEntry(Severity severity, LocalizableString message)
    {
        logEntries.Add(new AssetLogEntry(severity, message));
        return this;
    }

    public AssetProviderSynchronizationResultBuilder WithUpdatedEntity(EntityBase entity)
    {
        updatedEntities.Add(entity);
        return this;
    }

    public AssetProviderSynchronizationResult Build() => new(logEntries, updatedEntities);
}

/// <summary>
/// Selects objects by id.
/// </summary>
public sealed class ObjectCriteria
{
    public List<Guid> ObjectIds { get; } = new();
}

/// <summary>
/// Reads a configuration version.
/// </summary>
public interface IConfigurationRepository : IDisposable
{
    IEntityBase[] Get(ObjectCriteria criteria);
}

public interface IConfigurationRepositoriesFactory
{
    IConfigurationRepository CreateConfigurationRepositoryFromCurrentVersion();
}

/// <summary>
/// A repository over the entities of one version.
/// </summary>
public sealed class ConfigurationRepository(IReadOnlyList<EntityBase> entities) : IConfigurationRepository
{
    public IEntityBase[] Get(ObjectCriteria criteria) => entities.Where(entity => criteria.ObjectIds.Contains(entity.Id)).ToArray<IEntityBase>();

    public void Dispose()
    {
    }
}
