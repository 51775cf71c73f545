/*
 * Holds the selected company; the exporters read CompanyId to scope every repository and ERP call,
 * and the name is optional.
 */
namespace Calritix.Bvas.Core.Interfaces.Companies;

public interface ICurrentCompanyContext
{
    int CompanyId { get; }

    string? CompanyName { get; }

    event Action? Changed;

    void SetCurrentCompany(int companyId, string? companyName = null);
}
