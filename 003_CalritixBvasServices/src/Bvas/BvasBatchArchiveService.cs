using Calritix.Bvas.Core.Interfaces.Bvas;

namespace Calritix.Bvas.Services.Bvas;

/// <summary>
/// Batch paket klasörünü sıkıştırıp (ZipFile) geri açan implementasyon. Her iki işlem de arka plan
/// thread'inde (Task.Run) çalıştırılır, UI bloklamaz. Sıkıştırma seviyesi Optimal'dir.
/// </summary>
public sealed class BvasBatchArchiveService : IBvasBatchArchiveService
{
    /// <summary>
    /// The folder check runs on the caller's thread, so a missing folder throws before any task
    /// starts. The token only stops the work if cancelled before it begins.
    /// </summary>
    public Task ArchiveAsync(string folderPath, string zipPath, CancellationToken ct = default)
    {
        if (!Directory.Exists(folderPath))
            throw new DirectoryNotFoundException($"Arşivlenecek klasör bulunamadı: {folderPath}");

        return Task.Run(() =>
        {
            // CreateFromDirectory throws if the zip already exists, so an old archive is removed
            // first.
            if (File.Exists(zipPath))
                File.Delete(zipPath);
            System.IO.Compression.ZipFile.CreateFromDirectory(folderPath, zipPath,
                System.IO.Compression.CompressionLevel.Optimal, includeBaseDirectory: false);
            // On success the package exists only as the zip.
            Directory.Delete(folderPath, recursive: true); // XML'ler artık zip'te.
        }, ct);
    }

    public Task RestoreAsync(string zipPath, string folderPath, CancellationToken ct = default)
    {
        if (!File.Exists(zipPath))
            throw new FileNotFoundException($"Arşiv dosyası bulunamadı: {zipPath}", zipPath);

        return Task.Run(() =>
        {
            if (Directory.Exists(folderPath))
                Directory.Delete(folderPath, recursive: true); // Artık dosyalar karışmasın diye temiz kur.
            Directory.CreateDirectory(folderPath);
            System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, folderPath);
            // The zip is removed after extraction, so the package again exists only as the folder.
            File.Delete(zipPath);
        }, ct);
    }
}
