using Calritix.Backup.Infrastructure.Persistence;
using Calritix.Platform.ActivationClient;

namespace Calritix.Backup.Infrastructure.Platform;

/// <summary>
/// JSON file behind each platform state the licence check saves. TryRead gives null when nothing
/// has been saved (or the file is unreadable); a failed write is dropped, as the other
/// activation stores do.
/// </summary>
public abstract class JsonStateFileStore<T>
    where T : class
{
    private readonly string filePath;

    protected JsonStateFileStore(string filePath)
    {
        this.filePath = filePath;
    }

    public T? TryRead() => JsonFile.TryRead<T>(filePath);

    public void Save(T state)
    {
        ArgumentNullException.ThrowIfNull(state);
        JsonFile.TryWrite(filePath, state);
    }
}

public sealed class MaintenanceModeStateFileStore(string filePath)
    : JsonStateFileStore<MaintenanceModeState>(filePath), IMaintenanceModeStateStore;

public sealed class StorageMigrationStateFileStore(string filePath)
    : JsonStateFileStore<StorageMigrationState>(filePath), IStorageMigrationStateStore;

public sealed class PlatformMaintenanceStateFileStore(string filePath)
    : JsonStateFileStore<PlatformMaintenanceState>(filePath), IPlatformMaintenanceStateStore;

public sealed class SubscriptionAccessStateFileStore(string filePath)
    : JsonStateFileStore<SubscriptionAccessState>(filePath), ISubscriptionAccessStateStore;

public sealed class StorageUsageStateFileStore(string filePath)
    : JsonStateFileStore<StorageUsageState>(filePath), IStorageUsageStateStore;

public sealed class ServiceActivationInfoFileStore(string filePath)
    : JsonStateFileStore<ServiceActivationInfo>(filePath), IServiceActivationInfoStore;

public sealed class ActivationRuntimeStateFileStore(string filePath)
    : JsonStateFileStore<ActivationRuntimeState>(filePath), IActivationRuntimeStateStore;
