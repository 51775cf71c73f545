/*
 * Downloads one stored artefact from a configured storage target to a caller-chosen file, checks
 * it and, when it is encrypted and a password works, decrypts it in place of the downloaded copy.
 * DownloadAsync finds the target in the loaded configuration and downloads into a ".partial"
 * sibling file. It compares that file's SHA-256 with the expected value and only then moves it
 * onto the destination. While it works, a download snapshot sits in the shared status store, and
 * the earlier status is put back afterwards unless something else has replaced it. Failures of the
 * listed I/O and data kinds come back as Failed results instead of exceptions.
 */
using Calritix.Backup.Application.Backup;
using Calritix.Backup.Application.Configuration;
using Calritix.Backup.Application.ServiceControl;
using Calritix.Backup.Application.Storage;
using Calritix.Backup.Shared.Backup;
using Calritix.Backup.Shared.Security;

namespace Calritix.Backup.Infrastructure.Backup;

/// <summary>
/// Downloads an artefact to the requested file, checks its SHA-256 and decrypts it. Without a
/// working password the encrypted file stays at the destination and the answer is
/// PasswordRequired; the next request may reuse that file, give a password or keep it encrypted.
/// </summary>
public sealed class BackupDownloadService : IBackupDownloadService
{
    private readonly IBackupConfigurationStore configurationStore;
    private readonly IStorageProviderResolver storageResolver;
    private readonly IBackupServiceStatusStore statusStore;

    public BackupDownloadService(IBackupConfigurationStore configurationStore, IStorageProviderResolver storageResolver, IBackupServiceStatusStore statusStore)
    {
        this.configurationStore = configurationStore;
        this.storageResolver = storageResolver;
        this.statusStore = statusStore;
    }

    public async Task<BackupServiceCommandResult> DownloadAsync(BackupServiceDownloadCommand command, CancellationToken cancellationToken = default)
    {
        var configuration = await configurationStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        // Target ids compare without regard to case. An unknown target fails before anything
        // touches the disk or the status store.
        var target = configuration.StorageTargets.FirstOrDefault(item => string.Equals(item.Id, command.TargetId, StringComparison.OrdinalIgnoreCase));
        if (target is null)
        {
            return Failed("Yedeğin bulunduğu hedef tanımlı değil.");
        }

        var destination = command.DestinationFilePath;
        // Reuse needs both the flag and an existing file. If the flag is set but the file is gone,
        // a fresh download happens and is subject to the overwrite check below.
        var reuse = command.ReuseDownloadedFile && File.Exists(destination);
        // An existing destination with neither reuse nor Overwrite is refused, so an earlier
        // download is not replaced without being asked.
        if (!reuse && File.Exists(destination) && !command.Overwrite)
        {
            return Failed("Hedef dosya zaten var: " + destination);
        }

        // "download-" plus the first eight hex characters of a new GUID gives an id that the
        // finally block uses to recognise its own snapshot.
        var runId = "download-" + Guid.NewGuid().ToString("N")[..8];
        // The status from before the download is kept so the finally block can restore it.
        var previous = statusStore.Current;
        statusStore.SetCurrentRun(new BackupRunSnapshot(runId, null, null, BackupRunPhase.Downloading, DateTimeOffset.UtcNow, "Yedek indiriliyor: " + Path.GetFileName(destination)));
        try
        {
            if (!reuse)
            {
                // Writing to a ".partial" sibling keeps a half-written or unverified file from
                // appearing at the destination path.
                var partial = destination + ".partial";
                await storageResolver.Resolve(target.Provider).DownloadAsync(target, command.ObjectKey, partial, cancellationToken).ConfigureAwait(false);
                // With no expected checksum the check is skipped. The expected value is trimmed
                // and compared without regard to case, because ComputeSha256Async returns
                // lowercase hex.
                if (!string.IsNullOrWhiteSpace(command.ExpectedSha256Checksum)
                    && !string.Equals(await BackupRunOrchestrator.ComputeSha256Async(partial, cancellationToken).ConfigureAwait(false), command.ExpectedSha256Checksum.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    // A mismatched download is deleted, so a later request cannot reuse it.
                    File.Delete(partial);
                    return Failed("İndirilen dosyanın SHA-256 özeti kayıtlı özetle uyuşmuyor; dosya bozuk ya da değiştirilmiş.");
                }

                // overwrite: true is what lets the Overwrite flag replace an existing destination.
                // The check above has already refused that case when Overwrite is false.
                File.Move(partial, destination, overwrite: true);
            }

            // Format detection runs on the destination file, whether it was reused or just
            // downloaded. Two encrypted formats are recognised: the BackupFileEncryptor format and
            // an encrypted zip.
            var isCbenc = BackupFileEncryptor.IsEncryptedFile(destination);
            // Unencrypted files, and any file when KeepEncrypted is set, are returned as they are.
            if ((!isCbenc && !ZipAesEncryptor.IsEncryptedZip(destination)) || command.KeepEncrypted)
            {
                return new BackupServiceCommandResult(true, command.KeepEncrypted ? "Yedek şifreli olarak indirildi." : "Yedek indirildi.", ResultCode: BackupServiceCommandStatus.Accepted, ResultFilePath: destination);
            }

            // A password sent with the command wins. The configured password is used only when the
            // command carries null.
            var password = command.DecryptionPassword ?? configuration.Encryption.Password;
            // With no password the encrypted file stays at the destination and its path is
            // returned, so the caller can retry with ReuseDownloadedFile and a password.
            if (string.IsNullOrEmpty(password))
            {
                return PasswordRequired("Yedek şifreli; açmak için parola gerekli.", destination);
            }

            // For the BackupFileEncryptor format the extension is stripped when present, so
            // "db.bak" plus that extension becomes "db.bak". Otherwise, and always for zips,
            // ".decrypted" is appended.
            var output = isCbenc
                ? destination.EndsWith(BackupFileEncryptor.FileExtension, StringComparison.OrdinalIgnoreCase) ? destination[..^BackupFileEncryptor.FileExtension.Length] : destination + ".decrypted"
                : destination + ".decrypted";
            try
            {
                if (isCbenc)
                {
                    await BackupFileEncryptor.DecryptFileAsync(destination, output, password, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    await ZipAesEncryptor.DecryptZipAsync(destination, output, password, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (BackupPasswordException)
            {
                // The encrypted file is kept. A null command password means the configured
                // password failed, which gives a different message than a wrong password typed by
                // the user.
                return PasswordRequired(command.DecryptionPassword is null ? "Yedek farklı bir parolayla şifrelenmiş; parolayı girin." : "Parola yanlış; tekrar deneyin.", destination);
            }

            // The encrypted copy is removed only after decryption has succeeded.
            File.Delete(destination);
            // A decrypted zip takes over the original destination name. The other format keeps its
            // stripped or suffixed name, and that path is returned.
            if (!isCbenc)
            {
                File.Move(output, destination);
                output = destination;
            }

            return new BackupServiceCommandResult(true, "Yedek indirildi ve şifresi çözüldü.", ResultCode: BackupServiceCommandStatus.Accepted, ResultFilePath: output);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException or NotSupportedException)
        {
            // Only these exception types become a Failed result. Cancellation and other exceptions
            // propagate once the finally block has run.
            return Failed("İndirme başarısız: " + exception.Message);
        }
        finally
        {
            // The status is restored only if it still shows this download. A snapshot set since
            // then by another run is left alone.
            if (statusStore.Current.CurrentRun?.RunId == runId)
            {
                if (previous.CurrentRun is not null)
                {
                    statusStore.SetCurrentRun(previous.CurrentRun);
                }
                else
                {
                    // With no earlier run, a previous Running or Unknown state becomes Ready. Any
                    // other state is restored, and the earlier message is always put back.
                    statusStore.ClearCurrentRun(previous.State is BackupServiceState.Running or BackupServiceState.Unknown ? BackupServiceState.Ready : previous.State, previous.Message);
                }
            }
        }
    }

    /// <summary>
    /// Failed results carry no file path.
    /// </summary>
    private static BackupServiceCommandResult Failed(string message) => new(false, message, ResultCode: BackupServiceCommandStatus.Failed);

    /// <summary>
    /// PasswordRequired results carry the path of the encrypted file left on disk.
    /// </summary>
    private static BackupServiceCommandResult PasswordRequired(string message, string path) => new(false, message, ResultCode: BackupServiceCommandStatus.PasswordRequired, ResultFilePath: path);
}
