/*
 * Builds a fresh e-Defter import view model for the current company and the given fiscal year,
 * hosts it in a new modal dialog, and reports whether the view model ended up committed. The
 * trial-balance option comes from application settings, which are read again on each call.
 */
using System.Threading.Tasks;
using System.Windows;
using Calritix.Bvas.Core.Interfaces.Companies;
using Calritix.Bvas.Core.Interfaces.EDefter;
using Calritix.Bvas.Core.Interfaces.Persistence;
using Calritix.Bvas.Core.Interfaces.Settings;
using Calritix.Bvas.Ui.Services;

namespace Calritix.Bvas.Ui.Dialogs;

/// <summary>
/// Açık olan firmanın ilgili mali yılda e-Defter aktarım dialogunu açar ve sonucunu döndürür.
/// </summary>
public sealed class EDefterImportDialogService : IEDefterImportDialogService
{
  private readonly IEDefterImportService _importService;
  private readonly IManualErpDataRepository _manualErpDataRepository;
  private readonly IFileDialogService _fileDialogService;
  private readonly ICurrentCompanyContext _companyContext;
  private readonly IApplicationSettingsStore _settingsStore;

  public EDefterImportDialogService(IEDefterImportService importService,
    IManualErpDataRepository manualErpDataRepository,
    IFileDialogService fileDialogService,
    ICurrentCompanyContext companyContext,
    IApplicationSettingsStore settingsStore)
  {
    _importService = importService;
    _manualErpDataRepository = manualErpDataRepository;
    _fileDialogService = fileDialogService;
    _companyContext = companyContext;
    _settingsStore = settingsStore;
  }

  public Task<bool> ShowAsync(int fiscalYear)
  {
    var trialBalancesEnabled = _settingsStore.Read().EDefterImportTrialBalancesEnabled;
    var viewModel = new EDefterImportDialogViewModel(_importService,
      _manualErpDataRepository,
      _fileDialogService,
      _companyContext.CompanyId,
      fiscalYear,
      trialBalancesEnabled);

    var dialog = new EDefterImportDialog();
    dialog.Initialize(viewModel);

    // Centers the dialog on screen only when some other, already loaded window is the main window;
    // otherwise the default startup location is kept.
    if (!ReferenceEquals(Application.Current.MainWindow, dialog) &&
        Application.Current.MainWindow?.IsLoaded == true)
    {
      dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
    }

    dialog.ShowDialog();
    // ShowDialog blocks until the window closes, so the result is already known and is returned as
    // a completed task; it comes from IsCommitted, not from the dialog's DialogResult.
    return Task.FromResult(viewModel.IsCommitted);
  }
}
