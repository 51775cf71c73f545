/*
 * Models one deduction case against an employee: the amounts owed, the amount paid, priority, an
 * optional enforcement office and bank account, plus attached documents and rules. Every setter is
 * private, so outside code can shape a case only through the public constructor. The totals are
 * worked out from the stored amounts each time they are read.
 */
using Calritix.Ded.Domain.Common;

namespace Calritix.Ded.Domain.Deduction;

public sealed class DeductionCase : Entity<long>
{
    private readonly List<DeductionCaseDocument> _documents = [];
    private readonly List<DeductionRule> _rules = [];

    /// <summary>
    /// No-argument constructor usable only inside the class; it leaves every property at its
    /// default, so IsActive is false and CreatedAt is unset.
    /// </summary>
    private DeductionCase()
    {
    }

    /// <summary>
    /// Starts a case as active, stamped with the local time and offset; the additional, paid and
    /// fixed amounts begin at zero.
    /// </summary>
    public DeductionCase(long employeeId, int deductionTypeId, string caseNumber, int priority, decimal principalAmount)
    {
        EmployeeId = employeeId;
        DeductionTypeId = deductionTypeId;
        CaseNumber = caseNumber;
        Priority = priority;
        PrincipalAmount = principalAmount;
        IsActive = true;
        CreatedAt = DateTimeOffset.Now;
    }

    public long EmployeeId { get; private set; }

    public int DeductionTypeId { get; private set; }

    public int? EnforcementOfficeId { get; private set; }

    public int? EnforcementOfficeBankAccountId { get; private set; }

    public string CaseNumber { get; private set; } = string.Empty;

    public string? Claimant { get; private set; }

    public int Priority { get; private set; }

    public decimal PrincipalAmount { get; private set; }

    public decimal AdditionalAmount { get; private set; }

    public decimal PaidAmount { get; private set; }

    public decimal FixedDeductionAmount { get; private set; }

    public bool HasFixedDeduction { get; private set; }

    public bool IsActive { get; private set; }

    public DateOnly? CaseDate { get; private set; }

    public string? Note { get; private set; }

    public DateTimeOffset CreatedAt { get; private set; }

    public decimal TotalAmount => PrincipalAmount + AdditionalAmount;

    /// <summary>
    /// Clamped at zero: principal 1000 plus additional 200 with 1500 paid gives 0, not -300.
    /// </summary>
    public decimal RemainingAmount => Math.Max(0m, TotalAmount - PaidAmount);

    /// <summary>
    /// Read-only views over private lists; no member of this class adds to them.
    /// </summary>
    public IReadOnlyCollection<DeductionCaseDocument> Documents => _documents;

    public IReadOnlyCollection<DeductionRule> Rules => _rules;
}
