/*
 * Reads and writes the whole backup configuration as one encrypted JSON file. LoadAsync decrypts
 * the file bytes with LocalSecretProtector, deserializes them, and then overwrites the transfer
 * settings of targets that follow the general settings. SaveAsync serializes, encrypts and writes
 * the file. Both share one purpose string and an optional key directory, and a per-instance lock
 * keeps a load and a save on this instance from overlapping.
 */
using System.Text.Json;
using Calritix.Backup.Application.Configuration;
using Calritix.Backup.Infrastructure.Persistence;
using Calritix.Backup.Shared.Configuration;
using Calritix.Platform.Common.Security;

namespace Calritix.Backup.Infrastructure.Configuration;

/// <summary>
/// Keeps the configuration in backup-settings.enc, encrypted with <see cref="LocalSecretProtector"/>.
/// A missing or wrong key surfaces as <see cref="LocalSecretKeyException"/>.
/// </summary>
public sealed class BackupConfigurationFileStore : IBackupConfigurationStore
{
    /// <summary>
    /// The same purpose string is passed on both load and save, so changing it would leave files
    /// written under the old value unreadable.
    /// </summary>
    private const string Purpose = "Calritix.Backup.Settings";
    private readonly string filePath;
    /// <summary>
    /// When this is null, the protector overloads without a directory argument are used for both
    /// reading and writing.
    /// </summary>
    private readonly string? keyDirectory;
    /// <summary>
    /// This lock covers single loads and saves only. Keeping a load and the save that follows it
    /// together is the job of the caller, such as the command service's gate.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    public BackupConfigurationFileStore(string filePath, string? keyDirectory = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        this.filePath = filePath;
        this.keyDirectory = keyDirectory;
    }

    public string FilePath => filePath;

    public async Task<BackupConfiguration> LoadAsync(CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!File.Exists(filePath))
            {
                // A missing file yields a new default configuration and nothing is written; the
                // file first appears on the first save.
                return new BackupConfiguration();
            }

            var protectedBytes = await File.ReadAllBytesAsync(filePath, cancellationToken).ConfigureAwait(false);
            var plainBytes = keyDirectory is null
                ? LocalSecretProtector.Unprotect(Purpose, protectedBytes)
                : LocalSecretProtector.Unprotect(Purpose, protectedBytes, keyDirectory);
            BackupConfiguration configuration;
            try
            {
                // A file whose JSON is the literal null also yields a default configuration.
                configuration = JsonSerializer.Deserialize<BackupConfiguration>(plainBytes, JsonFile.Options) ?? new BackupConfiguration();
            }
            catch (JsonException exception)
            {
                // JSON errors are wrapped in the key exception type, so callers handle unreadable
                // settings the same way as a bad key.
                throw new LocalSecretKeyException(LocalSecretKeyFailure.DataCorrupted, "Kayıtlı ayarlar çözüldü ama okunamadı (geçersiz içerik).", exception);
            }

            // A target that uses the general transfer settings gets their current values.
            foreach (var target in configuration.StorageTargets.Where(target => target.UseGeneralTransferSettings))
            {
                // This replacement happens on every load, so a change to the provider defaults
                // reaches all such targets on the next load. The target's own saved transfer
                // values are ignored while the flag is on.
                target.Transfer = configuration.StorageTargetDefaults.GetTransferDefaults(target.Provider);
            }

            return configuration;
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task SaveAsync(BackupConfiguration configuration, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The same JSON options are used here as on load, so the written shape reads back the
            // same way.
            var plainBytes = JsonSerializer.SerializeToUtf8Bytes(configuration, JsonFile.Options);
            var protectedBytes = keyDirectory is null
                ? LocalSecretProtector.Protect(Purpose, plainBytes)
                : LocalSecretProtector.Protect(Purpose, plainBytes, keyDirectory, secureDirectory: null);
            JsonFile.WriteAllBytes(filePath, protectedBytes);
        }
        finally
        {
            gate.Release();
        }
    }
}
