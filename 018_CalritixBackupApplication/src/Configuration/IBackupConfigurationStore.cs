/*
 * Persists the whole backup configuration and splits access to it into a read side and a write
 * side. The store loads and saves the configuration as one object. The query service returns a
 * snapshot, or the detail of one job, database source, file source or storage target by id. The
 * command service saves, deletes and enables or disables each of those four kinds through the same
 * three operations.
 */
using Calritix.Backup.Shared.Configuration;

namespace Calritix.Backup.Application.Configuration;

public interface IBackupConfigurationStore
{
    /// <summary>Returns a fresh configuration with defaults when nothing has been saved yet.</summary>
    Task<BackupConfiguration> LoadAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the configuration as a whole, so a caller changes a loaded configuration and saves all
    /// of it; this interface has no single-item write.
    /// </summary>
    Task SaveAsync(BackupConfiguration configuration, CancellationToken cancellationToken = default);
}

public interface IBackupConfigurationQueryService
{
    Task<BackupConfigurationSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Each detail lookup may return null, so callers must handle an id that matches nothing.
    /// </summary>
    Task<BackupJobDetail?> GetBackupJobAsync(string id, CancellationToken cancellationToken = default);

    Task<DatabaseSourceDetail?> GetDatabaseSourceAsync(string id, CancellationToken cancellationToken = default);

    Task<FileSourceDetail?> GetFileSourceAsync(string id, CancellationToken cancellationToken = default);

    Task<StorageTargetDetail?> GetStorageTargetAsync(string id, CancellationToken cancellationToken = default);
}

/// <summary>
/// Save returns the id of the saved item (a new one when the request has none). Rule violations
/// throw <see cref="InvalidOperationException"/> with a message meant for the user.
/// </summary>
public interface IBackupConfigurationCommandService
{
    Task<string> SaveBackupJobAsync(SaveBackupJobRequest request, CancellationToken cancellationToken = default);

    Task DeleteBackupJobAsync(string id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Enabling or disabling is a command of its own, apart from a full save of the item's
    /// settings.
    /// </summary>
    Task SetBackupJobEnabledAsync(string id, bool isEnabled, CancellationToken cancellationToken = default);

    Task<string> SaveDatabaseSourceAsync(SaveDatabaseSourceRequest request, CancellationToken cancellationToken = default);

    Task DeleteDatabaseSourceAsync(string id, CancellationToken cancellationToken = default);

    Task SetDatabaseSourceEnabledAsync(string id, bool isEnabled, CancellationToken cancellationToken = default);

    Task<string> SaveFileSourceAsync(SaveFileSourceRequest request, CancellationToken cancellationToken = default);

    Task DeleteFileSourceAsync(string id, CancellationToken cancellationToken = default);

    Task SetFileSourceEnabledAsync(string id, bool isEnabled, CancellationToken cancellationToken = default);

    Task<string> SaveStorageTargetAsync(SaveStorageTargetRequest request, CancellationToken cancellationToken = default);

    Task DeleteStorageTargetAsync(string id, CancellationToken cancellationToken = default);

    Task SetStorageTargetEnabledAsync(string id, bool isEnabled, CancellationToken cancellationToken = default);
}
