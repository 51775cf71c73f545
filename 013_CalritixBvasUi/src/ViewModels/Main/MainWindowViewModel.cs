/*
 * Main window view model that mirrors the navigation service's current view, title and group into
 * bindable properties and tracks the signed-in user, the active company and the companies that
 * user may open. The constructor subscribes to change events from the navigation, user and company
 * services, seeds the user and company fields, starts a company-list load without awaiting it, and
 * then navigates to the "Companies" tag. Each user or company change reloads the list, and a
 * version counter drops results from loads that a newer one has overtaken. Commands cover
 * navigation, theme, profile, password, logout, exit and switching the active company.
 */
using System.Collections.ObjectModel;
using System.Windows.Controls;
using Calritix.Bvas.Core.Entities;
using Calritix.Bvas.Core.Interfaces;
using Calritix.Bvas.Core.Interfaces.Application;
using Calritix.Bvas.Core.Interfaces.Authentication;
using Calritix.Bvas.Core.Interfaces.Companies;
using Calritix.Bvas.Core.Interfaces.Persistence;
using Calritix.Bvas.Core.Interfaces.Theme;
using Calritix.Bvas.Ui.Dialogs;
using Calritix.Bvas.Ui.Services.Navigation;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Calritix.Platform.ActivationClient;

namespace Calritix.Bvas.Ui.ViewModels.Main;

public partial class MainWindowViewModel : ObservableObject
{
    private readonly IAuthenticationService _authenticationService;
    private readonly IApplicationService _applicationService;
    private readonly INavigationService _navigationService;
    private readonly IThemeManager _themeManager;
    private readonly IDialogService _dialogService;
    private readonly ICurrentUserService _currentUserService;
    private readonly IChangePasswordDialogService _changePasswordDialogService;
    private readonly ICurrentCompanyContext _companyContext;
    private readonly IUserCompanyRepository _userCompanyRepository;
    private readonly ICompanyPickerDialogService _companyPickerDialogService;
    /// <summary>
    /// Incremented by every refresh; a load applies its results only if no newer refresh began
    /// while it was awaiting.
    /// </summary>
    private int _refreshVersion;

    [ObservableProperty]
    private UserControl? currentView;

    [ObservableProperty]
    private string moduleTitle = "Calritix İş Uygulamaları - Birleşik Veri Aktarım Sistemi";

    [ObservableProperty]
    private string moduleSubtitle = string.Empty;

    [ObservableProperty]
    private string userName = string.Empty;

    [ObservableProperty]
    private bool isAdmin;

    public bool IsTenantAdmin { get; }

    [ObservableProperty]
    private string companyName = string.Empty;

    /// <summary>Kullanıcının erişebildiği şirket listesi (Şirketler ekranı + switcher).</summary>
    public ObservableCollection<Company> AccessibleCompanies { get; } = new();

    [ObservableProperty]
    private bool showCompanySwitcher;

    public MainWindowViewModel(
        INavigationService navigationService,
        IThemeManager themeManager,
        IAuthenticationService authenticationService,
        IApplicationService applicationService,
        IDialogService dialogService,
        ICurrentUserService currentUserService,
        IChangePasswordDialogService changePasswordDialogService,
        ICurrentCompanyContext companyContext,
        IUserCompanyRepository userCompanyRepository,
        ICompanyPickerDialogService companyPickerDialogService,
        IActivationRuntimeStateStore runtimeStateStore)
    {
        _navigationService = navigationService;
        _themeManager = themeManager;
        _authenticationService = authenticationService;
        _applicationService = applicationService;
        _dialogService = dialogService;
        _currentUserService = currentUserService;
        _changePasswordDialogService = changePasswordDialogService;
        _companyContext = companyContext;
        _userCompanyRepository = userCompanyRepository;
        _companyPickerDialogService = companyPickerDialogService;

        // Read once here: false when the store yields nothing, and never updated for the rest of
        // this view model's life.
        IsTenantAdmin = runtimeStateStore.TryRead()?.IsTenantAdmin ?? false;

        // Subscribing before the NavigateByTag call at the end lets this view model receive any
        // view change that call raises.
        _navigationService.CurrentViewChanged += OnCurrentViewChanged;
        _currentUserService.Changed += OnCurrentUserChanged;
        UserName = _currentUserService.UserName ?? string.Empty;
        IsAdmin = _currentUserService.IsAdmin;
        _companyContext.Changed += OnCompanyContextChanged;
        CompanyName = _companyContext.CompanyName ?? string.Empty;
        // Not awaited: the list is cleared synchronously, and the fill happens when the repository
        // call completes.
        _ = RefreshAccessibleCompaniesAsync();

        _navigationService.NavigateByTag("Companies");
    }

    private void OnCurrentUserChanged()
    {
        UserName = _currentUserService.UserName ?? string.Empty;
        IsAdmin = _currentUserService.IsAdmin;
        _ = RefreshAccessibleCompaniesAsync();
    }

    private void OnCompanyContextChanged()
    {
        CompanyName = _companyContext.CompanyName ?? string.Empty;
        _ = RefreshAccessibleCompaniesAsync();
    }

    private async Task RefreshAccessibleCompaniesAsync()
    {
        // Example: load A takes version 1 and awaits; a user change starts load B with version 2
        // and clears the list; when A resumes, 1 != 2, so A adds nothing and only B's companies
        // appear.
        var version = ++_refreshVersion;
        // Cleared and hidden up front, so the list is empty and the switcher hidden while loading
        // and whenever no user id above zero is set.
        AccessibleCompanies.Clear();
        ShowCompanySwitcher = false;
        if (_currentUserService.UserId <= 0)
            return;

        // Any failure from the repository is swallowed, leaving the list empty and the switcher
        // hidden.
        try
        {
            var list = await _userCompanyRepository.GetCompaniesForUserAsync(_currentUserService.UserId);
            if (version != _refreshVersion)
                return;
            foreach (var c in list)
                AccessibleCompanies.Add(c);
            // One company shows no switcher; two or more show it.
            ShowCompanySwitcher = AccessibleCompanies.Count > 1;
        }
        catch
        {
            /* sessiz */
        }
    }

    [RelayCommand]
    private async Task SwitchCompanyAsync()
    {
        // Same two-company threshold as the switcher's visibility, so the command does nothing
        // when the switcher would be hidden.
        if (AccessibleCompanies.Count < 2)
            return;

        // Null when the active company is not in the list; the picker then receives no
        // preselection.
        var current = AccessibleCompanies.FirstOrDefault(c => c.Id == _companyContext.CompanyId);
        var picked = await _companyPickerDialogService.ShowAsync(
            AccessibleCompanies,
            current,
            allowCancel: true);

        // null = Vazgeç; seçim yoksa ya da aynı şirket seçildiyse hiçbir şey yapma
        if (picked is null || picked.Id == _companyContext.CompanyId)
            return;

        // The context is updated before re-navigating, so the reopened screen is built after the
        // company change.
        _companyContext.SetCurrentCompany(picked.Id, picked.CompanyName);
        // Şirkete bağlı modül ekranını yeni şirketle yeniden aç: current view tag'ini koru
        var tag = _navigationService.CurrentTag;
        if (tag is not null)
            _navigationService.NavigateByTag(tag);
    }

    private void OnCurrentViewChanged(object? sender, EventArgs e)
    {
        // All three values are copied together, so the header and content change in one event.
        CurrentView = _navigationService.CurrentView;
        ModuleTitle = _navigationService.CurrentTitle;
        ModuleSubtitle = _navigationService.CurrentGroup;
    }

    [RelayCommand]
    private void Navigate(string tag)
    {
        // Blank or whitespace-only tags are ignored rather than passed to the navigation service.
        if (string.IsNullOrWhiteSpace(tag))
            return;

        _navigationService.NavigateByTag(tag);
    }

    [RelayCommand]
    private void ToggleTheme()
    {
        _themeManager.Toggle();
    }

    [RelayCommand]
    private async Task OpenProfile()
    {
        // Falls back to a not-found message when no user name is set.
        await _dialogService.ShowInformationAsync(
            "Profil",
            string.IsNullOrWhiteSpace(UserName)
                ? "Oturum açan kullanıcı bulunamadı."
                : $"Kullanıcı adı: {UserName}");
    }

    [RelayCommand]
    private async Task ChangePassword()
    {
        await _changePasswordDialogService.ShowAsync();
    }

    [RelayCommand]
    private async Task Logout()
    {
        var result = await _dialogService.ShowQuestionAsync(
            "CALRITIX BVAS",
            "Oturum kapatılsın mı?",
            "Oturumu Kapat",
            "Vazgeç");

        // Any answer other than Yes, including the cancel button, keeps the session open.
        if (result != MessageDialogResult.Yes)
            return;

        // Logout finishes before the login flow restarts.
        await _authenticationService.LogoutAsync();
        await _applicationService.RestartLoginAsync();
    }

    [RelayCommand]
    private void Exit()
    {
        // When no main window is set, the null-conditional call does nothing.
        System.Windows.Application.Current.MainWindow?.Close();
    }
}
