/*
 * Bank account belonging to an enforcement office through EnforcementOfficeId; the IBAN and the
 * account number are both optional.
 */
using Calritix.Ded.Domain.Common;

namespace Calritix.Ded.Domain.Definitions;

public sealed class EnforcementOfficeBankAccount : Entity<int>
{
    public int EnforcementOfficeId { get; private set; }

    public string BankName { get; private set; } = string.Empty;

    public string? Iban { get; private set; }

    public string? AccountNumber { get; private set; }
}
