/*
 * Company storage. GetByIdAsync may return null, which the exporters replace with an empty
 * Company, and AddAsync returns the stored company.
 */
using Calritix.Bvas.Core.Entities;

namespace Calritix.Bvas.Core.Interfaces.Persistence;

public interface ICompanyRepository
{
    Task<IReadOnlyList<Company>> GetAllAsync(CancellationToken ct = default);

    Task<Company?> GetByIdAsync(int id, CancellationToken ct = default);

    Task<Company> AddAsync(Company company, CancellationToken ct = default);

    Task UpdateAsync(Company company, CancellationToken ct = default);
}
