using System.Windows;
using Calritix.Backup.Ui.Shell;
using Calritix.Platform.Activation.Ui;
using Calritix.Platform.ActivationClient;
using Calritix.Platform.Membership.Ui;
using Microsoft.Extensions.DependencyInjection;

namespace Calritix.Backup.Ui.Activation;

/// <summary>Opens the membership dialog for the given tenant (subscription purchase or renewal).</summary>
public sealed class BackupSubscriptionPurchaseLauncher : ISubscriptionPurchaseLauncher
{
    private readonly IServiceProvider serviceProvider;
    private readonly WindowThemeManager themeManager;

    public BackupSubscriptionPurchaseLauncher(IServiceProvider serviceProvider, WindowThemeManager themeManager)
    {
        this.serviceProvider = serviceProvider;
        this.themeManager = themeManager;
    }

    /// <summary>Success when the membership is active or awaits approval once the dialog closes.</summary>
    public Task<SubscriptionPurchaseLaunchResult> LaunchAsync(Guid tenantId, string productCode, CancellationToken cancellationToken = default)
    {
        // A new view model is built per launch and bound to the given tenant through
        // FixedTenantIdProvider, not to the tenant of the stored licence.
        var membershipViewModel = new MembershipViewModel(
            serviceProvider.GetRequiredService<ISelfServiceMembershipClient>(),
            new FixedTenantIdProvider(tenantId),
            serviceProvider.GetRequiredService<ActivationRequestFormOptions>(),
            serviceProvider.GetRequiredService<IOnlineCheckoutPresenter>(),
            serviceProvider.GetRequiredService<IActivationRuntimeStateStore>());

        var dialog = new MembershipDialog(new MembershipControl(membershipViewModel));
        // An owner is set only when some window is active, and never the dialog itself.
        var owner = System.Windows.Application.Current?.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive);
        if (owner is not null && owner != dialog)
        {
            dialog.Owner = owner;
        }

        themeManager.ApplyCurrent(dialog);
        // ShowDialog blocks until the dialog closes. The result is read afterwards, so the
        // returned task is already complete and the token is not observed.
        dialog.ShowDialog();

        return Task.FromResult(new SubscriptionPurchaseLaunchResult(
            membershipViewModel.IsWaitingApproval || membershipViewModel.IsMembershipActive));
    }

    /// <summary>
    /// Always reports the tenant it was built with.
    /// </summary>
    private sealed class FixedTenantIdProvider(Guid tenantId) : ICurrentTenantIdProvider
    {
        public Guid? TryGetCurrentTenantId() => tenantId;
    }
}
