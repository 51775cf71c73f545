namespace Calritix.Platform.ActivationClient;

/// <summary>
/// Depolama kullanım durumunun kalıcı deposu.
/// </summary>
public interface IStorageUsageStateStore
{
    /// <summary>
    /// Synchronous read and write of the cached storage usage state.
    /// </summary>
    StorageUsageState TryRead();
    void Save(StorageUsageState state);
}
