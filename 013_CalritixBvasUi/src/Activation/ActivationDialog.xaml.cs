/*
 * Places the supplied activation request control inside a chromeless window. It adds a close
 * button to that control's footer and styles the button from the control's own resources.
 */
using System.Windows;
using System.Windows.Controls;

using Calritix.Platform.Activation.Ui;

using Syncfusion.Windows.Shared;

namespace Calritix.Bvas.Ui.Activation;

public partial class ActivationDialog : ChromelessWindow
{
	public ActivationDialog(ActivationRequestControl activationControl)
	{
		InitializeComponent();
		ActivationHost.Content = activationControl;
		// If the control cannot find a NavButtonStyle resource, the as-cast yields null and the
		// button keeps its default style.
		var closeButton = new Button
		{
			Content = "Kapat",
			Style = activationControl.TryFindResource("NavButtonStyle") as Style,
		};
		closeButton.Click += OnCloseClick;
		activationControl.ExtraFooterContent = closeButton;
	}

	private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
