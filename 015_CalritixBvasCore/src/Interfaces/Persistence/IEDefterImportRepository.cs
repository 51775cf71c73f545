/*
 * Persistence for e-Defter imports per company: batches, their ledger lines and document
 * summaries. InsertBatchAsync returns a batch id. InsertLinesAsync can take that id as
 * importBatchId, and UpdateBatchResultAsync later fills in status, entry and line counts, summary
 * and error.
 */
using Calritix.Bvas.Core.EDefter;
using Calritix.Bvas.Core.Enums;

namespace Calritix.Bvas.Core.Interfaces.Persistence;

public interface IEDefterImportRepository
{
    Task<int> InsertBatchAsync(int companyId, EDefterImportBatchRecord batch, CancellationToken ct = default);
    Task<IReadOnlyList<EDefterImportBatchRecord>> GetBatchHistoryAsync(int companyId, int fiscalYear, CancellationToken ct = default);
    /// <summary>
    /// Returns the keys of lines already stored as (DocumentUniqueId, LineIdentity) pairs in a set,
    /// ready for membership tests.
    /// </summary>
    Task<HashSet<(string DocumentUniqueId, string LineIdentity)>> GetExistingLineKeysAsync(int companyId, int fiscalYear, CancellationToken ct = default);
    Task<IReadOnlyList<EDefterImportedDocumentSummary>> GetDocumentSummariesAsync(int companyId, int fiscalYear, CancellationToken ct = default);
    Task UpdateBatchResultAsync(int companyId, int batchId, EDefterImportBatchStatus status, int entryCount, int lineCount, string? summary, string? errorMessage, CancellationToken ct = default);
    /// <summary>
    /// Removes a document's lines by its unique id, without a fiscal year.
    /// </summary>
    Task DeleteLinesByDocumentAsync(int companyId, string documentUniqueId, CancellationToken ct = default);
    Task DeleteBatchAsync(int companyId, int batchId, string documentUniqueId, CancellationToken ct = default);
    /// <summary>
    /// importBatchId is nullable, so lines can be stored without a batch; the berat status is set
    /// once for the whole list.
    /// </summary>
    Task InsertLinesAsync(int companyId, int fiscalYear, EDefterBeratStatus beratStatus, int? importBatchId, IReadOnlyList<EDefterLedgerLine> lines, CancellationToken ct = default);
    Task<IReadOnlyList<EDefterLedgerLine>> GetLinesAsync(int companyId, int fiscalYear, string? documentUniqueId = null, CancellationToken ct = default);
}
