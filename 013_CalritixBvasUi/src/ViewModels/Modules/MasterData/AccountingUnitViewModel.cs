/*
 * Shows the accounting unit's details, read from the application settings store, as a read-only
 * form. The constructor keeps the store and turns off save, print and CSV/Excel export, leaving
 * only refresh. InitializeAsync and RefreshAsync both call LoadFromSettings, which copies each
 * settings value into an observable property so bound views update.
 */
using System.Threading.Tasks;
using Calritix.Bvas.Core.Interfaces.Settings;
using Calritix.Bvas.Ui.Common;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Calritix.Bvas.Ui.ViewModels.Modules.MasterData;

/// <summary>
/// Muhasebe Birimi Bilgi Formu — salt okunur bilgi formu.
/// Veriler Ayarlar'dan okunur; kaydetme, yazdırma ve CSV/Excel dışa aktarma uygulanmaz.
/// </summary>
public partial class AccountingUnitViewModel : BaseViewModel
{
    /// <summary>
    /// Settings source given through the constructor; every load reads it again rather than caching
    /// values.
    /// </summary>
    private readonly IApplicationSettingsStore _settingsStore;

    [ObservableProperty]
    private int fiscalYear;

    [ObservableProperty]
    private string companyName = string.Empty;

    [ObservableProperty]
    private string institutionCode = string.Empty;

    [ObservableProperty]
    private string unitName = string.Empty;

    [ObservableProperty]
    private string unitCode = string.Empty;

    [ObservableProperty]
    private string officerFullName = string.Empty;

    [ObservableProperty]
    private string officerTitle = string.Empty;

    [ObservableProperty]
    private string officerEmail = string.Empty;

    [ObservableProperty]
    private string taxId = string.Empty;

    [ObservableProperty]
    private string detsisNo = string.Empty;

    [ObservableProperty]
    private string kepAddress = string.Empty;

    public AccountingUnitViewModel(IApplicationSettingsStore settingsStore)
    {
        _settingsStore = settingsStore;
        Title = "Muhasebe Birimi Bilgi Formu";
        // Refresh is the only enabled action, since this form never writes data back.
        CanRefresh = true;
        CanSave = false;
        CanPrint = false;
        CanExportCsv = false;
        CanExportExcel = false;
    }

    public override Task InitializeAsync()
    {
        // Fields are filled synchronously before the base initialization task is returned.
        LoadFromSettings();
        return base.InitializeAsync();
    }

    public override Task RefreshAsync()
    {
        // Rereading the store picks up settings changed elsewhere; the work is synchronous, so a
        // completed task is returned.
        LoadFromSettings();
        return Task.CompletedTask;
    }

    private void LoadFromSettings()
    {
        // A single Read call gives one snapshot for every field below.
        var settings = _settingsStore.Read();
        FiscalYear = settings.AccountingUnitFiscalYear;
        CompanyName = settings.AccountingUnitCompanyName;
        InstitutionCode = settings.AccountingUnitInstitutionCode;
        UnitName = settings.AccountingUnitName;
        UnitCode = settings.AccountingUnitCode;
        OfficerFullName = settings.AccountingUnitOfficerFullName;
        OfficerTitle = settings.AccountingUnitOfficerTitle;
        OfficerEmail = settings.AccountingUnitOfficerEmail;
        TaxId = settings.AccountingUnitTaxId;
        DetsisNo = settings.AccountingUnitDetsisNo;
        KepAddress = settings.AccountingUnitKepAddress;
        // Status is set only after all fields are copied, so it is not reached if Read throws.
        Status = "Hazır";
    }
}
