using System.Windows;
using System.Windows.Controls;
using Calritix.Platform.Activation.Ui;
using Syncfusion.Windows.Shared;

namespace Calritix.Ded.Desktop.Activation;

public partial class ActivationDialog : ChromelessWindow
{
    /// <summary>
    /// Hosts the shared activation control and adds a close button to its footer.
    /// </summary>
    public ActivationDialog(ActivationRequestControl activationControl)
    {
        InitializeComponent();
        Icon = DedAppIcon.TryLoad();
        ActivationHost.Content = activationControl;
        var closeButton = new Button
        {
            Content = "Kapat",
            Style = activationControl.TryFindResource("NavButtonStyle") as Style,
        };
        closeButton.Click += OnCloseClick;
        activationControl.ExtraFooterContent = closeButton;
    }

    /// <summary>
    /// Closing does not change the activation state; App checks the licence file again afterwards.
    /// </summary>
    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
