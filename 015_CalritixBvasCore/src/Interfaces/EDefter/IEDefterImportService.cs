/*
 * A two-step contract: PreviewAsync turns a file path into a plan, and CommitAsync applies that
 * plan, both with optional progress reporting.
 */
using Calritix.Bvas.Core.EDefter;

namespace Calritix.Bvas.Core.Interfaces.EDefter;

/// <summary>
/// e-Defter dosyalarının içe aktarım öncesi önizlenmesi ve içe aktarılması.
/// </summary>
public interface IEDefterImportService
{
    Task<EDefterImportPlan> PreviewAsync(
        int companyId,
        int fiscalYear,
        string filePath,
        IProgress<EDefterImportProgress>? progress = null,
        CancellationToken ct = default);

    /// <summary>
    /// Takes the plan produced by PreviewAsync, not a file path, plus the importing user's name,
    /// and returns a batch record.
    /// </summary>
    Task<EDefterImportBatchRecord> CommitAsync(
        int companyId,
        EDefterImportPlan plan,
        string importedBy,
        IProgress<EDefterImportProgress>? progress = null,
        CancellationToken ct = default);
}
