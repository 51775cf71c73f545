using System.Windows;
using Calritix.Platform.Membership.Ui;
using Syncfusion.Windows.Shared;

namespace Calritix.Backup.Ui.Activation;

/// <summary>Window around the platform's membership control (plan choice, payment, renewal).</summary>
public partial class MembershipDialog : ChromelessWindow
{
    public MembershipDialog(MembershipControl membershipControl)
    {
        InitializeComponent();
        MembershipHost.Content = membershipControl;
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
