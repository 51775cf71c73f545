/*
 * Stores submission batches and their items per company. GetNextVersionAsync gives a version
 * number per company and fiscal year, and CreateAsync returns the new batch id. AddItemsAsync and
 * the status, archive and delete calls take that id.
 */
using Calritix.Bvas.Core.Entities;

namespace Calritix.Bvas.Core.Interfaces.Persistence;

public interface IBvasSubmissionBatchRepository
{
    Task<List<BvasSubmissionBatch>> GetAllAsync(int companyId, CancellationToken ct = default);

    Task<int> GetNextVersionAsync(int companyId, int fiscalYear, CancellationToken ct = default);

    Task<int> CreateAsync(int companyId, BvasSubmissionBatch batch, CancellationToken ct = default);

    Task UpdateStatusAsync(int companyId, int batchId, BvasSubmissionBatchStatus status, CancellationToken ct = default);

    Task AddItemsAsync(int batchId, IReadOnlyList<BvasSubmissionBatchItem> items, CancellationToken ct = default);

    /// <summary>
    /// One method both sets and clears the archived flag, chosen by isArchived.
    /// </summary>
    Task SetArchivedAsync(int companyId, int batchId, bool isArchived, CancellationToken ct = default);

    Task DeleteAsync(int companyId, int batchId, CancellationToken ct = default);
}
