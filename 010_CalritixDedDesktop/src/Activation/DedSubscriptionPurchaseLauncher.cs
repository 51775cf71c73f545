/*
 * Shows a modal membership dialog for one tenant and reports whether the user ended up with a
 * pending or active membership. Each call resolves the membership client, form options, checkout
 * presenter and runtime state store from the container. It combines them with a fixed-tenant
 * provider in a new MembershipViewModel, then wraps that in a MembershipControl and a
 * MembershipDialog. The dialog is themed from the stored dark-theme setting.
 */
using Calritix.Platform.Activation.Ui;
using Calritix.Platform.ActivationClient;
using Calritix.Platform.Membership.Ui;
using Calritix.Ded.Desktop.Security;
using Microsoft.Extensions.DependencyInjection;
using System.Linq;
using System.Windows;

namespace Calritix.Ded.Desktop.Activation;

public sealed class DedSubscriptionPurchaseLauncher(
    IServiceProvider serviceProvider,
    ApplicationSettingsStore settingsStore) : ISubscriptionPurchaseLauncher
{
    public Task<SubscriptionPurchaseLaunchResult> LaunchAsync(
        Guid tenantId,
        string productCode,
        CancellationToken cancellationToken = default)
    {
        var tenantProvider = new DedStaticCurrentTenantIdProvider(tenantId);
        var selfService = serviceProvider.GetRequiredService<ISelfServiceMembershipClient>();
        var formOptions = serviceProvider.GetRequiredService<ActivationRequestFormOptions>();
        var checkoutPresenter = serviceProvider.GetRequiredService<IOnlineCheckoutPresenter>();
        var runtimeStateStore = serviceProvider.GetRequiredService<IActivationRuntimeStateStore>();
        var membershipViewModel = new MembershipViewModel(
            selfService,
            tenantProvider,
            formOptions,
            checkoutPresenter,
            runtimeStateStore);

        var control = new MembershipControl(membershipViewModel);
        var dialog = new MembershipDialog(control);

        // The owner is the active application window, if there is one; with no active window the
        // dialog opens without an owner.
        var owner = System.Windows.Application.Current?.Windows
            .OfType<System.Windows.Window>()
            .FirstOrDefault(w => w.IsActive);
        if (owner is not null && owner != dialog)
            dialog.Owner = owner;

        Syncfusion.SfSkinManager.SfSkinManager.SetTheme(
            dialog,
            new Syncfusion.SfSkinManager.Theme(settingsStore.Read().IsDarkTheme ? "Windows11Dark" : "Windows11Light"));

        // ShowDialog blocks until the dialog closes, so the flags read below hold the final state
        // and the returned task is already complete.
        dialog.ShowDialog();

        return Task.FromResult(new SubscriptionPurchaseLaunchResult(
            membershipViewModel.IsWaitingApproval || membershipViewModel.IsMembershipActive));
    }
}
