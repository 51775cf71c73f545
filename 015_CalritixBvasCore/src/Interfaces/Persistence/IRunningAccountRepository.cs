/*
 * Declares asynchronous persistence for RunningAccount entities. Listing, bulk replacement and
 * lookup are scoped by company id, while single-record reads, updates and deletes use the entity
 * id. Every method accepts an optional cancellation token.
 */
using Calritix.Bvas.Core.Entities;

namespace Calritix.Bvas.Core.Interfaces.Persistence;

public interface IRunningAccountRepository
{
    Task<IReadOnlyList<RunningAccount>> GetAllAsync(int companyId, CancellationToken ct = default);
    Task<RunningAccount?> GetByIdAsync(int id, CancellationToken ct = default);
    Task<RunningAccount> AddAsync(RunningAccount runningAccount, CancellationToken ct = default);
    Task UpdateAsync(RunningAccount runningAccount, CancellationToken ct = default);
    Task DeleteAsync(int id, CancellationToken ct = default);
    Task ReplaceAllAsync(int companyId, IReadOnlyList<RunningAccount> items, CancellationToken ct = default);
    /// <summary>
    /// Results are keyed by string account code, for the given company.
    /// </summary>
    Task<IReadOnlyDictionary<string, RunningAccount>> GetLookupByAccountCodeAsync(int companyId, CancellationToken ct = default);
}
