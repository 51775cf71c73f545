using System.Windows;

using Calritix.Platform.Membership.Ui;

using Syncfusion.Windows.Shared;

namespace Calritix.Bvas.Ui.Activation;

/// <summary>
/// Window around the platform's membership control (plan choice, payment, renewal); same dialog as
/// the DED desktop's.
/// </summary>
public partial class MembershipDialog : ChromelessWindow
{
	public MembershipDialog(MembershipControl membershipControl)
	{
		InitializeComponent();
		// The caller keeps this control's view model and reads the outcome from it after closing.
		MembershipHost.Content = membershipControl;
	}

	private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
