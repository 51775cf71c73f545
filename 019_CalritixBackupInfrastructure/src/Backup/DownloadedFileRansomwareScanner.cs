using System.IO.Compression;
using System.Text.Json;
using Calritix.Backup.Application.Backup;
using Calritix.Backup.Shared.Backup;
using Calritix.Backup.Shared.Configuration;

namespace Calritix.Backup.Infrastructure.Backup;

/// <summary>
/// Looks into a downloaded backup before it is restored: for a zip artefact its entries (names,
/// randomness of content, and for an incremental the share of files changed or deleted); for any
/// other file the file itself.
/// </summary>
public sealed class DownloadedFileRansomwareScanner : IDownloadedFileRansomwareScanner
{
    private static readonly JsonSerializerOptions ManifestOptions = new(JsonSerializerDefaults.Web);

    public Task<RansomwareScanResult> ScanAsync(string filePath, RansomwareProtectionOptions options, CancellationToken cancellationToken = default)
    {
        var reasons = new List<string>();
        ZipArchive? archive = null;
        try
        {
            try
            {
                archive = ZipFile.OpenRead(filePath);
            }
            catch (InvalidDataException)
            {
            }

            if (archive is null)
            {
                reasons.AddRange(RansomwareHeuristics.CheckExtensions(options, [filePath]));
                return Task.FromResult(new RansomwareScanResult(reasons.Count > 0, reasons));
            }

            var files = archive.Entries.Where(entry => !entry.FullName.EndsWith('/') && !entry.FullName.StartsWith(".chrono-backup/", StringComparison.OrdinalIgnoreCase)).ToList();
            reasons.AddRange(RansomwareHeuristics.CheckExtensions(options, files.Select(entry => entry.FullName)));
            if (archive.GetEntry(FileBackupChainManifest.RelativePath) is { } manifestEntry)
            {
                using var stream = manifestEntry.Open();
                if (JsonSerializer.Deserialize<FileBackupChainManifest>(stream, ManifestOptions) is { ArtifactKind: FileBackupArtifactKind.Incremental } manifest)
                {
                    // The files of the previous run are the current ones plus those deleted since.
                    reasons.AddRange(RansomwareHeuristics.CheckChangeRate(options, manifest.Files.Count + manifest.DeletedRelativePaths.Count, files.Count + manifest.DeletedRelativePaths.Count));
                }
            }

            cancellationToken.ThrowIfCancellationRequested();
            reasons.AddRange(RansomwareHeuristics.CheckEntropy(options, files.Select(entry => (entry.FullName, (Func<Stream>)entry.Open))));
            return Task.FromResult(new RansomwareScanResult(reasons.Count > 0, reasons));
        }
        finally
        {
            archive?.Dispose();
        }
    }
}
