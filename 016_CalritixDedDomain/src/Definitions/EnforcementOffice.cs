/*
 * Enforcement office with a name and its bank accounts, which are exposed read-only over a private
 * list.
 */
using Calritix.Ded.Domain.Common;

namespace Calritix.Ded.Domain.Definitions;

public sealed class EnforcementOffice : Entity<int>
{
    private readonly List<EnforcementOfficeBankAccount> _bankAccounts = [];

    public string Name { get; private set; } = string.Empty;

    public IReadOnlyCollection<EnforcementOfficeBankAccount> BankAccounts => _bankAccounts;
}
