/*
 * Holds the editable copy of one fiscal year's ERP connection. LoadFrom fills the form from a
 * record or from defaults, SetExistingFiscalYears supplies the years that count as taken, and Save
 * or SaveAsCopy validate and raise CloseRequested(true). ApplyTo writes the normalized values into
 * a record, and TestConnection uses it for a throwaway copy. Change handlers keep the form
 * consistent: e-Defter forces manual mode, a provider change resets the port and Windows
 * authentication, and IsSqlMode decides which fields are checked and whether testing is possible.
 */
using Calritix.Bvas.Core.Entities;
using Calritix.Bvas.Core.Enums;
using Calritix.Bvas.Core.Interfaces.Integration;
using Calritix.Bvas.Core.Interfaces.Settings;
using Calritix.Bvas.Ui.Common;
using Calritix.Bvas.Ui.Converters;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Calritix.Bvas.Ui.ViewModels.Dialog;

/// <summary>
/// Edit form of one fiscal year's ERP connection: ERP type, connection mode, SQL or web-service
/// settings, connection test, Save and Save-as-copy (a new year from the same settings).
/// </summary>
public sealed partial class FiscalYearErpSettingEditViewModel : ObservableObject
{
    private readonly IErpConnectionTester _connectionTester;
    private readonly IApplicationSettingsStore _settingsStore;
    /// <summary>
    /// Years held by other records; Validate rejects any of them.
    /// </summary>
    private readonly HashSet<int> _existingFiscalYears = new();
    /// <summary>
    /// Year of the loaded record, or null for a new form; SaveAsCopy must pick a different year.
    /// </summary>
    private int? _originalFiscalYear;

    public event Action<bool>? CloseRequested;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand), nameof(SaveAsCopyCommand))]
    private int fiscalYear;

    [ObservableProperty]
    private bool isActive = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSqlMode), nameof(IsManualMode), nameof(IsConnectionModeSelectable))]
    [NotifyCanExecuteChangedFor(nameof(TestConnectionCommand))]
    private ErpType erpType;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSqlMode), nameof(IsManualMode))]
    [NotifyCanExecuteChangedFor(nameof(TestConnectionCommand))]
    private ErpConnectionMode erpConnectionMode;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsWindowsAuthenticationAvailable))]
    private DatabaseProvider databaseProvider = DatabaseProvider.SqlServer;

    [ObservableProperty] private string serverName = string.Empty;
    [ObservableProperty] private string port = string.Empty;
    [ObservableProperty] private string databaseName = string.Empty;
    [ObservableProperty] private bool useIntegratedSecurity;
    [ObservableProperty] private string userName = string.Empty;
    [ObservableProperty] private bool trustServerCertificate = true;
    [ObservableProperty] private bool encrypt;
    [ObservableProperty] private string webServiceBaseUrl = string.Empty;
    [ObservableProperty] private string webServiceCompanyCode = string.Empty;
    [ObservableProperty] private string webServiceUserName = string.Empty;
    [ObservableProperty] private string webServicePassword = string.Empty;
    [ObservableProperty] private string webServiceApiKey = string.Empty;
    [ObservableProperty] private string webServiceApiSecret = string.Empty;
    [ObservableProperty] private string webServiceTokenUrl = string.Empty;
    [ObservableProperty] private string webServiceScope = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(TestConnectionCommand), nameof(SaveCommand), nameof(SaveAsCopyCommand))]
    private bool isBusy;

    [ObservableProperty] private string statusMessage = string.Empty;
    [ObservableProperty] private bool? lastTestSucceeded;

    /// <summary>
    /// Plain property, not observable: it raises no change notification and is copied without
    /// trimming, as are the web-service password and API secret.
    /// </summary>
    public string Password { get; set; } = string.Empty;

    public bool IsEditMode { get; private set; }

    /// <summary>
    /// Editing 2024, for example, shows '2024 Mali Yılı ERP Ayarı'. The title is re-announced from
    /// LoadFrom, not on each FiscalYear change.
    /// </summary>
    public string Title => IsEditMode ? $"{FiscalYear} Mali Yılı ERP Ayarı" : "Yeni Mali Yıl ERP Ayarı";

    public IReadOnlyList<EnumOption> ErpTypes { get; } = Options(Enum.GetValues<ErpType>());

    public IReadOnlyList<EnumOption> ErpConnectionModes { get; } = Options(Enum.GetValues<ErpConnectionMode>());

    /// <summary>
    /// Only these three providers are offered in the list.
    /// </summary>
    public IReadOnlyList<EnumOption> DatabaseProviders { get; } =
        Options([DatabaseProvider.SqlServer, DatabaseProvider.PostgreSql, DatabaseProvider.MySql]);

    /// <summary>e-Defter data is always entered manually, so its mode cannot be chosen.</summary>
    public bool IsConnectionModeSelectable => ErpType != ErpType.EDefter;

    /// <summary>
    /// e-Defter is never SQL mode, even if the stored mode says Sql.
    /// </summary>
    public bool IsSqlMode => ErpType != ErpType.EDefter && ErpConnectionMode == ErpConnectionMode.Sql;

    public bool IsManualMode => !IsSqlMode;

    public bool IsWindowsAuthenticationAvailable => DatabaseProvider == DatabaseProvider.SqlServer;

    public FiscalYearErpSettingEditViewModel(IErpConnectionTester connectionTester, IApplicationSettingsStore settingsStore)
    {
        _connectionTester = connectionTester;
        _settingsStore = settingsStore;
    }

    private static IReadOnlyList<EnumOption> Options<TEnum>(IEnumerable<TEnum> values) where TEnum : Enum
        => values.Select(v => new EnumOption(v, EnumDisplayNameConverter.GetDisplayName(v))).ToList();

    /// <summary>
    /// Null opens an empty form for the active fiscal year; otherwise the form shows the record.
    /// </summary>
    public void LoadFrom(FiscalYearErpSetting? existing)
    {
        IsEditMode = existing is not null;
        _originalFiscalYear = existing?.FiscalYear;
        // A new form starts with the active fiscal year and Netsis over SQL, on port 1433 with
        // Windows authentication.
        var source = existing ?? new FiscalYearErpSetting
        {
            FiscalYear = _settingsStore.Read().ActiveFiscalYear,
            ErpType = ErpType.Netsis,
            ErpConnectionMode = ErpConnectionMode.Sql,
            Port = "1433",
            UseIntegratedSecurity = true
        };

        FiscalYear = source.FiscalYear;
        IsActive = source.IsActive;
        // ErpType is set before ErpConnectionMode, so for e-Defter the stored mode on the next
        // line overwrites the Manual mode that OnErpTypeChanged forced.
        ErpType = source.ErpType;
        ErpConnectionMode = source.ErpConnectionMode;
        // When the provider differs, setting it runs OnDatabaseProviderChanged, which resets Port
        // and may clear Windows authentication. Port and UseIntegratedSecurity are assigned after
        // it, so a stored PostgreSQL port of 5433 survives instead of the default 5432.
        DatabaseProvider = source.DatabaseProvider;
        ServerName = source.ServerName;
        Port = source.Port;
        DatabaseName = source.DatabaseName;
        UseIntegratedSecurity = source.UseIntegratedSecurity;
        UserName = source.UserName;
        Password = source.Password;
        TrustServerCertificate = source.TrustServerCertificate;
        Encrypt = source.Encrypt;
        WebServiceBaseUrl = source.WebServiceBaseUrl;
        WebServiceCompanyCode = source.WebServiceCompanyCode;
        WebServiceUserName = source.WebServiceUserName;
        WebServicePassword = source.WebServicePassword;
        WebServiceApiKey = source.WebServiceApiKey;
        WebServiceApiSecret = source.WebServiceApiSecret;
        WebServiceTokenUrl = source.WebServiceTokenUrl;
        WebServiceScope = source.WebServiceScope;
        // IsEditMode and Title are plain properties, so bindings are told about them by hand.
        OnPropertyChanged(nameof(IsEditMode));
        OnPropertyChanged(nameof(Title));
    }

    /// <summary>Years already set up for the company (the edited record's own year excluded).</summary>
    public void SetExistingFiscalYears(IEnumerable<int> years)
    {
        // Replaces the set rather than adding to it. The edited record's own year must be left
        // out, or a plain Save would see the record as a duplicate of itself.
        _existingFiscalYears.Clear();
        _existingFiscalYears.UnionWith(years);
        SaveCommand.NotifyCanExecuteChanged();
        SaveAsCopyCommand.NotifyCanExecuteChanged();
    }

    public void ApplyTo(FiscalYearErpSetting target)
    {
        target.FiscalYear = FiscalYear;
        target.IsActive = IsActive;
        target.ErpType = ErpType;
        // Normalizes on the way out: e-Defter always stores Manual, Windows authentication is kept
        // only for SQL Server, and text fields are trimmed while secrets are copied as typed.
        target.ErpConnectionMode = ErpType == ErpType.EDefter ? ErpConnectionMode.Manual : ErpConnectionMode;
        target.DatabaseProvider = DatabaseProvider;
        target.ServerName = ServerName.Trim();
        target.Port = Port.Trim();
        target.DatabaseName = DatabaseName.Trim();
        target.UseIntegratedSecurity = IsWindowsAuthenticationAvailable && UseIntegratedSecurity;
        target.UserName = UserName.Trim();
        target.Password = Password;
        target.TrustServerCertificate = TrustServerCertificate;
        target.Encrypt = Encrypt;
        target.WebServiceBaseUrl = WebServiceBaseUrl.Trim();
        target.WebServiceCompanyCode = WebServiceCompanyCode.Trim();
        target.WebServiceUserName = WebServiceUserName.Trim();
        target.WebServicePassword = WebServicePassword;
        target.WebServiceApiKey = WebServiceApiKey.Trim();
        target.WebServiceApiSecret = WebServiceApiSecret;
        target.WebServiceTokenUrl = WebServiceTokenUrl.Trim();
        target.WebServiceScope = WebServiceScope.Trim();
    }

    /// <summary>
    /// Only switching to e-Defter forces Manual; switching away leaves the mode as it is.
    /// </summary>
    partial void OnErpTypeChanged(ErpType value)
    {
        if (value == ErpType.EDefter)
            ErpConnectionMode = ErpConnectionMode.Manual;
    }

    partial void OnDatabaseProviderChanged(DatabaseProvider value)
    {
        // Each provider change overwrites the port with that provider's default, so 1444 becomes
        // 5432 when PostgreSQL is picked. Windows authentication is cleared for every provider
        // except SQL Server.
        Port = value switch
        {
            DatabaseProvider.SqlServer => "1433",
            DatabaseProvider.PostgreSql => "5432",
            DatabaseProvider.MySql => "3306",
            _ => Port
        };
        if (value != DatabaseProvider.SqlServer)
            UseIntegratedSecurity = false;
    }

    /// <summary>
    /// Years from 2000 to 2100 inclusive; 1999 or 2101 disables both save commands.
    /// </summary>
    private bool CanSave() => !IsBusy && FiscalYear is >= 2000 and <= 2100;

    /// <summary>
    /// Copying needs an existing record, so it is off for a new form.
    /// </summary>
    private bool CanSaveAsCopy() => IsEditMode && CanSave();

    [RelayCommand(CanExecute = nameof(CanSave))]
    private void Save()
    {
        if (!Validate(asCopy: false))
            return;

        CloseRequested?.Invoke(true);
    }

    /// <summary>
    /// Stores the form as a new record, so the year must differ from every existing one, the
    /// edited record's included.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSaveAsCopy))]
    private void SaveAsCopy()
    {
        if (!Validate(asCopy: true))
            return;

        // Cleared before closing, so after a copy IsEditMode reads false, as for a new record.
        IsEditMode = false;
        CloseRequested?.Invoke(true);
    }

    /// <summary>
    /// Only SQL mode can be tested; web-service and manual settings have no test here.
    /// </summary>
    private bool CanTestConnection() => !IsBusy && IsSqlMode;

    [RelayCommand(CanExecute = nameof(CanTestConnection))]
    private async Task TestConnectionAsync()
    {
        // Tests a throwaway record filled by ApplyTo, so the tester gets trimmed and normalized
        // values and the form itself is untouched.
        var setting = new FiscalYearErpSetting();
        ApplyTo(setting);

        IsBusy = true;
        StatusMessage = "Bağlantı test ediliyor...";
        try
        {
            var result = await _connectionTester.TestAsync(setting);
            LastTestSucceeded = result.Success;
            StatusMessage = result.Message;
        }
        catch (Exception ex)
        {
            LastTestSucceeded = false;
            StatusMessage = "Bağlantı test edilemedi: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool Validate(bool asCopy)
    {
        string? error = null;
        // Checks run in order and the first failure wins. With existing years {2023} and an edited
        // 2024 record, Save with 2024 passes, SaveAsCopy with 2024 fails on the original year, and
        // SaveAsCopy with 2025 passes. Server, database and user name are checked only in SQL
        // mode, and the user name is not needed when Windows authentication is both available and
        // chosen.
        if (_existingFiscalYears.Contains(FiscalYear) || (asCopy && FiscalYear == _originalFiscalYear))
            error = $"{FiscalYear} mali yılı için zaten bir ERP ayarı var.";
        else if (IsSqlMode && string.IsNullOrWhiteSpace(ServerName))
            error = "Sunucu adı girilmelidir.";
        else if (IsSqlMode && string.IsNullOrWhiteSpace(DatabaseName))
            error = "Veritabanı adı girilmelidir.";
        else if (IsSqlMode && !(IsWindowsAuthenticationAvailable && UseIntegratedSecurity) && string.IsNullOrWhiteSpace(UserName))
            error = "Kullanıcı adı girilmelidir.";

        // An error marks the last test as failed and replaces the status; on success both keep
        // their previous values.
        LastTestSucceeded = error is null ? LastTestSucceeded : false;
        StatusMessage = error ?? StatusMessage;
        return error is null;
    }
}
