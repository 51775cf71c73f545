/*
 * The outcome of a login attempt; a failure fills only Success and Message.
 */
namespace Calritix.Ded.Desktop.Security;

public sealed record LoginResult(bool Success, string Message, string? UserName = null, bool IsAdmin = false, string? Email = null);
