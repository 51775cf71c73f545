/*
 * Drives the login window. At construction it restores the remembered user name, and every change
 * to UserName reloads the companies that user can access into the selector. Login then
 * authenticates, asks the platform validation client whether this installation may sign in, and
 * resolves one accessible company into the current-company context. Any refusal after
 * authentication logs the user out again before returning. SelectedCompany links the two paths:
 * the lookup preselects a company, and resolution prefers it. LoginSucceeded and CloseRequested
 * tell the window what to do.
 */
using System.Collections.ObjectModel;
using Calritix.Bvas.Core.Entities;
using Calritix.Bvas.Core.Interfaces.Companies;
using Calritix.Bvas.Core.Interfaces.Authentication;
using Calritix.Bvas.Core.Interfaces.Persistence;
using Calritix.Bvas.Core.Interfaces.Settings;
using Calritix.Bvas.Ui.Dialogs;
using Calritix.Platform.ActivationClient;
using Calritix.Platform.Common.Activation;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Calritix.Bvas.Ui.ViewModels.Login;

public partial class LoginViewModel : ObservableObject
{
    private readonly IAuthenticationService _authenticationService;
    private readonly IApplicationSettingsStore _settingsStore;
    private readonly IUserRepository _userRepository;
    private readonly IDialogService _dialogService;
    private readonly ICreateAdminUserDialogService _createAdminUserDialogService;
    private readonly IPlatformValidationClient _validationClient;
    private readonly Platform.Activation.Ui.ICurrentTenantIdProvider _tenantIdProvider;
    private readonly IMachineFingerprintProvider _fingerprintProvider;
    private readonly Bvas.Ui.Activation.BvsaProvisioningSettingsReader _provisioningReader;
    private readonly ICurrentUserService _currentUserService;
    private readonly IUserCompanyRepository _userCompanyRepository;
    private readonly ICompanyRepository _companyRepository;
    private readonly ICurrentCompanyContext _companyContext;
    private readonly IServiceActivationInfoStore _serviceActivationInfoStore;
    private readonly IForgotPasswordDialogService _forgotPasswordDialogService;
    /// <summary>
    /// Incremented by each user-name lookup. A lookup whose captured value no longer matches has
    /// been overtaken by newer typing and discards its results.
    /// </summary>
    private int _companyLookupSequence;

    /// <summary>
    /// Raised only after authentication, the platform check and company resolution all pass and
    /// settings are saved.
    /// </summary>
    public event Action? LoginSucceeded;

    public event Action? CloseRequested;

    [ObservableProperty]
    public partial string UserName { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string Password { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool RememberMe { get; set; }

    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    [ObservableProperty]
    public partial string Version { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string Status { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool ShowDevelopmentButton { get; set; }

    // Login --- sirket secim
    public ObservableCollection<Company> Companies { get; } = new();

    [ObservableProperty]
    public partial Company? SelectedCompany { get; set; }

    [ObservableProperty]
    public partial bool ShowCompanySelector { get; set; }

    [ObservableProperty]
    public partial bool HasCompanyWarning { get; set; }

    [ObservableProperty]
    public partial string CompanyWarningMessage { get; set; } = string.Empty;

    public LoginViewModel(IAuthenticationService authenticationService,
                          IApplicationSettingsStore settingsStore,
                          IUserRepository userRepository,
                          IDialogService dialogService,
                          ICreateAdminUserDialogService createAdminUserDialogService,
                          IPlatformValidationClient validationClient,
                          Platform.Activation.Ui.ICurrentTenantIdProvider tenantIdProvider,
                          IMachineFingerprintProvider fingerprintProvider,
                          Bvas.Ui.Activation.BvsaProvisioningSettingsReader provisioningReader,
                          ICurrentUserService currentUserService,
                          IUserCompanyRepository userCompanyRepository,
                          ICompanyRepository companyRepository,
                          ICurrentCompanyContext companyContext,
                          IServiceActivationInfoStore serviceActivationInfoStore,
                          IForgotPasswordDialogService forgotPasswordDialogService)
    {
        _authenticationService = authenticationService;
        _settingsStore = settingsStore;
        _userRepository = userRepository;
        _dialogService = dialogService;
        _createAdminUserDialogService = createAdminUserDialogService;
        _validationClient = validationClient;
        _tenantIdProvider = tenantIdProvider;
        _fingerprintProvider = fingerprintProvider;
        _provisioningReader = provisioningReader;
        _currentUserService = currentUserService;
        _userCompanyRepository = userCompanyRepository;
        _companyRepository = companyRepository;
        _companyContext = companyContext;
        _serviceActivationInfoStore = serviceActivationInfoStore;
        _forgotPasswordDialogService = forgotPasswordDialogService;
        // Must run after every field is assigned. Restoring UserName fires OnUserNameChanged,
        // which starts a company lookup through the repositories during construction.
        LoadSettings();
        Version = $"Version {typeof(LoginViewModel).Assembly.GetName().Version}";
        ShowDevelopmentButton = false;
        Status = "Kullanıcı adı ve şifrenizi giriniz.";
    }

    /// <summary>
    /// The task is discarded, so each edit starts its own lookup. The sequence counter ensures only
    /// the latest one writes to the selector.
    /// </summary>
    partial void OnUserNameChanged(string value) => _ = LoadCompaniesForUserNameAsync(value);

    private async Task LoadCompaniesForUserNameAsync(string? userName)
    {
        // The reset happens before the first await. The selector therefore empties at once on
        // every edit, including when the name is blanked.
        var sequence = ++_companyLookupSequence;
        Companies.Clear();
        SelectedCompany = null;
        ShowCompanySelector = false;
        HasCompanyWarning = false;
        CompanyWarningMessage = string.Empty;
        if (string.IsNullOrWhiteSpace(userName)) return;

        User? user;
        IReadOnlyList<Company> accessibleCompanies;
        try
        {
            user = await _userRepository.FindByUserNameAsync(userName.Trim());
            // An unknown or inactive user leaves the selector hidden without a warning. The
            // sequence check here skips the second query once a newer lookup has started.
            if (user is null || !user.IsActive || sequence != _companyLookupSequence) return;

            accessibleCompanies = await _userCompanyRepository.GetCompaniesForUserAsync(user.Id);
        }
        catch
        {
            // A repository failure simply leaves the selector hidden and the warning cleared.
            return;
        }
        // Checked again after the second await. Example: typing "ad" captures 1 and then "adm"
        // captures 2. When the "ad" lookup finishes, 1 != 2, so it returns without touching
        // Companies.
        if (sequence != _companyLookupSequence) return;

        // The user name resolved but doesn't belong to any accessible company.
        // Surface a warning instead of leaving the company selector empty.
        if (accessibleCompanies.Count == 0)
        {
            HasCompanyWarning = true;
            CompanyWarningMessage = "Bu kullanıcının erişebildiği hiçbir şirket bulunamadı. Yöneticinizle iletişime geçin.";
            return;
        }

        foreach (var c in accessibleCompanies) Companies.Add(c);
        ShowCompanySelector = true;
        // Preselects the first company. ResolveCompanyForCurrentUserAsync keeps this choice if it
        // is still accessible at login.
        SelectedCompany = accessibleCompanies[0];
    }

    public async Task CheckForFirstRunAsync()
    {
        try
        {
            await EnsureAdminUserExistsIfNeededAsync();
        }
        catch
        {
        }
    }

    private async Task<bool> EnsureAdminUserExistsIfNeededAsync()
    {
        // The first-run prompt appears only when the user table is empty. Any existing user skips
        // it and returns false.
        var userCount = await _userRepository.GetUserCountAsync();
        if (userCount > 0)
            return false;

        var confirmCreate = await _dialogService.ShowQuestionAsync(
            "İlk Kurulum",
            "Sistemde hiç kullanıcı bulunamadı.\n\nYönetici kullanıcısı oluşturulsun mu?",
            "Evet",
            "Hayır");

        // Any answer other than Yes raises CloseRequested instead of continuing with admin
        // creation.
        if (confirmCreate != MessageDialogResult.Yes)
        {
            CloseRequested?.Invoke();
            return false;
        }

        var created = await _createAdminUserDialogService.ShowAsync();
        // The status tells a created admin apart from a cancelled creation dialog.
        Status = created ? "Yönetici kullanıcısı oluşturuldu. Giriş yapabilirsiniz." : "Kullanıcı adı ve şifrenizi giriniz.";
        return created;
    }

    /// <summary>
    /// Reads the user id from _currentUserService, so it only works after authentication has
    /// succeeded. It returns false after logging out whenever no single company can be chosen.
    /// </summary>
    private async Task<bool> ResolveCompanyForCurrentUserAsync(bool autoPickFirstCompany = false)
    {
        var accessibleCompanies = await _userCompanyRepository.GetCompaniesForUserAsync(_currentUserService.UserId);
        if (accessibleCompanies.Count == 0)
        {
            // Auto-linking is tried only when the user has no company assignments at all. A user
            // whose assignments exist but yield no accessible company is not relinked.
            var hasAnyAssignment = (await _userCompanyRepository.GetCompanyIdsForUserAsync(_currentUserService.UserId)).Count > 0;
            if (!hasAnyAssignment)
            {
                var firstActiveCompany = (await _companyRepository.GetAllAsync())
                    .FirstOrDefault(c => c.IsActive);

                if (firstActiveCompany is not null)
                {
                    // Links unassigned users to the first active company found, then queries again
                    // so the new link is counted.
                    await _userCompanyRepository.LinkUnassignedUsersAsync(firstActiveCompany.Id);
                    accessibleCompanies = await _userCompanyRepository.GetCompaniesForUserAsync(_currentUserService.UserId);
                }
            }
        }

        if (accessibleCompanies.Count == 0)
        {
            Status = "Bu kullanıcının erişebildiği hiçbir şirket bulunamadı. Yöneticinizle iletişime geçin.";
            // Authentication already succeeded at this point, so the session is ended before
            // reporting that no company is accessible.
            await _authenticationService.LogoutAsync();
            return false;
        }

        // Choice order: a still-accessible SelectedCompany comes first. Next is the first company
        // when autoPickFirstCompany is set or exactly one is accessible; otherwise null. Example:
        // two accessible companies, no selection and the default false gives null, so the user is
        // asked to pick.
        var companyToUse = SelectedCompany is not null
            && accessibleCompanies.Any(c => c.Id == SelectedCompany.Id)
                ? accessibleCompanies.First(c => c.Id == SelectedCompany.Id)
                : (autoPickFirstCompany || accessibleCompanies.Count == 1
                    ? accessibleCompanies[0]
                    : null);

        if (companyToUse is null)
        {
            Status = "Lütfen giriş yapmadan önce yukarıdan bir şirket seçin.";
            await _authenticationService.LogoutAsync();
            return false;
        }

        // This is the only path that sets the current company. Every other outcome has logged out.
        _companyContext.SetCurrentCompany(companyToUse.Id, companyToUse.CompanyName);
        return true;
    }

    /// <summary>
    /// Signs in with the typed name and password, makes the chosen (or only) company current,
    /// stores the remember-me choice and tells the window the sign-in succeeded.
    /// </summary>
    [RelayCommand]
    private async Task LoginAsync()
    {
        // Ignores repeated invocations while a login is still awaiting.
        if (IsBusy) return;
        // The user name must be non-blank and is trimmed before use. The password is only checked
        // for emptiness and is passed through unchanged.
        if (string.IsNullOrWhiteSpace(UserName) || string.IsNullOrEmpty(Password))
        {
            Status = "Kullanıcı adı ve şifre zorunludur.";
            return;
        }

        IsBusy = true;
        Status = "Giriş yapılıyor...";
        try
        {
            if (!await _authenticationService.LoginAsync(UserName.Trim(), Password))
            {
                Status = "Kullanıcı adı veya şifre hatalı ya da kullanıcı pasif.";
                return;
            }

            // The property pattern binds the refusal message only when GetPlatformRefusalAsync
            // returns a non-null string.
            if (await GetPlatformRefusalAsync() is { } refusal)
            {
                Status = refusal;
                await _authenticationService.LogoutAsync();
                return;
            }

            if (!await ResolveCompanyForCurrentUserAsync())
                return;

            // Remember-me settings are written only after every check has passed.
            SaveSettings();
            LoginSucceeded?.Invoke();
        }
        catch (Exception ex)
        {
            // Exceptions from authentication, validation or company resolution end up here as a
            // status message.
            Status = "Giriş yapılamadı: " + ex.Message;
        }
        finally
        {
            // Runs on every exit, including the early returns, so the command becomes usable
            // again.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Asks the platform whether this installation may sign in; returns the platform's message when
    /// it refuses. An unreachable platform does not stop the sign-in: the kill-switch check at start
    /// and every hour applies the policy to connection failures.
    /// </summary>
    private async Task<string?> GetPlatformRefusalAsync()
    {
        // A missing or blank product code falls back to the reader's DefaultProductCode. A missing
        // tenant id is sent as Guid.Empty, and missing activation info sends null email and
        // subscription.
        var productCode = _provisioningReader.TryReadGeneralSettings()?.ProductCode;
        var activation = _serviceActivationInfoStore.TryRead();
        var request = new PlatformValidationRequest(
            string.IsNullOrWhiteSpace(productCode) ? Bvas.Ui.Activation.BvsaProvisioningSettingsReader.DefaultProductCode : productCode,
            _tenantIdProvider.TryGetCurrentTenantId() ?? Guid.Empty,
            _fingerprintProvider.GetFingerprint(),
            activation?.ActivatedUserEmail,
            activation?.SubscriptionId);
        try
        {
            var result = await _validationClient.ValidateAsync(request);
            // A refusal without a server message gets a fixed fallback text, so the caller always
            // receives a non-null refusal.
            return result.IsValid ? null : result.Message ?? "Sunucu lisansı geçersiz olarak işaretledi.";
        }
        catch (Exception ex) when (KillSwitchEnforcer.IsConnectivityFailure(ex))
        {
            return null;
        }
    }

    [RelayCommand]
    private async Task DevelopmentModeAsync()
    {
        await Task.CompletedTask;
    }

    [RelayCommand]
    private void Exit() => CloseRequested?.Invoke();

    [RelayCommand]
    private async Task ForgotPasswordAsync()
    {
        var resetUserName = await _forgotPasswordDialogService.ShowAsync();
        if (!string.IsNullOrWhiteSpace(resetUserName))
        {
            // Setting UserName here triggers the company lookup for the returned name.
            UserName = resetUserName;
        }
    }

    private void LoadSettings()
    {
        var settings = _settingsStore.Read();
        RememberMe = settings.RememberMe;
        // The saved name is restored only when remember-me was on, so RememberMe must be assigned
        // first.
        if (RememberMe)
        {
            UserName = settings.LastUserName;
        }
    }

    private void SaveSettings()
    {
        // Read-modify-write: aksi halde diger ayarlar sessizce kaybolur.
        var current = _settingsStore.Read();
        current.RememberMe = RememberMe;
        // Turning remember-me off clears the stored name, so the next start does not prefill it.
        // The name is stored untrimmed.
        current.LastUserName = RememberMe ? UserName : string.Empty;
        _settingsStore.Write(current);
    }
}
