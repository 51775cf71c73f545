/*
 * Opens the import history for one fiscal year. Each call builds a new view model from the
 * injected repository, aggregation, file dialog, dialog and company-context services. It then
 * binds that view model to a new dialog and shows the dialog modally. No view model or dialog is
 * reused between calls.
 */
using System.Threading.Tasks;
using System.Windows;
using Calritix.Bvas.Core.Interfaces.Companies;
using Calritix.Bvas.Core.Interfaces.EDefter;
using Calritix.Bvas.Core.Interfaces.Persistence;
using Calritix.Bvas.Ui.Services;

namespace Calritix.Bvas.Ui.Dialogs;

public sealed class EDefterImportHistoryDialogService : IEDefterImportHistoryDialogService
{
    private readonly IEDefterImportRepository _repository;
    private readonly IEDefterErpAggregationService _aggregationService;
    private readonly IFileDialogService _fileDialogService;
    private readonly IDialogService _dialogService;
    private readonly ICurrentCompanyContext _companyContext;

    public EDefterImportHistoryDialogService(
        IEDefterImportRepository repository,
        IEDefterErpAggregationService aggregationService,
        IFileDialogService fileDialogService,
        IDialogService dialogService,
        ICurrentCompanyContext companyContext)
    {
        _repository = repository;
        _aggregationService = aggregationService;
        _fileDialogService = fileDialogService;
        _dialogService = dialogService;
        _companyContext = companyContext;
    }

    public Task ShowAsync(int fiscalYear)
    {
        var viewModel = new EDefterImportHistoryViewModel(
            _repository,
            _aggregationService,
            _fileDialogService,
            _dialogService,
            _companyContext,
            fiscalYear);

        var dialog = new EDefterImportHistoryDialog();
        dialog.Initialize(viewModel);

        // The dialog is centered on screen only when a loaded main window exists and that main
        // window is not this dialog. Otherwise the startup location set in XAML stays.
        if (!ReferenceEquals(Application.Current.MainWindow, dialog) &&
            Application.Current.MainWindow is { IsLoaded: true })
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        // ShowDialog blocks until the window closes, so the task returned below is already
        // complete and the caller's await never yields.
        dialog.ShowDialog();
        return Task.CompletedTask;
    }
}
