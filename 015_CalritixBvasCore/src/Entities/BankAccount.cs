/*
 * Bank account record; FiscalYearsDisplay joins its years ascending, e.g. [2024, 2022] gives
 * "2022, 2024", and null gives an empty string.
 */
namespace Calritix.Bvas.Core.Entities;

public sealed class BankAccount
{
    public int Id { get; set; }
    public string BankName { get; set; } = string.Empty;
    public string BranchName { get; set; } = string.Empty;
    public string Iban { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    public List<int>? FiscalYears { get; set; }

    public string FiscalYearsDisplay => string.Join(", ", (FiscalYears ?? new List<int>()).OrderBy(y => y));
}
