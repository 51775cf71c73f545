/*
 * Sign-in reports its outcome as a bool; sign-out returns no result.
 */
namespace Calritix.Bvas.Core.Interfaces.Authentication;

public interface IAuthenticationService
{
    Task<bool> LoginAsync(string userName, string password);

    Task LogoutAsync();
}
