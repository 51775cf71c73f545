/*
 * Per-company ERP settings keyed by fiscal year. GetByFiscalYearAsync may return null, AddAsync
 * returns the stored setting, and DeleteAsync works by id rather than year.
 */
using Calritix.Bvas.Core.Entities;

namespace Calritix.Bvas.Core.Interfaces.Persistence;

public interface IFiscalYearErpSettingRepository
{
    Task<List<FiscalYearErpSetting>> GetAllAsync(int companyId, CancellationToken ct = default);

    Task<FiscalYearErpSetting?> GetByFiscalYearAsync(int companyId, int fiscalYear, CancellationToken ct = default);

    Task<FiscalYearErpSetting> AddAsync(int companyId, FiscalYearErpSetting setting, CancellationToken ct = default);

    Task UpdateAsync(int companyId, FiscalYearErpSetting setting, CancellationToken ct = default);

    Task DeleteAsync(int companyId, int id, CancellationToken ct = default);
}
