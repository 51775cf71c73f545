/*
 * Code-behind for a window that shows the given MembershipControl in MembershipHost and closes
 * itself from OnCloseClick.
 */
using System.Windows;
using Calritix.Platform.Membership.Ui;

namespace Calritix.Ded.Desktop.Activation;

public partial class MembershipDialog
{
    public MembershipDialog(MembershipControl membershipControl)
    {
        InitializeComponent();
        MembershipHost.Content = membershipControl;
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
