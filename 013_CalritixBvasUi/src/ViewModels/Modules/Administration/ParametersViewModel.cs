/*
 * Backs a settings screen for an application settings object, covering loading and normalizing it,
 * editing it through change handlers, validating it and saving it. Save also verifies the
 * application database and migrates it, creating it on request, before writing to the settings
 * store. After a successful write it starts a silent cloud upload and does not await it. Separate
 * commands check for a cloud snapshot, upload one, and restore one under a fixed segment. A deep
 * copy taken at load and at each save serves as the baseline for Cancel. InitializeAsync must run
 * first, since Settings and the baseline stay null until LoadSettings fills them.
 */
using Calritix.Bvas.Core.Entities;
using Calritix.Bvas.Core.Enums;
using Calritix.Bvas.Core.Interfaces.Companies;
using Calritix.Bvas.Core.Interfaces.Persistence;
using Calritix.Bvas.Core.Interfaces.Settings;
using Calritix.Bvas.Core.Interfaces.Theme;
using Calritix.Bvas.Core.Settings;
using Calritix.Bvas.Ui.Common;
using Calritix.Bvas.Ui.Converters;
using Calritix.Bvas.Ui.Dialogs;
using Calritix.Bvas.Ui.Services;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;

using Calritix.Platform.Common.Backup;

namespace Calritix.Bvas.Ui.ViewModels.Modules.Administration;

public partial class ParametersViewModel : BaseViewModel
{
    private readonly IApplicationSettingsStore _settingsStore;
    private readonly IApplicationDatabaseProvisioner _databaseProvisioner;
    private readonly IDialogService _dialogService;
    private readonly IFileDialogService _fileDialogService;
    private readonly IThemeManager _themeManager;
    private readonly Calritix.Bvas.Core.Interfaces.Connectivity.IConnectivityState _connectivityState;
    private readonly Calritix.Platform.Common.Activation.ActivationClaimsCache _activationClaimsCache;
    private readonly ApplicationConfigCloudBackupService _cloudBackupService;
    /// <summary>
    /// Segment key passed to every upload, check and download call, so all three address the same
    /// cloud snapshot.
    /// </summary>
    private const string CloudBackupApplicationSegment = "bvas";
    /// <summary>
    /// Baseline copy, refreshed after each load and each successful save. Cancel restores a fresh
    /// clone of it, so edits never reach the baseline itself.
    /// </summary>
    private ApplicationSettings _originalSettings = null!;
    /// <summary>
    /// The instance bound to the view and edited in place; validation, the database test, saving
    /// and the cloud upload all read it.
    /// </summary>
    private ApplicationSettings _settings = null!;
    private IReadOnlyList<string> _validationErrors = Array.Empty<string>();
    private bool _hasValidationErrors;
    private bool _isApplicationWindowsAuthenticationVisible;
    private bool _isApplicationCredentialsEnabled;
    /// <summary>
    /// Re-entrancy guard: a second SaveAsync call that arrives while one is still awaiting returns
    /// at once instead of starting a parallel test and write.
    /// </summary>
    private bool _isSaving;

    /// <summary>
    /// Kept only for binding; no other member of this class uses it.
    /// </summary>
    public Calritix.Platform.ContactPreferences.Ui.ContactPreferencesControl ContactPreferencesControl { get; }

    public ParametersViewModel(
        IApplicationSettingsStore settingsStore,
        IApplicationDatabaseProvisioner databaseProvisioner,
        IDialogService dialogService,
        IFileDialogService fileDialogService,
        IThemeManager themeManager,
        Calritix.Bvas.Core.Interfaces.Connectivity.IConnectivityState connectivityState,
        Calritix.Platform.Common.Activation.ActivationClaimsCache activationClaimsCache,
        ApplicationConfigCloudBackupService cloudBackupService,
        Calritix.Platform.ContactPreferences.Ui.ContactPreferencesControl contactPreferencesControl)
    {
        _settingsStore = settingsStore;
        _databaseProvisioner = databaseProvisioner;
        _dialogService = dialogService;
        _fileDialogService = fileDialogService;
        _themeManager = themeManager;
        _connectivityState = connectivityState;
        _activationClaimsCache = activationClaimsCache;
        _cloudBackupService = cloudBackupService;
        ContactPreferencesControl = contactPreferencesControl;
        // Themes lists every AppTheme value, while the provider list names only three values, so
        // None is never offered as a choice.
        Themes = BuildOptions(Enum.GetValues<AppTheme>());
        DatabaseProviders = BuildOptions([DatabaseProvider.SqlServer, DatabaseProvider.PostgreSql, DatabaseProvider.MySql]);
        Title = "Parametreler";
    }

    /// <summary>
    /// Pairs each enum value with its display name from the converter; ToList materializes the
    /// result once, so both option lists stay fixed for the view model's lifetime.
    /// </summary>
    private static IReadOnlyList<EnumOption> BuildOptions<TEnum>(IEnumerable<TEnum> values) where TEnum : Enum =>
        values
            .Select(v => new EnumOption(v, EnumDisplayNameConverter.GetDisplayName(v)))
            .ToList();

    public ApplicationSettings Settings
    {
        get => _settings;
        private set
        {
            // Assigning the same instance raises no notification; changes to properties of the
            // current instance raise nothing from this setter either.
            if (ReferenceEquals(_settings, value)) return;
            _settings = value;
            OnPropertyChanged();
        }
    }

    public IReadOnlyList<EnumOption> Themes { get; }
    public IReadOnlyList<EnumOption> DatabaseProviders { get; }

    public IReadOnlyList<string> ValidationErrors
    {
        get => _validationErrors;
        private set { _validationErrors = value; OnPropertyChanged(); }
    }

    public bool HasValidationErrors
    {
        get => _hasValidationErrors;
        private set { if (_hasValidationErrors == value) return; _hasValidationErrors = value; OnPropertyChanged(); }
    }

    private void SetValidationErrors(List<string> errors)
    {
        // ValidationErrors notifies on every assignment, while HasValidationErrors notifies only
        // when the flag actually flips.
        ValidationErrors = errors;
        HasValidationErrors = errors.Count > 0;
    }

    private void ClearValidationErrors() => SetValidationErrors([]);

    public bool IsApplicationWindowsAuthenticationVisible
    {
        get => _isApplicationWindowsAuthenticationVisible;
        private set { if (_isApplicationWindowsAuthenticationVisible == value) return; _isApplicationWindowsAuthenticationVisible = value; OnPropertyChanged(); }
    }

    public bool IsApplicationCredentialsEnabled
    {
        get => _isApplicationCredentialsEnabled;
        private set { if (_isApplicationCredentialsEnabled == value) return; _isApplicationCredentialsEnabled = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Settings is populated here rather than in the constructor, so bindings see a value only once
    /// initialization runs.
    /// </summary>
    public override Task InitializeAsync()
    {
        LoadSettings();
        Status = "Hazır";
        return base.InitializeAsync();
    }

    private void LoadSettings()
    {
        var loaded = _settingsStore.Read();
        // The stored theme is replaced by the theme currently applied, so the form and the
        // baseline show what is on screen.
        loaded.Theme = _themeManager.CurrentTheme;
        Settings = loaded;
        // Normalizing before the clone means the baseline holds normalized values, so Cancel
        // returns to those and not to the raw stored ones.
        NormalizeSettings();
        _originalSettings = CloneSettings(Settings);
        UpdateApplicationDatabaseState();
        ClearValidationErrors();
        // The form starts clean even when normalization has just changed a value, such as filling
        // in a blank port.
        HasChanges = false;
        CanSave = false;
    }

    /// <summary>
    /// Provider None becomes SqlServer, any non-SqlServer provider loses integrated security, and a
    /// blank port gets the provider default. Example: None with port "" ends as SqlServer with
    /// "1433". Runs on load, save and reset.
    /// </summary>
    private void NormalizeSettings()
    {
        if (Settings.Database.Provider == DatabaseProvider.None)
            Settings.Database.Provider = DatabaseProvider.SqlServer;

        if (Settings.Database.Provider != DatabaseProvider.SqlServer)
            Settings.Database.UseIntegratedSecurity = false;

        ApplyApplicationDatabasePortDefault();
    }

    private void UpdateApplicationDatabaseState()
    {
        // Example: PostgreSql gives visible false and credentials enabled; SqlServer with
        // integrated security gives visible true and credentials disabled; SqlServer without it
        // enables both.
        IsApplicationWindowsAuthenticationVisible = Settings.Database.Provider == DatabaseProvider.SqlServer;
        IsApplicationCredentialsEnabled = !IsApplicationWindowsAuthenticationVisible || !Settings.Database.UseIntegratedSecurity;
    }

    public void ThemeChanged(AppTheme theme)
    {
        Settings.Theme = theme;
        // The theme is applied at once as a live preview; Cancel and ResetDefaults apply their own
        // theme again.
        _themeManager.SetTheme(theme);
        MarkChanged();
    }

    public void DatabaseProviderChanged(DatabaseProvider provider)
    {
        // None is ignored so an empty selection does not touch the stored provider or port.
        if (provider == DatabaseProvider.None)
            return;

        Settings.Database.Provider = provider;
        // Unlike the blank-port default, switching provider always overwrites an entered port.
        // SqlServer keeps its integrated-security flag as it was, and the other two clear it.
        switch (provider)
        {
            case DatabaseProvider.SqlServer:
                Settings.Database.Port = "1433";
                break;
            case DatabaseProvider.PostgreSql:
                Settings.Database.Port = "5432";
                Settings.Database.UseIntegratedSecurity = false;
                break;
            case DatabaseProvider.MySql:
                Settings.Database.Port = "3306";
                Settings.Database.UseIntegratedSecurity = false;
                break;
        }
        UpdateApplicationDatabaseState();
        MarkChanged();
    }

    public void DatabaseIntegratedSecurityChanged(bool value)
    {
        // Toggle events are ignored while the Windows authentication option is hidden, so a
        // provider other than SqlServer cannot get integrated security this way.
        if (!IsApplicationWindowsAuthenticationVisible)
            return;

        Settings.Database.UseIntegratedSecurity = value;
        UpdateApplicationDatabaseState();
        MarkChanged();
    }

    public void MarkChanged()
    {
        HasChanges = true;
        CanSave = true;
        // Any edit drops the banner so it never shows stale errors; errors are computed again on
        // the next save or test.
        if (HasValidationErrors)
            ClearValidationErrors();
    }

    [RelayCommand]
    private void CloseValidationBanner() => ClearValidationErrors();

    public override async Task SaveAsync()
    {
        if (_isSaving)
            return;

        _isSaving = true;
        try
        {
            // Normalizing first means a None provider or blank port is corrected rather than
            // reported as an error.
            NormalizeSettings();
            if (!ValidateSettings(out var message))
            {
                Status = message;
                return;
            }

            IsBusy = true;
            BusyMessage = "Kaydediliyor...";

            // A failed database test does not block the write: the settings are saved anyway, and
            // the status text and a warning dialog report the failure.
            var dbTestSuccess = await RunApplicationDatabaseTestAsync();
            // Publishes the test outcome to the shared connectivity state before anything is
            // written.
            _connectivityState.SetApplicationDatabaseVerified(dbTestSuccess);

            _settingsStore.Write(Settings);
            // New baseline taken after the write, so a later Cancel returns to what was just
            // saved.
            _originalSettings = CloneSettings(Settings);
            HasChanges = false;
            CanSave = false;
            // Ayarlar arka planda buluta da yedeklenir; başarısızlık kaydedilen ayarları etkilemez.
            _ = UploadApplicationBackupCoreAsync(silent: true);
            Status = dbTestSuccess ? "Parametreler başarıyla kaydedildi." : "Parametreler kaydedildi (Uygulama veritabanı bağlantısı doğrulanamadı).";

            if (!dbTestSuccess)
            {
                // The busy overlay is cleared before the warning dialog so it does not cover it;
                // the finally block clears it again without harm.
                IsBusy = false;
                await _dialogService.ShowWarningAsync("CALRITIX BVAS", Status);
            }
        }
        finally
        {
            IsBusy = false;
            // Releasing the guard in finally unlocks saving after the validation early return and
            // after any exception.
            _isSaving = false;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        // A clone is restored rather than the baseline itself, so edits made after a cancel leave
        // the baseline intact.
        Settings = CloneSettings(_originalSettings);
        UpdateApplicationDatabaseState();
        // Applies the baseline theme again, since ThemeChanged applied the edited theme
        // immediately.
        _themeManager.SetTheme(Settings.Theme);
        ClearValidationErrors();
        HasChanges = false;
        CanSave = false;
        Status = "Değişiklikler geri alındı.";
    }

    [RelayCommand]
    private void ResetDefaults()
    {
        // Swaps in a newly constructed instance and normalizes it. Unlike Cancel, it marks the
        // form changed, so the defaults reach the store only after a save.
        Settings = new ApplicationSettings();
        NormalizeSettings();
        UpdateApplicationDatabaseState();
        _themeManager.SetTheme(Settings.Theme);
        ClearValidationErrors();
        HasChanges = true;
        CanSave = true;
        Status = "Varsayılan değerler yüklendi.";
    }

    [RelayCommand]
    private async Task TestApplicationDatabaseConnection()
    {
        // Only the database fields are checked here, so a connection test can run while, for
        // example, the fiscal year is out of range.
        var errors = GetApplicationDatabaseErrors();
        SetValidationErrors(errors);
        if (!TryBuildValidationMessage(errors, out var message))
        {
            Status = message;
            return;
        }

        IsBusy = true;
        BusyMessage = "Bağlantı test ediliyor...";

        try
        {
            // Sets no status of its own, since RunApplicationDatabaseTestAsync writes it, and
            // unlike save this path writes no settings.
            var applicationSuccess = await RunApplicationDatabaseTestAsync();
            _connectivityState.SetApplicationDatabaseVerified(applicationSuccess);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void SelectBvasOutputFolder()
    {
        var selectedPath = _fileDialogService.SelectFolder(
            Settings.BvasOutputFolderPath,
            "BVAS Çıktı Klasörünü Seç");
        // A blank or whitespace result leaves the current path unchanged; the same rule holds for
        // the report and audit folder pickers.
        if (!string.IsNullOrWhiteSpace(selectedPath))
        {
            Settings.BvasOutputFolderPath = selectedPath;
        }
    }

    [RelayCommand]
    private void SelectBvasReportFolder()
    {
        var selectedPath = _fileDialogService.SelectFolder(
            Settings.BvasReportFolderPath,
            "Rapor Klasörünü Seç");
        if (!string.IsNullOrWhiteSpace(selectedPath))
        {
            Settings.BvasReportFolderPath = selectedPath;
        }
    }

    [RelayCommand]
    private void SelectBvasAuditFolder()
    {
        var selectedPath = _fileDialogService.SelectFolder(
            Settings.BvasAuditFolderPath,
            "BVAS Audit Klasörünü Seç");
        if (!string.IsNullOrWhiteSpace(selectedPath))
        {
            Settings.BvasAuditFolderPath = selectedPath;
        }
    }

    [RelayCommand]
    private void OpenBvasAuditFolder()
    {
        var path = Settings.BvasAuditFolderPath;
        // A blank path does nothing. Otherwise the folder is created first (a no-op if it already
        // exists) and then opened through shell execute, which lets the OS open a directory path.
        if (string.IsNullOrWhiteSpace(path))
            return;

        Directory.CreateDirectory(path);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
    }

    /// <summary>
    /// Returns true only when an existing database connects and migrates, or when a missing
    /// database is created, with the user's consent, and then migrated. Every false outcome leaves
    /// an explanation in Status.
    /// </summary>
    private async Task<bool> RunApplicationDatabaseTestAsync()
    {
        Status = "Uygulama veritabanı bağlantısı test ediliyor...";
        DatabaseConnectionTestResult result;
        try
        {
            // An exception from verification counts as a failure and puts its message in the
            // status.
            result = await _databaseProvisioner.VerifyConnectionAsync(Settings.Database);
        }
        catch (Exception connectionException)
        {
            Status = $"Uygulama veritabanı bağlantı hatası: {connectionException.Message}";
            return false;
        }

        if (result.Success)
        {
            try
            {
                // A successful connection still runs migrations, so a test also brings the schema
                // up to date.
                await _databaseProvisioner.MigrateAsync(Settings.Database);
                Status = "Uygulama veritabanı bağlantısı başarılı, migration'lar güncel.";
                return true;
            }
            catch (Exception migrationException)
            {
                Status = $"Bağlantı başarılı ama migration uygulanamadı: {migrationException.Message}";
                return false;
            }
        }

        // Server unreachable: the provisioner's own message is shown and no creation is offered.
        if (!result.ServerReachable)
        {
            Status = result.Message;
            return false;
        }

        if (!result.DatabaseExisted)
        {
            // Busy is cleared so the question dialog is usable, then restored to its previous
            // value, because both save and test call this method with IsBusy set.
            var wasBusy = IsBusy;
            IsBusy = false;
            var createResult = await _dialogService.ShowQuestionAsync(
                "CALRITIX BVAS",
                $"'{Settings.Database.DatabaseName}' veritabanı bulunamadı. Oluşturulsun mu?",
                yesButtonText: "Oluştur",
                noButtonText: "Vazgeç");
            IsBusy = wasBusy;

            if (createResult != MessageDialogResult.Yes)
            {
                Status = $"'{Settings.Database.DatabaseName}' veritabanı oluşturulmadı.";
                return false;
            }

            try
            {
                await _databaseProvisioner.CreateDatabaseAsync(Settings.Database);
                await _databaseProvisioner.MigrateAsync(Settings.Database);
                Status = $"'{Settings.Database.DatabaseName}' veritabanı oluşturuldu ve migration'lar uygulandı.";
                return true;
            }
            catch
            {
                try
                {
                    await Task.Delay(3000);
                    await _databaseProvisioner.MigrateAsync(Settings.Database);
                    Status = $"'{Settings.Database.DatabaseName}' veritabanı oluşturuldu ve migration'lar uygulandı.";
                    return true;
                }
                catch (Exception migrationException)
                {
                    Status = $"Veritabanı oluşturulamadı: {migrationException.Message}";
                    return false;
                }
            }
        }

        // Remaining case: the server was reachable and the database existed, but verification did
        // not succeed.
        Status = result.Message;
        return false;
    }

    [RelayCommand]
    private void AddIncomeStatementGroupNameRow()
    {
        // Adds a blank row directly to the bound collection, so the grid shows it at once.
        Settings.IncomeStatementGroupNames.Add(new IncomeStatementGroupNameItem());
        MarkChanged();
    }

    [RelayCommand]
    private void RemoveIncomeStatementGroupNameRow(IncomeStatementGroupNameItem? item)
    {
        // A null command parameter is ignored and does not mark the form changed.
        if (item == null)
        {
            return;
        }

        Settings.IncomeStatementGroupNames.Remove(item);
        MarkChanged();
    }

    [RelayCommand]
    private async Task EditActiveCompanyAsync()
    {
        // Services are resolved on each call rather than injected. The current company is loaded
        // by the id held in the company context.
        var companyRepository = this.GetService<ICompanyRepository>();
        var companyContext = this.GetService<ICurrentCompanyContext>();
        var current = await companyRepository.GetByIdAsync(companyContext.CompanyId);
        if (current == null)
        {
            await _dialogService.ShowWarningAsync("CALRITIX BVAS",
                "Aktif şirket bulunamadı. Önce Ana Tanımlar > Şirketler ekranından bir şirket seçin.");
            return;
        }

        var updated = await this.GetService<Calritix.Bvas.Ui.Dialogs.ICompanyEditDialogService>().ShowAsync(current);
        // A null dialog result is treated as a cancel, and nothing is written.
        if (updated == null)
        {
            return;
        }

        await companyRepository.UpdateAsync(updated);
        // After the repository update, the current-company context is refreshed with the updated
        // id and name.
        companyContext.SetCurrentCompany(updated.Id, updated.CompanyName);
        Status = "Şirket bilgileri güncellendi.";
    }

    /// <summary>
    /// When no port is entered, each known provider gets its standard port; an entered port and any
    /// other provider keep their current port.
    /// </summary>
    private void ApplyApplicationDatabasePortDefault()
    {
        if (!string.IsNullOrWhiteSpace(Settings.Database.Port))
            return;

        Settings.Database.Port = Settings.Database.Provider switch
        {
            DatabaseProvider.SqlServer => "1433",
            DatabaseProvider.PostgreSql => "5432",
            DatabaseProvider.MySql => "3306",
            _ => Settings.Database.Port
        };
    }

    /// <summary>
    /// Runs every check, publishes the errors to the banner, and returns the summary message that
    /// SaveAsync puts in the status.
    /// </summary>
    private bool ValidateSettings(out string message)
    {
        var errors = GetAllValidationErrors();
        SetValidationErrors(errors);
        return TryBuildValidationMessage(errors, out message);
    }

    /// <summary>
    /// Returns true with an empty message when there are no errors; otherwise the message counts
    /// them, for example three errors give "3 alan kontrol edilmeli.".
    /// </summary>
    private static bool TryBuildValidationMessage(List<string> errors, out string message)
    {
        if (errors.Count == 0)
        {
            message = string.Empty;
            return true;
        }

        message = errors.Count == 1
            ? "1 alan kontrol edilmeli."
            : $"{errors.Count} alan kontrol edilmeli.";
        return false;
    }

    private List<string> GetApplicationDatabaseErrors()
    {
        var errors = new List<string>();

        if (Settings.Database.Provider == DatabaseProvider.None)
            errors.Add("Uygulama veritabanı türü seçilmelidir.");
        if (string.IsNullOrWhiteSpace(Settings.Database.ServerName))
            errors.Add("Uygulama veritabanı sunucusu girilmelidir.");
        if (string.IsNullOrWhiteSpace(Settings.Database.Port))
            errors.Add("Uygulama veritabanı portu girilmelidir.");
        if (string.IsNullOrWhiteSpace(Settings.Database.DatabaseName))
            errors.Add("Uygulama veritabanı adı girilmelidir.");
        // SqlServer without integrated security requires both a user name and a password;
        // PostgreSql and MySql have no credential checks here.
        if (Settings.Database.Provider == DatabaseProvider.SqlServer && !Settings.Database.UseIntegratedSecurity)
        {
            if (string.IsNullOrWhiteSpace(Settings.Database.UserName))
                errors.Add("Uygulama veritabanı kullanıcı adı girilmelidir.");
            if (string.IsNullOrWhiteSpace(Settings.Database.Password))
                errors.Add("Uygulama veritabanı parolası girilmelidir.");
        }

        // Integrated security on a provider other than SqlServer is reported as an error rather
        // than silently cleared.
        if (Settings.Database.Provider != DatabaseProvider.SqlServer && Settings.Database.UseIntegratedSecurity)
            errors.Add("Windows Kimlik Doğrulama yalnızca MS SQL Server için kullanılabilir.");

        return errors;
    }

    private List<string> GetGeneralSettingsErrors()
    {
        var errors = new List<string>();

        // Bounds are inclusive: 2000 and 2100 pass, while 1999 and 2101 each add one error.
        if (Settings.ActiveFiscalYear < 2000 || Settings.ActiveFiscalYear > 2100)
            errors.Add("Aktif mali yıl 2000-2100 aralığında olmalıdır.");

        return errors;
    }

    private List<string> GetAllValidationErrors()
    {
        var errors = new List<string>();
        // Database errors come first and general errors after them, which is the order the banner
        // shows.
        errors.AddRange(GetApplicationDatabaseErrors());
        errors.AddRange(GetGeneralSettingsErrors());
        return errors;
    }

    /// <summary>
    /// Builds a new Database object and a new group-name collection with new items, so editing the
    /// copy never changes the source. Any ApplicationSettings property missing from this
    /// initializer keeps its constructor default in the copy, so the baseline and Cancel would lose
    /// its value.
    /// </summary>
    private static ApplicationSettings CloneSettings(ApplicationSettings source) => new()
    {
        IsConfigured = source.IsConfigured,
        IsActivated = source.IsActivated,
        RememberMe = source.RememberMe,
        LastUserName = source.LastUserName,
        Database = new DatabaseConnectionSettings
        {
            Provider = source.Database.Provider,
            ServerName = source.Database.ServerName,
            DatabaseName = source.Database.DatabaseName,
            Port = source.Database.Port,
            UseIntegratedSecurity = source.Database.UseIntegratedSecurity,
            UserName = source.Database.UserName,
            Password = source.Database.Password,
            TrustServerCertificate = source.Database.TrustServerCertificate,
            Encrypt = source.Database.Encrypt,
            CreateDatabaseIfNotExists = source.Database.CreateDatabaseIfNotExists,
            ApplyMigrationsOnStartup = source.Database.ApplyMigrationsOnStartup
        },
        Theme = source.Theme,
        AutoCheckUpdate = source.AutoCheckUpdate,
        ErpType = source.ErpType,
        ActivationCompanyName = source.ActivationCompanyName,
        ActivationCompanyTitle = source.ActivationCompanyTitle,
        ActivationAuthorizedPerson = source.ActivationAuthorizedPerson,
        ActivationPhone = source.ActivationPhone,
        ActivationEmail = source.ActivationEmail,
        ActivationSmtpHost = source.ActivationSmtpHost,
        ActivationSmtpPort = source.ActivationSmtpPort,
        ActivationSmtpUseSsl = source.ActivationSmtpUseSsl,
        ActivationSmtpUsername = source.ActivationSmtpUsername,
        ActivationSmtpPassword = source.ActivationSmtpPassword,
        ActivationSmtpFrom = source.ActivationSmtpFrom,
        ActivationRequestRecipient = source.ActivationRequestRecipient,
        ActivationSupportRecipient = source.ActivationSupportRecipient,
        PlatformApiBaseUrl = source.PlatformApiBaseUrl,
        PlatformApiKey = source.PlatformApiKey,
        AccountingUnitCompanyName = source.AccountingUnitCompanyName,
        AccountingUnitInstitutionCode = source.AccountingUnitInstitutionCode,
        AccountingUnitName = source.AccountingUnitName,
        AccountingUnitCode = source.AccountingUnitCode,
        AccountingUnitOfficerFullName = source.AccountingUnitOfficerFullName,
        AccountingUnitOfficerTitle = source.AccountingUnitOfficerTitle,
        AccountingUnitOfficerEmail = source.AccountingUnitOfficerEmail,
        AccountingUnitTaxId = source.AccountingUnitTaxId,
        AccountingUnitDetsisNo = source.AccountingUnitDetsisNo,
        AccountingUnitKepAddress = source.AccountingUnitKepAddress,
        ActiveFiscalYear = source.ActiveFiscalYear,
        BvasOutputFolderPath = source.BvasOutputFolderPath,
        BvasReportFolderPath = source.BvasReportFolderPath,
        BvasAuditFolderPath = source.BvasAuditFolderPath,
        BvasDateFormat = source.BvasDateFormat,
        BvasDecimalSeparator = source.BvasDecimalSeparator,
        BvasIncludeHeaderRow = source.BvasIncludeHeaderRow,
        EDefterImportTrialBalancesEnabled = source.EDefterImportTrialBalancesEnabled,
        IncomeStatementGroupNames = new ObservableCollection<IncomeStatementGroupNameItem>(
            source.IncomeStatementGroupNames.Select(item => new IncomeStatementGroupNameItem
            {
                GrupKodu = item.GrupKodu,
                GrupAdi = item.GrupAdi
            }))
    };

    /// <summary>
    /// Set by the cloud check and used as the restore command's CanExecute; the setter notifies the
    /// command so the restore button enables or disables with it.
    /// </summary>
    private bool _appBackupOfferFound;
    public bool AppBackupOfferFound
    {
        get => _appBackupOfferFound;
        private set
        {
            if (_appBackupOfferFound == value) return;
            _appBackupOfferFound = value;
            OnPropertyChanged();
            RestoreApplicationBackupCommand.NotifyCanExecuteChanged();
        }
    }

    private (Calritix.Platform.Common.Activation.ActivationLicenseClaims? Claims, string? ApiKey) ResolveCloudBackupContext()
    {
        // The API key is read fresh from the provisioning settings reader on each call, not from
        // Settings.PlatformApiKey; the null-conditional makes the key null when the reader returns
        // nothing.
        var apiKey = new Calritix.Bvas.Ui.Activation.BvsaProvisioningSettingsReader().TryReadGeneralSettings()?.PlatformApiKey;
        // The claims come from the activation cache and may be null until it is filled.
        return (_activationClaimsCache.Current, apiKey);
    }

    [RelayCommand]
    private Task UploadApplicationBackupAsync() => UploadApplicationBackupCoreAsync(silent: false);

    /// <summary>Buluta gönderme işlemi. <paramref name="silent"/> true ise durum çubuğuna yazılmaz ve meşgul overlay'i gösterilmez (otomatik kaydetme yolu).</summary>
    private async Task UploadApplicationBackupCoreAsync(bool silent)
    {
        var (claims, apiKey) = ResolveCloudBackupContext();
        if (claims == null || string.IsNullOrWhiteSpace(apiKey))
        {
            // On the silent path, missing claims or a missing key end the upload without any
            // feedback.
            if (!silent)
            {
                Status = "Aktivasyon bilgisi henüz hazır değil, birazdan tekrar deneyin.";
            }
            return;
        }

        if (!silent)
        {
            IsBusy = true;
            BusyMessage = "Buluta yedekleniyor...";
        }
        try
        {
            // Uploads the current Settings instance; ConfigureAwait(true) resumes on the captured
            // context, so the status and busy updates that follow run where the command started.
            var result = await _cloudBackupService.UploadAsync(claims, CloudBackupApplicationSegment, apiKey, Settings).ConfigureAwait(true);
            if (!silent)
            {
                Status = result.Succeeded
                    ? "Ayarlar buluta yedeklendi."
                    : $"Buluta yedekleme yapılamadı: {result.Message}";
            }
        }
        catch (Exception ex)
        {
            // Upload exceptions are caught in both modes; silent mode simply drops them.
            if (!silent)
            {
                Status = $"Buluta yedekleme sırasında hata oluştu: {ex.Message}";
            }
        }
        finally
        {
            if (!silent)
            {
                IsBusy = false;
            }
        }
    }

    [RelayCommand]
    private async Task CheckApplicationBackupAsync()
    {
        // The check needs only the claims, not the API key that upload and restore require.
        var (claims, _) = ResolveCloudBackupContext();
        if (claims == null)
        {
            Status = "Aktivasyon bilgisi henüz hazır değil, birazdan tekrar deneyin.";
            return;
        }

        IsBusy = true;
        BusyMessage = "Bulutta uygulama yedeği aranıyor...";
        // Reset before the search, so restore is disabled during the check and stays disabled if
        // the check fails.
        AppBackupOfferFound = false;
        try
        {
            var found = await _cloudBackupService.HasSnapshotAsync(claims, CloudBackupApplicationSegment).ConfigureAwait(true);
            AppBackupOfferFound = found;
            Status = found
                ? "Bulutta bir yedek bulundu. Geri yüklemek için \"Geri Yükle\"ye basın."
                : "Bulutta uygulama yedeği bulunamadı.";
        }
        catch (Exception ex)
        {
            Status = $"Kontrol sırasında hata oluştu: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(AppBackupOfferFound))]
    private async Task RestoreApplicationBackupAsync()
    {
        var (claims, clientApiKey) = ResolveCloudBackupContext();
        if (claims == null || string.IsNullOrWhiteSpace(clientApiKey))
        {
            Status = "Aktivasyon bilgisi henüz hazır değil, birazdan tekrar deneyin.";
            return;
        }

        // Çift onaylı akış: 1) normal evet/hayır, 2) tehlike vurgulu son onay.
        var confirm1 = await _dialogService.ShowQuestionAsync(
            "Uygulama Yedeğini Geri Yükle",
            "Bulutta bulunan ayar yedeği bu makineye geri yüklenecek. Devam edilsin mi?",
            yesButtonText: "Evet",
            noButtonText: "Hayır");

        if (confirm1 != MessageDialogResult.Yes)
        {
            Status = "Geri yükleme iptal edildi.";
            return;
        }

        // The second dialog is a warning-style confirmation; any answer other than Yes from either
        // dialog cancels with the same status.
        var confirm2 = await _dialogService.ShowWarningConfirmAsync(
            "Son Onay",
            "Bu işlem GERİ ALINAMAZ: bu makinedeki mevcut uygulama ayarları buluttaki kopyayla ÜZERİNE YAZILACAK. Emin misiniz?",
            yesButtonText: "Evet",
            noButtonText: "Hayır");

        if (confirm2 != MessageDialogResult.Yes)
        {
            Status = "Geri yükleme iptal edildi.";
            return;
        }

        IsBusy = true;
        BusyMessage = "Geri yükleniyor...";
        try
        {
            var restored = await _cloudBackupService.DownloadAsync<ApplicationSettings>(claims, CloudBackupApplicationSegment, clientApiKey).ConfigureAwait(true);
            // A null download result means no readable snapshot was found, and nothing is written.
            if (restored == null)
            {
                Status = "Geri yükleme başarısız: bulutta okunabilir bir yedek bulunamadı.";
                return;
            }

            // The restored settings go straight to the store without validation or a database
            // test. LoadSettings then reads them back, replaces their theme with the one currently
            // applied, normalizes them and takes a new baseline.
            _settingsStore.Write(restored);
            LoadSettings(); // ekrana da yansıt
            Status = "Uygulama ayarları buluttan geri yüklendi.";
        }
        catch (Exception ex)
        {
            Status = $"Geri yükleme sırasında hata oluştu: {ex.Message}";
        }
        finally
        {
            // The overlay is cleared on every exit, including the null-result return and a caught
            // exception.
            IsBusy = false;
        }
    }
}
