/*
 * Splash screen window whose bindings all resolve against the view model passed to its
 * constructor.
 */
using System.Windows;
using Calritix.Backup.Ui.ViewModels;
using Syncfusion.Windows.Shared;

namespace Calritix.Backup.Ui;

public partial class SplashWindow : ChromelessWindow
{
    public SplashWindow(SplashViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
