/*
 * Builds a report view model from an import result, binds it to a new dialog and shows it modally,
 * returning a completed task after ShowDialog returns.
 */
using System.Threading.Tasks;
using System.Windows;
using Calritix.Bvas.Core.Models;

namespace Calritix.Bvas.Ui.Dialogs;

public interface IImportReportDialogService
{
    Task ShowAsync(string title, ImportResult result);
}

public sealed class ImportReportDialogService : IImportReportDialogService
{
    public Task ShowAsync(string title, ImportResult result)
    {
        var viewModel = new ImportReportViewModel();
        viewModel.Configure(title, result);

        var dialog = new ImportReportDialog();
        dialog.Initialize(viewModel);

        // Centers on screen only when a loaded main window exists that isn't this dialog.
        if (!ReferenceEquals(Application.Current.MainWindow, dialog) &&
            Application.Current.MainWindow is { IsLoaded: true })
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        dialog.ShowDialog();

        return Task.CompletedTask;
    }
}
