/*
 * Stored user account holding a password hash rather than a password; new instances start active
 * and non-admin, with no e-mail.
 */
namespace Calritix.Bvas.Core.Entities;

public sealed class User
{
    public int Id { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    public bool IsAdmin { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public string? Email { get; set; }
}
