/*
 * Stores manual inventory book entries per company. GetAllAsync takes no year, so
 * InventoryBookExporter filters by fiscal year and sorts by RecordDate itself.
 */
using Calritix.Bvas.Core.Entities;

namespace Calritix.Bvas.Core.Interfaces.Persistence;

public interface IInventoryBookEntryRepository
{
    Task<List<InventoryBookEntry>> GetAllAsync(int companyId, CancellationToken ct = default);

    Task AddAsync(int companyId, InventoryBookEntry entity, CancellationToken ct = default);

    Task AddRangeAsync(int companyId, IReadOnlyList<InventoryBookEntry> entities, CancellationToken ct = default);

    Task UpdateAsync(int companyId, InventoryBookEntry entity, CancellationToken ct = default);

    Task DeleteAsync(int companyId, int id, CancellationToken ct = default);
}
