/*
 * Holds the current user's id, name and admin flag. SetCurrentUser assigns all three before
 * raising Changed, and Clear reuses it with 0, null and false, so listeners are notified on both
 * paths.
 */
using Calritix.Bvas.Core.Interfaces.Authentication;

namespace Calritix.Bvas.Services.Authentication;

public sealed class CurrentUserService : ICurrentUserService
{
    public int UserId { get; private set; }

    public string? UserName { get; private set; }

    public bool IsAdmin { get; private set; }

    public event Action? Changed;

    public void SetCurrentUser(int userId, string? userName, bool isAdmin = false)
    {
        UserId = userId;
        UserName = userName;
        IsAdmin = isAdmin;

        Changed?.Invoke();
    }

    public void Clear() => SetCurrentUser(0, null, false);
}
