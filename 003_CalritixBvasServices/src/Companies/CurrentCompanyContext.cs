/*
 * Keeps the active company id and name, starting at id 1 with no name. SetCurrentCompany replaces
 * both values, so an omitted name becomes null, and then raises Changed.
 */
using Calritix.Bvas.Core.Interfaces.Companies;

namespace Calritix.Bvas.Services.Companies;

public sealed class CurrentCompanyContext : ICurrentCompanyContext
{
    private const int DefaultCompanyId = 1;

    public int CompanyId { get; private set; } = DefaultCompanyId;

    public string? CompanyName { get; private set; }

    public event Action? Changed;

    public void SetCurrentCompany(int companyId, string? companyName = null)
    {
        CompanyId = companyId;
        CompanyName = companyName;

        Changed?.Invoke();
    }
}
