/*
 * Tenant user administration contract: it lists users by tenant id, and its role, status and
 * delete changes each target a user id and carry the acting user's email.
 */
namespace Calritix.Platform.ActivationClient;

/// <summary>
/// License Server'ın tenant kullanıcı endpoint'lerini çağıran istemci (rol yönetimi, pasife alma/silme).
/// </summary>
public interface ISelfServiceTenantUserClient
{
    Task<IReadOnlyList<SelfServiceTenantUser>> ListUsersAsync(Guid tenantId, CancellationToken cancellationToken = default);

    Task<SelfServiceTenantUser> SetRoleAsync(
        Guid tenantId,
        Guid userId,
        string actingUserEmail,
        bool isTenantAdmin,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Activates or deactivates a user, with an optional note, and returns the updated user.
    /// </summary>
    Task<SelfServiceTenantUser> SetStatusAsync(
        Guid tenantId,
        Guid userId,
        string actingUserEmail,
        bool isActive,
        string? note,
        CancellationToken cancellationToken = default);

    Task DeleteUserAsync(
        Guid tenantId,
        Guid userId,
        string actingUserEmail,
        CancellationToken cancellationToken = default);
}
