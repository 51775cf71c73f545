using System.Windows;
using System.Windows.Controls;

namespace Calritix.Platform.Membership.Ui;

/// <summary>
/// Self-service membership screen: plan choice, payment, membership state and the tenant's
/// subscriptions. The status polling runs only while the control is in the visual tree.
/// </summary>
public partial class MembershipControl : UserControl
{
    public MembershipControl(MembershipViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is MembershipViewModel viewModel)
        {
            viewModel.ResumeMembershipStatusPolling();
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is MembershipViewModel viewModel)
        {
            viewModel.StopMembershipStatusPolling();
        }
    }
}
