/*
 * Main application window. Clicks in the navigation drawer are passed to the view model's
 * NavigateCommand as tag strings. Every close attempt is stopped for a confirmation question,
 * except a close that comes through Logout.
 */
using System.ComponentModel;
using System.Windows;
using Calritix.Bvas.Ui.Dialogs;
using Calritix.Bvas.Ui.ViewModels.Main;
using Syncfusion.UI.Xaml.NavigationDrawer;
using Syncfusion.Windows.Shared;

namespace Calritix.Bvas.Ui.Views.Main;

public partial class MainWindow : ChromelessWindow
{
    private readonly MainWindowViewModel _viewModel;
    private readonly IDialogService _dialogService;
    /// <summary>
    /// Set only by Logout; lets OnClosing allow the close without asking.
    /// </summary>
    private bool _loggingOut;

    public MainWindow(MainWindowViewModel viewModel, IDialogService dialogService)
    {
        InitializeComponent();

        _viewModel = viewModel;
        _dialogService = dialogService;

        DataContext = _viewModel;

        NavDrawer.ItemClicked += NavDrawer_ItemClicked;
    }

    private void NavDrawer_ItemClicked(object? sender, NavigationItemClickedEventArgs e)
    {
        var item = e.Item;

        if (item is null)
        {
            return;
        }

        // Items with a missing or blank tag are ignored; the tag text is the key given to
        // NavigateCommand.
        var tag = item.Tag?.ToString();

        if (string.IsNullOrWhiteSpace(tag))
        {
            return;
        }

        _viewModel.NavigateCommand.Execute(tag);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (_loggingOut)
        {
            e.Cancel = false;
            base.OnClosing(e);
            return;
        }

        // The close is cancelled at once, and the question is shown later through the dispatcher;
        // a Yes answer shuts down the whole application rather than closing just this window.
        e.Cancel = true;

        _ = Dispatcher.BeginInvoke(async () =>
        {
            var result = await _dialogService.ShowQuestionAsync(
                title: "CALRITIX BVAS",
                message: "Uygulamadan çıkmak istediğinize emin misiniz?\n\nAçık olan işlemleriniz kaydedilmemiş olabilir.",
                yesButtonText: "Çıkış Yap",
                noButtonText: "Vazgeç");

            if (result != MessageDialogResult.Yes)
            {
                return;
            }

            Application.Current.Shutdown();
        });
    }

    public void Logout()
    {
        _loggingOut = true;
        Close();
    }
}
