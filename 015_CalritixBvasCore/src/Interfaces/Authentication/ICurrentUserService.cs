/*
 * Holds the signed-in user's id, name and admin flag; Changed lets listeners follow updates, and
 * isAdmin defaults to false.
 */
namespace Calritix.Bvas.Core.Interfaces.Authentication;

public interface ICurrentUserService
{
    int UserId { get; }

    string UserName { get; }

    bool IsAdmin { get; }

    event Action? Changed;

    void SetCurrentUser(int userId, string userName, bool isAdmin = false);

    void Clear();
}
