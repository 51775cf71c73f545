/*
 * Stores manually supplied query results as DataTables keyed by company, query id, fiscal year and
 * optional period. This is the same key shape the ERP queries use, such as "gecici-mizan" with
 * year and period. Batch history and sealing work on import batches.
 */
using System.Data;
using Calritix.Bvas.Core.Entities;

namespace Calritix.Bvas.Core.Interfaces.Persistence;

public interface IManualErpDataRepository
{
    Task<bool> ExistsAsync(int companyId, string queryId, int fiscalYear, int? donem = null, CancellationToken ct = default);

    Task<DataTable> GetAsync(int companyId, string queryId, int fiscalYear, int? donem = null, CancellationToken ct = default);

    /// <summary>
    /// donem is positional here although nullable, so callers must pass null explicitly for yearly
    /// data; sourceLabel defaults to empty.
    /// </summary>
    Task ReplaceAsync(int companyId, string queryId, int fiscalYear, int? donem, DataTable rows, string sourceLabel = "", CancellationToken ct = default);

    Task<IReadOnlyList<ImportBatch>> GetBatchHistoryAsync(int companyId, string queryId, int fiscalYear, int? donem = null, CancellationToken ct = default);

    /// <summary>
    /// Sealing goes by batch id alone, with no company or query key.
    /// </summary>
    Task SealBatchAsync(int batchId, CancellationToken ct = default);
}
