/*
 * Packs a folder into a zip and restores one back; the order of the path arguments flips between
 * the two methods.
 */
namespace Calritix.Bvas.Core.Interfaces.Bvas;

public interface IBvasBatchArchiveService
{
    Task ArchiveAsync(string folderPath, string zipPath, CancellationToken ct = default);

    Task RestoreAsync(string zipPath, string folderPath, CancellationToken ct = default);
}
