/*
 * Main window that hides instead of closing unless AllowClose was called first, so the instance
 * outlives a close request. The constructor sets the view model as DataContext, attaches the tray
 * icon service and subscribes to the view model's theme and close requests. OnClosed removes those
 * subscriptions, and the Closed handler detaches the tray icon. OnLoaded awaits the view model's
 * initialization.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Calritix.Backup.Ui.Shell;
using Calritix.Backup.Ui.ViewModels;
using Syncfusion.Windows.Shared;

namespace Calritix.Backup.Ui;

public partial class MainWindow : ChromelessWindow
{
    private readonly TrayIconService trayIconService;
    private readonly WindowThemeManager themeManager;
    private readonly MainWindowViewModel viewModel;
    /// <summary>
    /// Starts false and nothing here resets it, so every close is cancelled and turned into Hide
    /// until AllowClose runs.
    /// </summary>
    private bool allowClose;

    public MainWindow(TrayIconService trayIconService, WindowThemeManager themeManager, MainWindowViewModel viewModel)
    {
        this.trayIconService = trayIconService;
        this.themeManager = themeManager;
        this.viewModel = viewModel;
        InitializeComponent();
        DataContext = viewModel;
        trayIconService.Attach(this);
        viewModel.ThemeRequested += OnThemeRequested;
        viewModel.CloseWindowRequested += OnCloseWindowRequested;
        Closed += (_, _) => trayIconService.Detach();
    }

    protected override void OnClosed(EventArgs e)
    {
        viewModel.ThemeRequested -= OnThemeRequested;
        viewModel.CloseWindowRequested -= OnCloseWindowRequested;
        base.OnClosed(e);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!allowClose)
        {
            // Cancelling keeps the window instance and its event subscriptions alive, since
            // OnClosed and Detach never run.
            e.Cancel = true;
            Hide();
            return;
        }

        base.OnClosing(e);
    }

    public void AllowClose() => allowClose = true;

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // ConfigureAwait(true) resumes on the UI thread after the await.
        await viewModel.InitializeAsync().ConfigureAwait(true);
    }

    private async void OnThemeRequested(object? sender, EventArgs e)
    {
        await themeManager.ToggleAsync(this).ConfigureAwait(true);
    }

    /// <summary>
    /// Hide skips OnClosing entirely, so the window stays alive whatever allowClose holds.
    /// </summary>
    private void OnCloseWindowRequested(object? sender, EventArgs e) => Hide();
}
