using Calritix.Bvas.Core.Entities;
using Calritix.Bvas.Core.Interfaces.Persistence;
using Calritix.Bvas.Services.Authentication;
using Microsoft.Extensions.Logging.Abstractions;

namespace Calritix.Bvas.Tests;

public sealed class AuthenticationTests
{
    [Fact]
    public async Task Login_sets_the_current_user_a_wrong_password_does_not_and_logout_clears_it()
    {
        var currentUser = new CurrentUserService();
        var changes = 0;
        currentUser.Changed += () => changes++;
        var service = new AuthenticationService(NullLogger<AuthenticationService>.Instance, new UserRepositoryDouble(), currentUser);

        Assert.False(await service.LoginAsync("admin", "yanlış"));
        Assert.Equal((0, 0), (currentUser.UserId, changes));

        Assert.True(await service.LoginAsync("admin", "doğru"));
        Assert.Equal((3, "admin", true), (currentUser.UserId, currentUser.UserName, currentUser.IsAdmin));

        await service.LogoutAsync();
        Assert.Equal((0, null, false, 2), (currentUser.UserId, currentUser.UserName, currentUser.IsAdmin, changes));
    }

    private sealed class UserRepositoryDouble : IUserRepository
    {
        public Task<User?> AuthenticateAsync(string userName, string password) =>
            Task.FromResult(password == "doğru" ? new User { Id = 3, UserName = userName, IsAdmin = true, IsActive = true } : null);

        public Task<int> GetUserCountAsync() => throw new NotSupportedException();
        public Task<User?> FindByUserNameAsync(string userName) => throw new NotSupportedException();
        public Task<User> CreateUserAsync(string userName, string password, bool isAdmin = false) => throw new NotSupportedException();
        public Task<bool> ChangePasswordAsync(string userName, string currentPassword, string newPassword) => throw new NotSupportedException();
        public Task<IReadOnlyList<User>> GetAllUsersAsync() => throw new NotSupportedException();
        public Task UpdateAsync(User user) => throw new NotSupportedException();
        public Task UpdateEmailAsync(int userId, string? email) => throw new NotSupportedException();
        public Task<bool> RequestPasswordResetAsync(string userName) => throw new NotSupportedException();
        public Task<PasswordResetResult> CompletePasswordResetAsync(string userName, string code, string newPassword) => throw new NotSupportedException();
        public Task ResetPasswordAsync(int userId, string newPassword) => throw new NotSupportedException();
        public Task DeleteUserAsync(int userId) => throw new NotSupportedException();
    }
}
