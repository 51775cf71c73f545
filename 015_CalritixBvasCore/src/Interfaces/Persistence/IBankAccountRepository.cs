/*
 * Company-scoped bank account storage; every method takes companyId first. Only AddRangeAsync
 * accepts a cancellation token, and MergeAsync takes bank, branch, IBAN and fiscal year instead of
 * an entity.
 */
using Calritix.Bvas.Core.Entities;

namespace Calritix.Bvas.Core.Interfaces.Persistence;

public interface IBankAccountRepository
{
    Task<List<BankAccount>> GetAllAsync(int companyId);

    Task<BankAccount> AddAsync(int companyId, BankAccount account);

    Task AddRangeAsync(int companyId, IReadOnlyList<BankAccount> entities, CancellationToken ct = default);

    Task UpdateAsync(int companyId, BankAccount account);

    Task DeleteAsync(int companyId, int id);

    Task MergeAsync(int companyId, string bankName, string branchName, string iban, int fiscalYear);
}
