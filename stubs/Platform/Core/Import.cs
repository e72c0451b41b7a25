// Stand-in for the platform's configuration import: the import context over the configuration
// application, the temp folder, and asset synchronisation.
using System.Diagnostics;
using System.Globalization;
using FendaVia.Em2s;

namespace FendaVia.Influx.Configuration;

public interface IConfigurationImportContext
{
    EntityBase[] AllEntities { get; }

    void ReportMessage(string message);

    void AddEntity(EntityBase entity);

    void UpdateEntity(EntityBase entity);

    void DeleteEntity(EntityBase entity);
}

/// <summary>
/// Applies each change to the configuration application at once (added and updated entities are
/// saved, deleted ones removed) and records it; AllEntities is the application's current content.
/// </summary>
public class ImportContext : IConfigurationImportContext
{
    private readonly IConfigurationApplication application;
    private readonly List<EntityBase> added = new List<EntityBase>();
    private readonly List<EntityBase> updated = new List<EntityBase>();
    private readonly List<EntityBase> deleted = new List<EntityBase>();

    public ImportContext(IConfigurationApplication application)
    {
        this.application = application;
    }

    public EntityBase[] AllEntities => application.All.ToArray();

    public void ReportMessage(string message) => Trace.WriteLine(message);

    public void AddEntity(EntityBase entity)
    {
        application.Save(entity);
        Record(added, entity);
    }

    /// <summary>Saves the entity; one added in this import stays recorded as added only.</summary>
    public void UpdateEntity(EntityBase entity)
    {
        application.Save(entity);
        if (!added.Contains(entity))
        {
            Record(updated, entity);
        }
    }

    public void DeleteEntity(EntityBase entity)
    {
        application.Remove(entity);
        added.Remove(entity);
        updated.Remove(entity);
        Record(deleted, entity);
    }

    public IEnumerable<EntityBase> GetAddedEntities() => added.ToList();

    public IEnumerable<EntityBase> GetUpdatedEntities() => updated.ToList();

    public IEnumerable<EntityBase> GetDeletedEntities() => deleted.ToList();

    private static void Record(List<EntityBase> list, EntityBase entity)
    {
        if (!list.Contains(entity))
        {
            list.Add(entity);
        }
    }
}

public static class InfluxEnvironment
{
    /// <summary>This process's folder under the system temp folder (created when read).</summary>
    public static string TempDirectory
    {
        get
        {
            var path = Path.Combine(Path.GetTempPath(), "Influx", Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}

/// <summary>What the asset connector hands to a synchronisation: the content of its file.</summary>
public class AssetConnectorContext
{
    public AssetConnectorContext(byte[] assetConnectorFileContent)
    {
        AssetConnectorFileContent = assetConnectorFileContent;
    }

    public byte[] AssetConnectorFileContent { get; }
}

public class AssetProviderSynchronizationResult
{
    internal AssetProviderSynchronizationResult(IEnumerable<EntityBase> added, IEnumerable<EntityBase> updated, IEnumerable<EntityBase> deleted)
    {
        AddedEntities = added.ToList();
        UpdatedEntities = updated.ToList();
        DeletedEntities = deleted.ToList();
    }

    public IReadOnlyList<EntityBase> AddedEntities { get; }

    public IReadOnlyList<EntityBase> UpdatedEntities { get; }

    public IReadOnlyList<EntityBase> DeletedEntities { get; }
}

public class AssetProviderSynchronizationResultBuilder
{
    private IEnumerable<EntityBase> added = Enumerable.Empty<EntityBase>();
    private IEnumerable<EntityBase> updated = Enumerable.Empty<EntityBase>();
    private IEnumerable<EntityBase> deleted = Enumerable.Empty<EntityBase>();

    private AssetProviderSynchronizationResultBuilder()
    {
    }

    public static AssetProviderSynchronizationResultBuilder Create() => new AssetProviderSynchronizationResultBuilder();

    public AssetProviderSynchronizationResultBuilder WithAddedEntities(IEnumerable<EntityBase> entities)
    {
        added = entities;
        return this;
    }

    public AssetProviderSynchronizationResultBuilder WithUpdatedEntities(IEnumerable<EntityBase> entities)
    {
        updated = entities;
        return this;
    }

    public AssetProviderSynchronizationResultBuilder WithDeletedEntities(IEnumerable<EntityBase> entities)
    {
        deleted = entities;
        return this;
    }

    public AssetProviderSynchronizationResult Build() => new AssetProviderSynchronizationResult(added, updated, deleted);
}

public interface IAssetSynchronizationEntity
{
    Task<AssetProviderSynchronizationResult> SynchronizeAsync(AssetConnectorContext context);
}
