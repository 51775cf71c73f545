/*
 * Asks the server whether the activated user is still a tenant admin and keeps the locally stored
 * flag in step. It needs both a current tenant id and a stored activation email, and returns null
 * when either is missing. Network, cancellation and invalid-operation failures fall back to the
 * stored flag, as does a user list without a matching email.
 */
using System.Net.Http;
using System.Net.Sockets;
using Calritix.Platform.ActivationClient;

namespace Calritix.Platform.Activation.Ui;

public sealed class TenantAdminStatusRefresher : ITenantAdminStatusRefresher
{
    private readonly ICurrentTenantIdProvider tenantIdProvider;
    private readonly IActivationRuntimeStateStore runtimeStateStore;
    private readonly ISelfServiceTenantUserClient tenantUserClient;

    public TenantAdminStatusRefresher(
        ICurrentTenantIdProvider tenantIdProvider,
        IActivationRuntimeStateStore runtimeStateStore,
        ISelfServiceTenantUserClient tenantUserClient)
    {
        this.tenantIdProvider = tenantIdProvider;
        this.runtimeStateStore = runtimeStateStore;
        this.tenantUserClient = tenantUserClient;
    }

    public async Task<bool?> RefreshAsync(CancellationToken cancellationToken = default)
    {
        Guid? tenantId = tenantIdProvider.TryGetCurrentTenantId();
        if (!tenantId.HasValue)
        {
            return null;
        }

        ActivationRuntimeState? state = runtimeStateStore.TryRead();
        if (state is null || string.IsNullOrWhiteSpace(state.ActivatedUserEmail))
        {
            return null;
        }

        IReadOnlyList<SelfServiceTenantUser> users;
        try
        {
            users = await tenantUserClient.ListUsersAsync(tenantId.Value, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (
            exception is HttpRequestException
                or TaskCanceledException
                or SocketException
                or InvalidOperationException)
        {
            return state.IsTenantAdmin;
        }

        // Emails match case-insensitively, so a stored address that differs only in letter case
        // still finds the user.
        SelfServiceTenantUser? currentUser = users.FirstOrDefault(
            u => string.Equals(u.Email, state.ActivatedUserEmail, StringComparison.OrdinalIgnoreCase));

        if (currentUser is null)
        {
            return state.IsTenantAdmin;
        }

        // The store is written only when the server value differs; for example, stored true and
        // server false saves false.
        if (state.IsTenantAdmin != currentUser.IsTenantAdmin)
        {
            runtimeStateStore.Save(state! with { IsTenantAdmin = currentUser.IsTenantAdmin });
        }

        return currentUser.IsTenantAdmin;
    }
}
