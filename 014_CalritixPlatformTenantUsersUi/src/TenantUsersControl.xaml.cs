using System.Windows.Controls;
namespace Calritix.Platform.TenantUsers.Ui;

public partial class TenantUsersControl : UserControl { public TenantUsersControl(TenantUsersViewModel viewModel){InitializeComponent(); DataContext = viewModel; } }
