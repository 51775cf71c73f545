/*
 * Checks a user name and password through the user repository. On success it publishes the user's
 * id, name and admin flag to the shared current-user service, and logout resets that state. Both
 * paths log the event, and a failed check returns false without touching the current user.
 */
using Calritix.Bvas.Core.Entities;
using Calritix.Bvas.Core.Interfaces.Authentication;
using Calritix.Bvas.Core.Interfaces.Persistence;
using Microsoft.Extensions.Logging;

namespace Calritix.Bvas.Services.Authentication;

public sealed class AuthenticationService : IAuthenticationService
{
    private readonly ILogger<AuthenticationService> _logger;
    private readonly IUserRepository _userRepository;
    private readonly ICurrentUserService _currentUserService;

    public AuthenticationService(
        ILogger<AuthenticationService> logger,
        IUserRepository userRepository,
        ICurrentUserService currentUserService)
    {
        _logger = logger;
        _userRepository = userRepository;
        _currentUserService = currentUserService;
    }

    public async Task<bool> LoginAsync(string userName, string password)
    {
        _logger.LogInformation("Login attempt : {User}", userName);

        var user = await _userRepository.AuthenticateAsync(userName, password);

        if (user is null)
        {
            _logger.LogWarning("Login failed : {User}", userName);
            return false;
        }

        // Only reached when the repository returned a user; a null result has already returned
        // false, so any previously set user stays in place.
        _currentUserService.SetCurrentUser(user.Id, user.UserName, user.IsAdmin);
        return true;
    }

    public Task LogoutAsync()
    {
        _logger.LogInformation("User logout.");
        _currentUserService.Clear();
        return Task.CompletedTask;
    }
}
