/*
 * Lists the ERP settings of each fiscal year for the current company and lets the user pick which
 * fiscal year is active. The active year is read from the application settings store in the
 * constructor and written back by the make-active command. It is also copied onto each loaded row
 * as IsActiveFiscalYear, so a refresh after any change keeps the flags in step. Every repository
 * call is scoped to the company in the current company context. Rows in manual mode can also open
 * the e-Defter import wizard and its history. A handler on the view model's own PropertyChanged
 * recomputes the import flag and the command's enabled state whenever the selection changes.
 */
using System.ComponentModel;
using Calritix.Bvas.Core.Entities;
using Calritix.Bvas.Core.Enums;
using Calritix.Bvas.Core.Interfaces.Companies;
using Calritix.Bvas.Core.Interfaces.Persistence;
using Calritix.Bvas.Core.Interfaces.Settings;
using Calritix.Bvas.Core.Settings;
using Calritix.Bvas.Integration;
using Calritix.Bvas.Ui.Common;
using Calritix.Bvas.Ui.Dialogs;
using Calritix.Bvas.Ui.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Calritix.Bvas.Ui.ViewModels.Modules.MasterData;

public partial class FiscalYearsViewModel : CrudViewModel<FiscalYearErpSetting>
{
    private readonly IFiscalYearErpSettingRepository _repository;
    private readonly IFiscalYearErpSettingEditDialogService _editDialogService;
    private readonly IFileDialogService _fileDialogService;
    private readonly IDialogService _dialogService;
    private readonly IApplicationSettingsStore _settingsStore;
    private readonly IEDefterImportDialogService _eDefterImportDialogService;
    private readonly IEDefterImportHistoryDialogService _eDefterImportHistoryDialogService;
    private readonly ICurrentCompanyContext _companyContext;

    /// <summary>
    /// Cached copy of the settings store value. The make-active command updates it together with
    /// the store, and GetAllAsync and CanMakeActiveFiscalYear compare rows against it.
    /// </summary>
    [ObservableProperty]
    private int activeFiscalYear;

    protected override IDialogService DialogService => _dialogService;

    protected override IFileDialogService FileDialogService => _fileDialogService;

    public FiscalYearsViewModel(
        IFiscalYearErpSettingRepository repository,
        IFiscalYearErpSettingEditDialogService editDialogService,
        IFileDialogService fileDialogService,
        IDialogService dialogService,
        IApplicationSettingsStore settingsStore,
        IEDefterImportDialogService eDefterImportDialogService,
        IEDefterImportHistoryDialogService eDefterImportHistoryDialogService,
        ICurrentCompanyContext companyContext)
    {
        _repository = repository;
        _editDialogService = editDialogService;
        _fileDialogService = fileDialogService;
        _dialogService = dialogService;
        _settingsStore = settingsStore;
        _eDefterImportDialogService = eDefterImportDialogService;
        _eDefterImportHistoryDialogService = eDefterImportHistoryDialogService;
        _companyContext = companyContext;

        Title = "Mali Yıllar";
        ActiveFiscalYear = _settingsStore.Read().ActiveFiscalYear;
        CanMakeActive = true;
        ShowImportMenu = false;
        // Subscribes to its own change events so that a new SelectedItem re-evaluates the
        // make-active command and the e-Defter import flag.
        PropertyChanged += OnViewModelPropertyChanged;
    }

    /// <summary>
    /// Seçili e-Defter veya manuel mali yıl için içe aktarma sihirbazını açar; aktarma tamamlanırsa listeyi yeniler.
    /// Diğer durumlarda hiçbir şey yapmaz.
    /// </summary>
    public override async Task ImportEDefterAsync()
    {
        if (SelectedItem is null || !ErpConnectorFactory.IsManual(SelectedItem))
        {
            return;
        }

        var imported = await _eDefterImportDialogService.ShowAsync(SelectedItem.FiscalYear);
        if (imported)
        {
            // The message is built before RefreshAsync, so it names the year that was selected
            // when the wizard ran.
            Status = $"{SelectedItem.FiscalYear} mali yılı için e-Defter içe aktarma tamamlandı.";
            await RefreshAsync();
        }
    }

    /// <summary>
    /// Seçili mali yılın e-Defter içe aktarma geçmişini gösterir.
    /// </summary>
    public override async Task ShowEDefterHistoryAsync()
    {
        if (SelectedItem is null || !ErpConnectorFactory.IsManual(SelectedItem))
        {
            return;
        }

        await _eDefterImportHistoryDialogService.ShowAsync(SelectedItem.FiscalYear);
    }

    /// <summary>
    /// Enabled only while a row is selected and its year differs from the active one. The
    /// SelectedItem handler and the call at the end of the method both re-query it.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanMakeActiveFiscalYear))]
    private async Task MakeActiveFiscalYearAsync()
    {
        if (SelectedItem is null)
        {
            return;
        }

        // Read-modify-write of the whole settings object, so values read from the store are
        // written back unchanged apart from ActiveFiscalYear.
        var settings = _settingsStore.Read();
        settings.ActiveFiscalYear = SelectedItem.FiscalYear;
        _settingsStore.Write(settings);

        ActiveFiscalYear = settings.ActiveFiscalYear;
        Status = $"{ActiveFiscalYear} aktif mali yıl olarak ayarlandı.";

        // Refresh recomputes IsActiveFiscalYear on every row. The CanExecute notification follows
        // because the selected row may now be the active year; for example, making 2025 active
        // disables the command while 2025 stays selected.
        await RefreshAsync();
        MakeActiveFiscalYearCommand.NotifyCanExecuteChanged();
    }

    private bool CanMakeActiveFiscalYear()
        => SelectedItem is not null && SelectedItem.FiscalYear != ActiveFiscalYear;

    protected override async Task<IReadOnlyList<FiscalYearErpSetting>> GetAllAsync()
    {
        // Each loaded row is flagged by comparing its year with the cached ActiveFiscalYear. With
        // active year 2024, rows for 2023, 2024 and 2025 get false, true and false.
        var settings = await _repository.GetAllAsync(_companyContext.CompanyId);
        foreach (var setting in settings)
        {
            setting.IsActiveFiscalYear = setting.FiscalYear == ActiveFiscalYear;
        }

        return settings;
    }

    protected override Task AddAsync(FiscalYearErpSetting entity)
        => _repository.AddAsync(_companyContext.CompanyId, entity);

    protected override Task UpdateAsync(FiscalYearErpSetting entity)
        => _repository.UpdateAsync(_companyContext.CompanyId, entity);

    /// <summary>
    /// Deletes by id within the current company, unlike the companies screen, which only
    /// deactivates.
    /// </summary>
    protected override Task DeleteEntityAsync(FiscalYearErpSetting entity)
        => _repository.DeleteAsync(_companyContext.CompanyId, entity.Id);

    protected override Task<FiscalYearErpSetting?> ShowEditDialogAsync(FiscalYearErpSetting? existing)
        => _editDialogService.ShowAsync(existing);

    protected override string GetDeleteConfirmationMessage(FiscalYearErpSetting entity)
        => $"'{entity.FiscalYear}' mali yılına ait ERP ayarı silinsin mi?";

    protected override int GetEntityId(FiscalYearErpSetting entity) => entity.Id;

    /// <summary>
    /// Builds the pre-filled row for a copy: year 2024 becomes 2025, the database name is left
    /// empty and Id keeps its default value.
    /// </summary>
    protected override FiscalYearErpSetting CreateCopyTemplate(FiscalYearErpSetting source)
    {
        // ERP kimlik bilgileri (URL, kullanıcı adı/şifre, API anahtarı, token URL) çoklu mali yıl ayrı ERP DB'leri için
        // genelde aynıdır; bu yüzden kopyalanınca kaybolmaması için veritabanı adı hariç hepsi aynen aktarılır.
        return new FiscalYearErpSetting
        {
            FiscalYear = source.FiscalYear + 1,
            IsActive = source.IsActive,
            ErpType = source.ErpType,
            ErpConnectionMode = source.ErpConnectionMode,
            DatabaseProvider = source.DatabaseProvider,
            ServerName = source.ServerName,
            Port = source.Port,
            DatabaseName = string.Empty,
            UseIntegratedSecurity = source.UseIntegratedSecurity,
            UserName = source.UserName,
            Password = source.Password,
            TrustServerCertificate = source.TrustServerCertificate,
            Encrypt = source.Encrypt,
            WebServiceBaseUrl = source.WebServiceBaseUrl,
            WebServiceCompanyCode = source.WebServiceCompanyCode,
            WebServiceUserName = source.WebServiceUserName,
            WebServicePassword = source.WebServicePassword,
            WebServiceApiKey = source.WebServiceApiKey,
            WebServiceApiSecret = source.WebServiceApiSecret,
            WebServiceTokenUrl = source.WebServiceTokenUrl,
            WebServiceScope = source.WebServiceScope
        };
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SelectedItem))
        {
            MakeActiveFiscalYearCommand.NotifyCanExecuteChanged();
            var value = SelectedItem;
            // Import is enabled only for rows whose data are entered by hand (e-Defter or manual
            // mode). The same check is repeated inside the import methods, so they do nothing for
            // other rows.
            CanImportEDefter = value is not null && ErpConnectorFactory.IsManual(value);
        }
    }
}
