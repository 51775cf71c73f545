/*
 * Process-wide, mutable details of the signed-in user, held in static properties.
 */
namespace Calritix.Ded.Desktop.Security;

public static class CurrentSession
{
    public static string? UserName { get; set; }
    public static bool IsAdmin { get; set; }
    public static string? Email { get; set; }
}
