/*
 * Named deduction category, with flags for whether it is locked and whether it has priority.
 */
using Calritix.Ded.Domain.Common;

namespace Calritix.Ded.Domain.Deduction;

public sealed class DeductionType : Entity<int>
{
    public string Name { get; private set; } = string.Empty;

    public bool IsLocked { get; private set; }

    public bool HasPriority { get; private set; }
}
