/*
 * Code-behind for the about screen. It binds the injected view model, loads the application logo,
 * and places the supplied update-check control in its host. It also asks the view model to
 * initialize on Loaded.
 */
using Calritix.Bvas.Ui.Activation;
using Calritix.Bvas.Ui.ViewModels.Modules.Administration;
using Calritix.Platform.Update.Ui;
using System.Windows;
using System.Windows.Controls;

namespace Calritix.Bvas.Ui.Views.Modules.Administration;

public partial class AboutView : System.Windows.Controls.UserControl
{
    public AboutView(AboutViewModel viewModel, UpdateCheckControl updateCheckControl)
    {
        InitializeComponent();
        DataContext = viewModel;
        LogoImage.Source = BvsaAppIcon.TryLoad();
        UpdateCheckHost.Content = updateCheckControl;
        Loaded += AboutView_Loaded;
    }

    private AboutViewModel? ViewModel => DataContext as AboutViewModel;

    /// <summary>
    /// No guard flag here, so InitializeAsync runs again each time the control is reloaded.
    /// </summary>
    private async void AboutView_Loaded(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null)
        {
            return;
        }

        await ViewModel.InitializeAsync();
    }
}
