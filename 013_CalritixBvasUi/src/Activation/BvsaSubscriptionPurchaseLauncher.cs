using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

using Calritix.Bvas.Core.Enums;
using Calritix.Bvas.Core.Interfaces.Theme;
using Calritix.Platform.Activation.Ui;
using Calritix.Platform.ActivationClient;
using Calritix.Platform.Membership.Ui;

using Microsoft.Extensions.DependencyInjection;

using Syncfusion.SfSkinManager;

namespace Calritix.Bvas.Ui.Activation;

/// <summary>
/// Opens the membership dialog for the given tenant (subscription purchase or renewal), as the DED
/// desktop's launcher does.
/// </summary>
public sealed class BvsaSubscriptionPurchaseLauncher : ISubscriptionPurchaseLauncher
{
	private readonly IServiceProvider serviceProvider;
	private readonly IThemeManager themeManager;

	public BvsaSubscriptionPurchaseLauncher(IServiceProvider serviceProvider, IThemeManager themeManager)
	{
		this.serviceProvider = serviceProvider;
		this.themeManager = themeManager;
	}

	/// <summary>
	/// Runs on the calling UI thread and returns a completed task once the dialog closes. Counts as
	/// success when the membership is active or awaits approval.
	/// </summary>
	public Task<SubscriptionPurchaseLaunchResult> LaunchAsync(Guid tenantId, string productCode, CancellationToken cancellationToken = default)
	{
		// Each launch builds a view model bound to the given tenant rather than the ambient one.
		var membershipViewModel = new MembershipViewModel(
			serviceProvider.GetRequiredService<ISelfServiceMembershipClient>(),
			new FixedTenantIdProvider(tenantId),
			serviceProvider.GetRequiredService<ActivationRequestFormOptions>(),
			serviceProvider.GetRequiredService<IOnlineCheckoutPresenter>(),
			serviceProvider.GetRequiredService<IActivationRuntimeStateStore>());

		var dialog = new MembershipDialog(new MembershipControl(membershipViewModel));

		var owner = System.Windows.Application.Current?.Windows
			.OfType<Window>()
			.FirstOrDefault(w => w.IsActive);
		if (owner is not null && owner != dialog)
			dialog.Owner = owner;

		SfSkinManager.SetTheme(dialog, new Theme(themeManager.CurrentTheme == AppTheme.Dark ? "Windows11Dark" : "Windows11Light"));
		dialog.ShowDialog();

		return Task.FromResult(new SubscriptionPurchaseLaunchResult(
			membershipViewModel.IsWaitingApproval || membershipViewModel.IsMembershipActive));
	}

	private sealed class FixedTenantIdProvider(Guid tenantId) : ICurrentTenantIdProvider
	{
		public Guid? TryGetCurrentTenantId() => tenantId;
	}
}
