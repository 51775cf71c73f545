/*
 * Declares asynchronous operations on links between user ids and company ids, queryable from
 * either side. Writes replace a user's whole set, grant one company to one user, or link users to
 * a company.
 */
using Calritix.Bvas.Core.Entities;

namespace Calritix.Bvas.Core.Interfaces.Persistence;

public interface IUserCompanyRepository
{
    Task<IReadOnlyList<int>> GetCompanyIdsForUserAsync(int userId, CancellationToken ct = default);
    Task<IReadOnlyList<Company>> GetCompaniesForUserAsync(int userId, CancellationToken ct = default);
    Task<IReadOnlyList<int>> GetUserIdsForCompanyAsync(int companyId, CancellationToken ct = default);
    Task ReplaceForUserAsync(int userId, IReadOnlyList<int> companyIds, CancellationToken ct = default);
    Task LinkUnassignedUsersAsync(int companyId, CancellationToken ct = default);
    Task GrantCompanyToUserAsync(int userId, int companyId, CancellationToken ct = default);
}
