/*
 * Declares asynchronous storage operations for CariHesap records, some scoped by company id, and
 * every call accepts an optional cancellation token.
 */
using Calritix.Bvas.Core.Entities;

namespace Calritix.Bvas.Core.Interfaces.Persistence;

public interface ICariHesapRepository
{
    Task<IReadOnlyList<CariHesap>> GetAllAsync(int companyId, CancellationToken ct = default);
    /// <summary>
    /// A null result means no record matched.
    /// </summary>
    Task<CariHesap?> GetByIdAsync(int id, CancellationToken ct = default);
    Task<CariHesap> AddAsync(CariHesap cariHesap, CancellationToken ct = default);
    Task UpdateAsync(CariHesap cariHesap, CancellationToken ct = default);
    Task DeleteAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// Works on one company's entire set, unlike the single-row calls that take only an id.
    /// </summary>
    Task ReplaceAllAsync(int companyId, IReadOnlyList<CariHesap> items, CancellationToken ct = default);
    Task<IReadOnlyDictionary<string, CariHesap>> GetLookupByHesapKoduAsync(int companyId, CancellationToken ct = default);
}
