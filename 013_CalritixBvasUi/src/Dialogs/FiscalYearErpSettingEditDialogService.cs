using Calritix.Bvas.Core.Entities;
using Calritix.Bvas.Core.Interfaces.Companies;
using Calritix.Bvas.Core.Interfaces.Integration;
using Calritix.Bvas.Core.Interfaces.Persistence;
using Calritix.Bvas.Core.Interfaces.Settings;
using Calritix.Bvas.Ui.ViewModels.Dialog;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Calritix.Bvas.Ui.Dialogs;

/// <summary>
/// <see cref="IFiscalYearErpSettingEditDialogService"/>'in gerçek uygulaması —
/// düzenleme penceresini <c>Window.ShowDialog</c> ile açar. VM mevcut kaydı ya da
/// <c>null</c>'ı alır; diğer kayıtların mali yılları yinelenen yıl doğrulaması
/// için verilir (düzenlemede kendi satırı hariç). Kullanıcı Kaydet'e bastığında
/// detached bir <see cref="FiscalYearErpSetting"/> döner (düzenlemede <c>Id</c>
/// korunur), aksi halde <c>null</c>.
/// </summary>
public sealed class FiscalYearErpSettingEditDialogService : IFiscalYearErpSettingEditDialogService
{
    private readonly IErpConnectionTester _connectionTester;
    private readonly IApplicationSettingsStore _settingsStore;
    private readonly IFiscalYearErpSettingRepository _fiscalYearRepository;
    private readonly ICurrentCompanyContext _companyContext;

    public FiscalYearErpSettingEditDialogService(
        IErpConnectionTester connectionTester,
        IApplicationSettingsStore settingsStore,
        IFiscalYearErpSettingRepository fiscalYearRepository,
        ICurrentCompanyContext companyContext)
    {
        _connectionTester = connectionTester;
        _settingsStore = settingsStore;
        _fiscalYearRepository = fiscalYearRepository;
        _companyContext = companyContext;
    }

    public async Task<FiscalYearErpSetting?> ShowAsync(FiscalYearErpSetting? existing)
    {
        // A new view model per call, so no input carries over from an earlier dialog.
        var viewModel = new FiscalYearErpSettingEditViewModel(_connectionTester, _settingsStore);
        viewModel.LoadFrom(existing);

        // Yinelenen yil dogrulamasi icin liste DB'den taze cekilir; duzenleme
        // modunda kendi satiri haric tutulur ki kendi yiliyla carpismasin.
        var all = await _fiscalYearRepository.GetAllAsync(_companyContext.CompanyId);
        // When existing is null no row is skipped, so every stored year counts as taken.
        var others = all.Where(s => existing is null || s.Id != existing.Id).Select(s => s.FiscalYear);
        viewModel.SetExistingFiscalYears(others);

        var dialog = new FiscalYearErpSettingEditDialog();
        dialog.Initialize(viewModel);
        // WPF rejects an owner that is the dialog itself or not yet shown, so the dialog is
        // centered on the main window only once that is loaded.
        if (Application.Current.MainWindow != dialog && (Application.Current.MainWindow?.IsLoaded ?? false))
        {
            dialog.Owner = Application.Current.MainWindow;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        dialog.ShowDialog();

        // Cancel and the X close leave Saved false, so nothing is applied and null is returned.
        if (!dialog.Saved)
        {
            return null;
        }

        // Detached kayit dondurulur; duzenleme modunda mevcut Id korunur.
        FiscalYearErpSetting result;
        if (viewModel.IsEditMode)
        {
            // The ! relies on edit mode being set only when LoadFrom got a non-null entry.
            result = new FiscalYearErpSetting { Id = existing!.Id };
        }
        else
        {
            result = new FiscalYearErpSetting();
        }

        viewModel.ApplyTo(result);
        return result;
    }
}
