/*
 * Renewal view whose constructor-injected view model becomes its DataContext, so XAML bindings
 * resolve against it.
 */
using System.Windows.Controls;

namespace Calritix.Platform.Activation.Ui;

public partial class TenantActivationRenewalControl : UserControl
{
	public TenantActivationRenewalControl(TenantActivationRenewalViewModel viewModel)
	{
		InitializeComponent();
		base.DataContext = viewModel;
	}
}
