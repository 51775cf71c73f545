/*
 * Employee record with identity numbers, names, a workplace code and an optional exit date.
 */
using Calritix.Ded.Domain.Common;

namespace Calritix.Ded.Domain.Employees;

public sealed class Employee : Entity<long>
{
    public string NationalId { get; private set; } = string.Empty;

    public string RegistryNumber { get; private set; } = string.Empty;

    public string FirstName { get; private set; } = string.Empty;

    public string LastName { get; private set; } = string.Empty;

    public string WorkplaceCode { get; private set; } = string.Empty;

    public DateOnly? ExitDate { get; private set; }

    /// <summary>
    /// Active means no exit date is recorded; any exit date, even a future one, makes this false.
    /// </summary>
    public bool IsActive => !ExitDate.HasValue;

    /// <summary>
    /// Trim drops the joining space when one part is empty, e.g. first "A" and last "" gives "A".
    /// </summary>
    public string FullName => $"{FirstName} {LastName}".Trim();
}
