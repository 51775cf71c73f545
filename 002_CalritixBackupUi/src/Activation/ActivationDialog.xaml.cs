using System.Windows;
using System.Windows.Controls;
using Calritix.Platform.Activation.Ui;
using Syncfusion.Windows.Shared;

namespace Calritix.Backup.Ui.Activation;

/// <summary>Hosts the shared activation control and adds a close button to its footer.</summary>
public partial class ActivationDialog : ChromelessWindow
{
    public ActivationDialog(ActivationRequestControl activationControl)
    {
        InitializeComponent();
        ActivationHost.Content = activationControl;
        // The button borrows the control's NavButtonStyle. If that key isn't found, the cast
        // yields null and the default style applies.
        var closeButton = new Button
        {
            Content = "Kapat",
            Style = activationControl.TryFindResource("NavButtonStyle") as Style,
        };
        closeButton.Click += (_, _) => Close();
        activationControl.ExtraFooterContent = closeButton;
    }
}
