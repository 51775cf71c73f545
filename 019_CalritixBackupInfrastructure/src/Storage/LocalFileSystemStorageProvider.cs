using Calritix.Backup.Application.Storage;
using Calritix.Backup.Shared.Configuration;
using Calritix.Backup.Shared.Storage;

namespace Calritix.Backup.Infrastructure.Storage;

/// <summary>
/// A folder on this machine as a backup target. With write protection (any immutability mode)
/// stored files are made read-only and are not deleted before the target's retention days pass.
/// </summary>
public sealed class LocalFileSystemStorageProvider : IStorageProvider
{
    public IReadOnlyCollection<StorageProviderKind> SupportedKinds { get; } = [StorageProviderKind.LocalFileSystem];

    public Task TestAsync(StorageTargetOptions target, CancellationToken cancellationToken = default)
    {
        var root = GetRoot(target);
        Directory.CreateDirectory(root);
        var probe = Path.Combine(root, $".chrono-backup-test-{Guid.NewGuid():N}.tmp");
        File.WriteAllText(probe, "test");
        File.Delete(probe);
        return Task.CompletedTask;
    }

    public async Task UploadAsync(StorageTargetOptions target, string objectKey, string sourceFilePath, CancellationToken cancellationToken = default)
    {
        var path = ResolvePath(target, objectKey);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporaryPath = path + ".uploading";
        try
        {
            await using (var input = File.OpenRead(sourceFilePath))
            await using (var output = File.Create(temporaryPath))
            {
                await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
            }

            File.Move(temporaryPath, path, overwrite: false);
        }
        finally
        {
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }

        if (target.ImmutabilityMode != StorageImmutabilityMode.None)
        {
            MakeReadOnly(path);
        }
    }

    public async Task DownloadAsync(StorageTargetOptions target, string objectKey, string destinationFilePath, CancellationToken cancellationToken = default)
    {
        var path = ResolvePath(target, objectKey);
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("Yedek dosyası hedefte bulunamadı.", path);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destinationFilePath))!);
        await using var input = File.OpenRead(path);
        await using var output = File.Create(destinationFilePath);
        await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
    }

    public Task DeleteAsync(StorageTargetOptions target, string objectKey, CancellationToken cancellationToken = default)
    {
        var path = ResolvePath(target, objectKey);
        if (!File.Exists(path))
        {
            return Task.CompletedTask;
        }

        if (target.ImmutabilityMode != StorageImmutabilityMode.None && target.RetentionDays is > 0
            && File.GetLastWriteTimeUtc(path).AddDays(target.RetentionDays.Value) > DateTime.UtcNow)
        {
            throw new InvalidOperationException($"Yedek dosyası yazma korumalı; {target.RetentionDays} günlük koruma süresi dolmadan silinemez.");
        }

        File.SetAttributes(path, FileAttributes.Normal);
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }

        File.Delete(path);
        return Task.CompletedTask;
    }

    public Task<bool> ExistsAsync(StorageTargetOptions target, string objectKey, CancellationToken cancellationToken = default)
        => Task.FromResult(File.Exists(ResolvePath(target, objectKey)));

    private static string GetRoot(StorageTargetOptions target)
    {
        if (string.IsNullOrWhiteSpace(target.LocalFileSystem.DirectoryPath))
        {
            throw new InvalidOperationException("Yerel klasör yolu tanımlı değil.");
        }

        return Path.GetFullPath(target.LocalFileSystem.DirectoryPath);
    }

    /// <summary>The key's '/'-separated segments under the target folder; a key that leaves the folder is refused.</summary>
    private static string ResolvePath(StorageTargetOptions target, string objectKey)
    {
        var root = GetRoot(target);
        var path = Path.GetFullPath(Path.Combine(root, objectKey.Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar)));
        if (!path.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Geçersiz nesne anahtarı: " + objectKey);
        }

        return path;
    }

    private static void MakeReadOnly(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.ReadOnly);
        }
        else
        {
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.GroupRead | UnixFileMode.OtherRead);
        }
    }
}
