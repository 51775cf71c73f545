/*
 * Shows the submission-creation dialog modally and turns the outcome into a result. It returns
 * null unless the dialog reports creation. Otherwise it returns the year, period label, selected
 * exporters and the period or month, each included only while its selector is visible.
 */
using Calritix.Bvas.Core.Bvas;

namespace Calritix.Bvas.Ui.Dialogs;

public sealed class BvasSubmissionCreateDialogService : IBvasSubmissionCreateDialogService
{
    public Task<BvasSubmissionCreateResult?> ShowAsync(int defaultFiscalYear, IEnumerable<IBvasTableExporter> exporters)
    {
        var vm = new BvasSubmissionCreateDialogViewModel();
        vm.LoadFrom(defaultFiscalYear, exporters);

        var dialog = new BvasSubmissionCreateDialog();
        dialog.Initialize(vm);

        if (!ReferenceEquals(System.Windows.Application.Current.MainWindow, dialog))
        {
            // Centers on screen only when the main window is loaded. Otherwise the dialog keeps
            // its default startup location.
            if (System.Windows.Application.Current.MainWindow?.IsLoaded == true)
            {
                dialog.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
            }
        }

        // ShowDialog blocks until the dialog closes, so the returned task is already complete.
        dialog.ShowDialog();

        if (!dialog.Created)
        {
            return Task.FromResult<BvasSubmissionCreateResult?>(null);
        }

        return Task.FromResult<BvasSubmissionCreateResult?>(new BvasSubmissionCreateResult(
            vm.FiscalYear,
            vm.PeriodLabel,
            vm.SelectedExporters,
            vm.IsDonemSelectorVisible ? vm.SelectedDonem : null,
            vm.IsAySelectorVisible ? vm.SelectedAy : null));
    }
}
