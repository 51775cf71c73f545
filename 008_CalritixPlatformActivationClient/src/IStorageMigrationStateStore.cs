namespace Calritix.Platform.ActivationClient;

/// <summary>Depolama taşıma durumunun kalıcı deposu.</summary>
public interface IStorageMigrationStateStore
{
    /// <summary>
    /// Synchronous read and write of the storage migration state.
    /// </summary>
    StorageMigrationState TryRead();
    void Save(StorageMigrationState state);
}
