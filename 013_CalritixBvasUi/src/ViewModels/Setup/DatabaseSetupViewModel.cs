/*
 * Drives the first-run database setup form: the user edits connection settings, tests them, and
 * then either continues or cancels. The constructor loads the stored settings and subscribes to
 * changes on the database settings object. Any raised change revalidates the form and clears the
 * verified flag, so Continue stays disabled until a new test succeeds. The test command validates
 * the fields and calls the provisioner to verify, create and migrate the database. The settings
 * are written to the store only after a successful migration. When the database was created during
 * the test, an admin-account prompt follows, and CloseRequested reports the final choice to the
 * host.
 */
using Calritix.Bvas.Core.Enums;
using Calritix.Bvas.Core.Interfaces.Persistence;
using Calritix.Bvas.Core.Interfaces.Settings;
using Calritix.Bvas.Core.Settings;
using Calritix.Bvas.Ui.Common;
using Calritix.Bvas.Ui.Converters;
using Calritix.Bvas.Ui.Dialogs;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Calritix.Bvas.Ui.ViewModels.Setup;

/// <summary>
/// İlk kurulum sırasında veritabanı bağlantı ayarlarını alan, bağlantıyı test edip
/// migration'ları uygulayan, ayarları kaydeden ve gerekirse ilk yönetici hesabının
/// oluşturulmasını öneren ViewModel.
/// </summary>
public partial class DatabaseSetupViewModel : ObservableObject
{
    private readonly IApplicationSettingsStore _settingsStore;
    private readonly IApplicationDatabaseProvisioner _databaseProvisioner;
    private readonly IUserRepository _userRepository;
    private readonly IDialogService _dialogService;
    private readonly ICreateAdminUserDialogService _createAdminUserDialogService;

    /// <summary>
    /// Only true when SQL Server is the selected provider; the other providers have no Windows
    /// Authentication option.
    /// </summary>
    [ObservableProperty] public partial bool IsWindowsAuthenticationVisible { get; set; }
    /// <summary>
    /// False only for SQL Server with integrated security, where user name and password are not
    /// used.
    /// </summary>
    [ObservableProperty] public partial bool IsCredentialsEnabled { get; set; }
    [ObservableProperty] public partial bool IsBusy { get; set; }
    [ObservableProperty] public partial string Status { get; set; } = string.Empty;
    [ObservableProperty] public partial DatabaseSetupStatusSeverity StatusSeverity { get; set; }
    /// <summary>
    /// Raising change notification for TestConnectionCommand lets the command's CanExecute follow
    /// this value.
    /// </summary>
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(TestConnectionCommand))] public partial bool IsFormValid { get; set; }
    /// <summary>
    /// Gates ContinueCommand, so the dialog can only close with success after a test has passed and
    /// no setting has been edited since.
    /// </summary>
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(ContinueCommand))] public partial bool IsVerified { get; set; }

    /// <summary>
    /// Raised with true by Continue and false by Cancel; with no subscriber, nothing happens.
    /// </summary>
    public event Action<bool>? CloseRequested;

    public DatabaseSetupViewModel(
        IApplicationSettingsStore settingsStore,
        IApplicationDatabaseProvisioner databaseProvisioner,
        IUserRepository userRepository,
        IDialogService dialogService,
        ICreateAdminUserDialogService createAdminUserDialogService)
    {
        _settingsStore = settingsStore;
        _databaseProvisioner = databaseProvisioner;
        _userRepository = userRepository;
        _dialogService = dialogService;
        _createAdminUserDialogService = createAdminUserDialogService;

        Settings = _settingsStore.Read();

        DatabaseProviders = new List<EnumOption>
        {
            new(DatabaseProvider.SqlServer, EnumDisplayNameConverter.GetDisplayName(DatabaseProvider.SqlServer)),
            new(DatabaseProvider.PostgreSql, EnumDisplayNameConverter.GetDisplayName(DatabaseProvider.PostgreSql)),
            new(DatabaseProvider.MySql, EnumDisplayNameConverter.GetDisplayName(DatabaseProvider.MySql)),
        };

        // A stored provider of None is replaced by SQL Server, so the form never starts without a
        // provider.
        if (Settings.Database.Provider == DatabaseProvider.None)
        {
            Settings.Database.Provider = DatabaseProvider.SqlServer;
        }

        UpdateWindowsAuthenticationState();

        // Every raised change on the database settings, including the ones this class makes,
        // revalidates the form and drops the verified state.
        Settings.Database.PropertyChanged += (_, _) => RefreshFormValidity();
        RefreshFormValidity();

        SetStatus("Bağlantı ayarlarını girip \"Bağlantıyı Test Et\" ile kurulumu tamamlayın.", DatabaseSetupStatusSeverity.Neutral);
    }

    public IReadOnlyList<EnumOption> DatabaseProviders { get; }

    private ApplicationSettings _settings = new();
    public ApplicationSettings Settings
    {
        get => _settings;
        private set => SetProperty(ref _settings, value);
    }

    /// <summary>
    /// Veritabanı türü değiştiğinde port ve Windows Kimlik Doğrulaması seçeneklerini
    /// ilgili türe göre düzenler.
    /// </summary>
    public void DatabaseProviderChanged(DatabaseProvider provider)
    {
        // Geçici (onaylanmamış) bir değerdir; seçilince form geçersiz olup kurulum
        // işlemlerini engellememeli.
        if (provider == DatabaseProvider.None)
        {
            return;
        }

        // The port is overwritten with the provider's default on every switch, discarding a custom
        // port. For example, choosing PostgreSql sets "5432", and switching back to SqlServer sets
        // "1433".
        Settings.Database.Provider = provider;
        Settings.Database.Port = provider switch
        {
            DatabaseProvider.SqlServer => "1433",
            DatabaseProvider.PostgreSql => "5432",
            DatabaseProvider.MySql => "3306",
            _ => Settings.Database.Port,
        };

        // Integrated security is cleared for non-SQL Server providers, so GetValidationErrors
        // requires a user name and password for them.
        if (provider != DatabaseProvider.SqlServer)
        {
            Settings.Database.UseIntegratedSecurity = false;
        }

        UpdateWindowsAuthenticationState();
    }

    /// <summary>
    /// Windows Kimlik Doğrulaması seçimini ayarlara yazar ve kimlik bilgisi alanlarının
    /// etkinliğini günceller. Seçenek görünür değilse hiçbir şey yapmaz.
    /// </summary>
    public void IntegratedSecurityChanged(bool value)
    {
        // Calls made while the option is hidden are dropped, so a non-SQL Server provider can't
        // end up with integrated security turned on.
        if (!IsWindowsAuthenticationVisible)
        {
            return;
        }

        Settings.Database.UseIntegratedSecurity = value;
        UpdateWindowsAuthenticationState();
    }

    private void UpdateWindowsAuthenticationState()
    {
        IsWindowsAuthenticationVisible = Settings.Database.Provider == DatabaseProvider.SqlServer;
        // Example: SqlServer with integrated security gives visible true and credentials false.
        // PostgreSql gives visible false and credentials true, whatever the stored flag says.
        IsCredentialsEnabled = !IsWindowsAuthenticationVisible || !Settings.Database.UseIntegratedSecurity;
    }

    private void RefreshFormValidity()
    {
        IsFormValid = GetValidationErrors().Count == 0;
        // Clearing the flag here makes any edit after a successful test require a new test before
        // Continue is enabled.
        IsVerified = false;
    }

    private void SetStatus(string message, DatabaseSetupStatusSeverity severity)
    {
        Status = message;
        StatusSeverity = severity;
    }

    [RelayCommand(CanExecute = nameof(IsFormValid))]
    private async Task TestConnection()
    {
        // Validation runs again even though CanExecute already depends on IsFormValid. Only the
        // first error is shown, so the order of checks in GetValidationErrors decides the message.
        List<string> errors = GetValidationErrors();
        if (errors.Count > 0)
        {
            SetStatus(errors[0], DatabaseSetupStatusSeverity.Error);
            return;
        }

        IsBusy = true;
        // Cleared before the test so Continue stays disabled while the test runs and after it
        // fails.
        IsVerified = false;
        try
        {
            // The admin prompt needs both values: a test that returned true also set IsVerified.
            bool shouldPromptAdmin = await RunTestAsync();
            // Veritabanı yeni oluşturulduysa ve kullanıcı henüz hiç yoksa, ilk yönetici
            // hesabını oluşturma önerilir.
            if (IsVerified && shouldPromptAdmin)
            {
                await CreateDefaultAdminIfNeededAsync();
            }
        }
        finally
        {
            // Runs in finally so the busy state is cleared even if the admin step throws.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Bağlantıyı test eder ve migration'ları uygular; başarılı olursa ayarları kaydeder.
    /// Veritabanı bu sırada yeni oluşturulduysa <c>true</c> döner ve ilk yönetici hesabı
    /// oluşturma önerilir; diğer tüm durumlarda <c>false</c> döner.
    /// </summary>
    private async Task<bool> RunTestAsync()
    {
        SetStatus("Bağlantı test ediliyor...", DatabaseSetupStatusSeverity.Neutral);

        DatabaseConnectionTestResult result;
        try
        {
            // Exceptions from the verification call are shown as a status error rather than passed
            // to the command.
            result = await _databaseProvisioner.VerifyConnectionAsync(Settings.Database);
        }
        catch (Exception ex)
        {
            SetStatus($"Bağlantı hatası: {ex.Message}", DatabaseSetupStatusSeverity.Error);
            return false;
        }

        // The database already existed and is reachable, so it is migrated. False is returned
        // because no admin prompt follows this path.
        if (result.Success)
        {
            try
            {
                await _databaseProvisioner.MigrateAsync(Settings.Database);
                SetStatus("Bağlantı başarılı, veritabanı hazır.", DatabaseSetupStatusSeverity.Success);
                IsVerified = true;
                // Settings are written only after migration succeeds; a failed migration leaves
                // the stored settings unchanged.
                _settingsStore.Write(Settings);
                return false;
            }
            catch (Exception ex)
            {
                SetStatus($"Bağlantı başarılı ama migration uygulanamadı: {ex.Message}", DatabaseSetupStatusSeverity.Error);
                return false;
            }
        }

        // An unreachable server ends the test here with the provisioner's own message.
        if (!result.ServerReachable)
        {
            SetStatus(result.Message, DatabaseSetupStatusSeverity.Error);
            return false;
        }

        // The server answered but the database is missing, so the user is asked whether to create
        // it.
        if (!result.DatabaseExisted)
        {
            MessageDialogResult create = await _dialogService.ShowQuestionAsync(
                "CALRITIX BVAS",
                $"'{Settings.Database.DatabaseName}' veritabanı bulunamadı. Oluşturulsun mu?",
                "Oluştur",
                "Vazgeç");

            if (create != MessageDialogResult.Yes)
            {
                SetStatus($"'{Settings.Database.DatabaseName}' veritabanı oluşturulmadı.", DatabaseSetupStatusSeverity.Neutral);
                return false;
            }

            try
            {
                // An exception from either creation or the first migration falls into the catch
                // below.
                await _databaseProvisioner.CreateDatabaseAsync(Settings.Database);
                await _databaseProvisioner.MigrateAsync(Settings.Database);
            }
            catch
            {
                // Bazı sunucularda veritabanı oluşturma işlemi hemen kullanılabilir durum
                // bildirilmeden geri dönebilir; veritabanının ilgili sunucuda
                // erişilebilir hale gelmesini bekleyip bir kez daha denenir.
                await Task.Delay(3000);
                // Only the migration is retried, not the creation. If this second attempt throws,
                // the error is shown in the status and the database is not marked as verified.
                try
                {
                    await _databaseProvisioner.MigrateAsync(Settings.Database);
                }
                catch (Exception ex)
                {
                    SetStatus($"Veritabanı hazırlanamadı: {ex.Message}", DatabaseSetupStatusSeverity.Error);
                    return false;
                }
            }

            // This is the only path that returns true, which lets TestConnection go on to the
            // admin prompt.
            SetStatus($"'{Settings.Database.DatabaseName}' veritabanı oluşturuldu ve migration'lar uygulandı.", DatabaseSetupStatusSeverity.Success);
            IsVerified = true;
            _settingsStore.Write(Settings);
            return true;
        }

        // Reached when the server is reachable and the database existed, yet verification did not
        // succeed.
        SetStatus(result.Message, DatabaseSetupStatusSeverity.Error);
        return false;
    }

    private async Task CreateDefaultAdminIfNeededAsync()
    {
        try
        {
            long count = await _userRepository.GetUserCountAsync();
            // A database that already has users never triggers the prompt; only a count of zero
            // continues.
            if (count > 0)
            {
                return;
            }

            MessageDialogResult create = await _dialogService.ShowQuestionAsync(
                "CALRITIX BVAS",
                "Veritabanı ilk kez kurulduğu için henüz hiç kullanıcı yok.\n\nYönetici kullanıcısı oluşturulsun mu?",
                "Evet",
                "Hayır");

            if (create != MessageDialogResult.Yes)
            {
                SetStatus("Yönetici kullanıcısı oluşturulmadı. Giriş ekranında tekrar oluşturabilirsiniz.", DatabaseSetupStatusSeverity.Neutral);
                return;
            }

            // The result only changes the status text; a cancelled dialog leaves the same hint as
            // declining above.
            bool created = await _createAdminUserDialogService.ShowAsync();
            SetStatus(
                created ? "Yönetici kullanıcısı oluşturuldu. Giriş yapabilirsiniz." : "Yönetici kullanıcısı oluşturulmadı. Giriş ekranında tekrar oluşturabilirsiniz.",
                created ? DatabaseSetupStatusSeverity.Success : DatabaseSetupStatusSeverity.Neutral);
        }
        catch (Exception ex)
        {
            // Any failure in counting users, asking, or creating is shown as a warning dialog, and
            // the status from the test is kept.
            await _dialogService.ShowWarningAsync("CALRITIX BVAS", $"Yönetici kullanıcısı oluşturulamadı: {ex.Message}\n\nGiriş ekranında kullanıcı oluşturma adımını tekrar deneyebilirsiniz.");
        }
    }

    [RelayCommand(CanExecute = nameof(IsVerified))]
    private void Continue()
    {
        // The host decides what closing with true means; this class only signals it.
        CloseRequested?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel()
    {
        CloseRequested?.Invoke(false);
    }

    private List<string> GetValidationErrors()
    {
        var errors = new List<string>();

        // The checks run in form order, so the first missing field is the one reported by
        // TestConnection.
        if (Settings.Database.Provider == DatabaseProvider.None)
        {
            errors.Add("Veritabanı türü seçilmelidir.");
        }

        if (string.IsNullOrWhiteSpace(Settings.Database.ServerName))
        {
            errors.Add("Sunucu adı girilmelidir.");
        }

        if (string.IsNullOrWhiteSpace(Settings.Database.Port))
        {
            errors.Add("Port girilmelidir.");
        }

        if (string.IsNullOrWhiteSpace(Settings.Database.DatabaseName))
        {
            errors.Add("Veritabanı adı girilmelidir.");
        }

        // Credentials are required unless the provider is SQL Server with integrated security. For
        // example, PostgreSql with an empty user name and password gives two errors, and the user
        // name error is shown.
        if (Settings.Database.Provider != DatabaseProvider.SqlServer || !Settings.Database.UseIntegratedSecurity)
        {
            if (string.IsNullOrWhiteSpace(Settings.Database.UserName))
            {
                errors.Add("Kullanıcı adı girilmelidir.");
            }

            if (string.IsNullOrWhiteSpace(Settings.Database.Password))
            {
                errors.Add("Parola girilmelidir.");
            }
        }

        return errors;
    }
}
