using System.Windows;
using System.Windows.Controls;
using Calritix.Ded.Desktop.Activation;
using Calritix.Ded.Desktop.ViewModels;
using Calritix.Platform.Update.Ui;

namespace Calritix.Ded.Desktop.Views;

public partial class AboutView : UserControl
{
    /// <summary>
    /// The update check control comes from the container and is only hosted here.
    /// </summary>
    public AboutView(AboutViewModel viewModel, UpdateCheckControl updateCheckControl)
    {
        InitializeComponent();
        DataContext = viewModel;
        LogoImage.Source = DedAppIcon.TryLoad();
        UpdateCheckHost.Content = updateCheckControl;
        // The view is a singleton, so the licence state is re-read every time it is shown.
        Loaded += (_, _) => viewModel.Refresh();
    }
}
