/*
 * About page that binds to its view model, shows the large application icon, and places the
 * supplied update-check control inside its UpdateCheckHost element.
 */
using System.Windows.Controls;
using Calritix.Backup.Ui.Shell;
using Calritix.Backup.Ui.ViewModels;
using Calritix.Platform.Update.Ui;

namespace Calritix.Backup.Ui.Views;

public partial class AboutView : UserControl
{
    public AboutView(AboutViewModel viewModel, UpdateCheckControl updateCheckControl)
    {
        InitializeComponent();
        DataContext = viewModel;
        LogoImage.Source = AppIconImageSource.Large();
        UpdateCheckHost.Content = updateCheckControl;
    }
}
