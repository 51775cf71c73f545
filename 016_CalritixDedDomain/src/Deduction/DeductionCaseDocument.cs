/*
 * Describes a document attached to a deduction case through DeductionCaseId, with its type, file
 * details, an amount and a flag for reflecting it to payroll.
 */
using Calritix.Ded.Domain.Common;

namespace Calritix.Ded.Domain.Deduction;

public sealed class DeductionCaseDocument : Entity<long>
{
    public long DeductionCaseId { get; private set; }

    public DeductionDocumentType DocumentType { get; private set; }

    public string FileName { get; private set; } = string.Empty;

    public DateOnly? DocumentDate { get; private set; }

    public string? FilePath { get; private set; }

    /// <summary>
    /// A fresh GUID is generated on each construction unless a later assignment replaces it.
    /// </summary>
    public Guid UniqueKey { get; private set; } = Guid.NewGuid();

    public string? Description { get; private set; }

    public decimal Amount { get; private set; }

    public bool ShouldReflectToPayroll { get; private set; }
}
