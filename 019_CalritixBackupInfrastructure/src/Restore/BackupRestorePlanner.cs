using System.IO.Compression;
using System.Text.Json;
using Calritix.Backup.Application.Restore;
using Calritix.Backup.Shared.Backup;
using Calritix.Backup.Shared.Security;

namespace Calritix.Backup.Infrastructure.Restore;

/// <summary>Describes, from the downloaded file itself, the steps that bring it back.</summary>
public sealed class BackupRestorePlanner : IBackupRestorePlanner
{
    private static readonly JsonSerializerOptions ManifestOptions = new(JsonSerializerDefaults.Web);

    public BackupRestorePlan CreatePlan(BackupRestorePlanRequest request)
    {
        var path = request.DownloadedFilePath;
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("İndirilen yedek dosyası bulunamadı.", path);
        }

        var steps = new List<string>();
        // Encryption is checked first, because an encrypted file cannot be listed as a plain
        // archive.
        if (BackupFileEncryptor.IsEncryptedFile(path) || ZipAesEncryptor.IsEncryptedZip(path))
        {
            steps.Add("Dosya şifreli: önce yedek şifreleme parolasıyla çözün.");
        }
        else if (TryReadZip(path, out var entries, out var manifest))
        {
            if (manifest is not null)
            {
                // Any artifact kind other than Incremental is described as a full backup.
                steps.Add(manifest.ArtifactKind == FileBackupArtifactKind.Incremental
                    ? $"Artımsal yedek ({entries.Count} değişen dosya): önce bağlı olduğu tam yedeği, sonra sıradaki artımsal yedekleri uygulayın."
                    : $"Tam yedek: {entries.Count} dosyayı hedef klasöre çıkarın.");
                if (manifest.DeletedRelativePaths.Count > 0)
                {
                    steps.Add($"{manifest.DeletedRelativePaths.Count} dosya bu yedekte silinmiş olarak işaretli; geri yüklenen klasörden kaldırın.");
                }
            }
            else
            {
                steps.Add($"Arşivdeki {entries.Count} dosyayı çıkarın.");
                // Entries whose extension DescribeDatabaseFile does not recognise add no step.
                steps.AddRange(entries.Select(entry => DescribeDatabaseFile(entry)).OfType<string>());
            }
        }
        else
        {
            // Not a readable archive: the hint comes from the file's own extension, with a generic
            // fallback.
            steps.Add(DescribeDatabaseFile(Path.GetFileName(path)) ?? "Dosyayı ilgili uygulamayla geri yükleyin.");
        }

        steps.Add($"Kaynak: {request.SourceName}, hedef: {request.TargetName}, nesne: {request.ObjectKey}.");
        return new BackupRestorePlan(request.ObjectKey, path, request.SourceName, request.TargetName, steps);
    }

    private static string? DescribeDatabaseFile(string fileName) => Path.GetExtension(fileName).ToLowerInvariant() switch
    {
        ".bak" => $"{fileName}: SQL Server'da RESTORE DATABASE ile geri yükleyin.",
        ".dump" or ".backup" => $"{fileName}: PostgreSQL'de pg_restore ile geri yükleyin.",
        ".sql" => $"{fileName}: veritabanı istemcisiyle (mysql / psql) çalıştırarak geri yükleyin.",
        _ => null,
    };

    private static bool TryReadZip(string path, out List<string> entries, out FileBackupChainManifest? manifest)
    {
        entries = [];
        manifest = null;
        try
        {
            using var archive = ZipFile.OpenRead(path);
            // Directory entries and the .chrono-backup/ folder are left out of the count and the
            // list.
            entries = archive.Entries.Where(entry => !entry.FullName.EndsWith('/') && !entry.FullName.StartsWith(".chrono-backup/", StringComparison.OrdinalIgnoreCase)).Select(entry => entry.FullName).ToList();
            if (archive.GetEntry(FileBackupChainManifest.RelativePath) is { } manifestEntry)
            {
                using var stream = manifestEntry.Open();
                // Web defaults: camelCase names, case-insensitive matching. Malformed manifest
                // JSON throws JsonException, which is not caught here.
                manifest = JsonSerializer.Deserialize<FileBackupChainManifest>(stream, ManifestOptions);
            }

            return true;
        }
        catch (InvalidDataException)
        {
            // Only InvalidDataException, the not-a-zip case, means false; other errors reach the
            // caller.
            return false;
        }
    }
}
