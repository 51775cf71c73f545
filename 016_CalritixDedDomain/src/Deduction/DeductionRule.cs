/*
 * One deduction rule row tied to a case, with employee national id, case number, earning and
 * deduction codes and an amount-or-rate value, all nullable strings, plus a selection flag.
 */
using Calritix.Ded.Domain.Common;

namespace Calritix.Ded.Domain.Deduction;

public sealed class DeductionRule : Entity<int>
{
    public long DeductionCaseId { get; private set; }

    public string? EmployeeNationalId { get; private set; }

    public string? CaseNumber { get; private set; }

    public string? EarningCode { get; private set; }

    public string? AmountOrRate { get; private set; }

    public string? Value { get; private set; }

    public string? DeductionCode { get; private set; }

    public bool IsSelected { get; private set; }
}
