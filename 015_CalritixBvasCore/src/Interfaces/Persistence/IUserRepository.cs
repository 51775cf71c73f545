/*
 * Declares asynchronous user account operations: counting, credential checks, creation, password
 * changes and resets, email updates and deletion. Unlike the other repositories, none of its
 * methods take a cancellation token.
 */
using Calritix.Bvas.Core.Entities;

namespace Calritix.Bvas.Core.Interfaces.Persistence;

public interface IUserRepository
{
    /// <summary>
    /// Returns the total number of users in the system.
    /// </summary>
    Task<int> GetUserCountAsync();

    /// <summary>
    /// The result can be null, so callers must handle that case.
    /// </summary>
    Task<User?> AuthenticateAsync(string userName, string password);
    Task<User?> FindByUserNameAsync(string userName);
    Task<User> CreateUserAsync(string userName, string password, bool isAdmin = false);
    Task<bool> ChangePasswordAsync(string userName, string currentPassword, string newPassword);
    Task<IReadOnlyList<User>> GetAllUsersAsync();
    Task UpdateAsync(User user);
    Task UpdateEmailAsync(int userId, string? email);
    Task<bool> RequestPasswordResetAsync(string userName);
    /// <summary>
    /// Returns a PasswordResetResult instead of a bool, unlike the request and change methods.
    /// </summary>
    Task<PasswordResetResult> CompletePasswordResetAsync(string userName, string code, string newPassword);
    /// <summary>
    /// Takes a user id and no current password or code, unlike CompletePasswordResetAsync.
    /// </summary>
    Task ResetPasswordAsync(int userId, string newPassword);
    Task DeleteUserAsync(int userId);
}
