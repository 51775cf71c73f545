/*
 * Splash window whose only code sets the given view model as its binding context.
 */
using System.Windows;
using Calritix.Bvas.Ui.ViewModels.Splash;

namespace Calritix.Bvas.Ui.Views.Splash;

public partial class SplashView : Window
{
    public SplashView(SplashViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
