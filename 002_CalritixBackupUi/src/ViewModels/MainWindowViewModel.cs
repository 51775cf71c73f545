/*
 * Drives the main window's navigation. Each Navigate command passes one of the injected page view
 * models or controls to SetPage, which sets CurrentViewModel, the title, the subtitle and the
 * title-bar items; the async pages then reload their data. UpdateSubscriptionExpiredState flips
 * one flag that disables most navigation commands and can redirect to the backup explorer, and
 * UpdatePlatformMaintenanceBanner drives a separate banner. Opening the explorer first fetches the
 * service configuration and may ask for an access password, caching whether one is set so a later
 * unreachable service can still be handled. RefreshCommand dispatches on the current page's type,
 * and theme and close requests are raised as events for the view to handle.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Calritix.Backup.Ui.Views;
using Calritix.Platform.Common.Mvvm;
using Calritix.Platform.Membership.Ui;
using Calritix.Platform.TenantUsers.Ui;
using Calritix.Backup.Application.ServiceControl;
using Calritix.Backup.Shared.Configuration;
using Calritix.Backup.Shared.Security;
using Calritix.Backup.Ui.Shell;
using Calritix.Platform.ActivationClient;
using Calritix.Platform.MessageBox.Ui;

namespace Calritix.Backup.Ui.ViewModels;

public sealed class MainWindowViewModel : ViewModelBase
{
    private readonly DashboardViewModel dashboard;
    private readonly BackupJobsViewModel backupJobs;
    private readonly DatabaseSourcesViewModel databaseSources;
    private readonly FileSourcesViewModel fileSources;
    private readonly StorageTargetsViewModel storageTargets;
    private readonly BackupExplorerViewModel backupExplorer;
    private readonly SettingsView settingsView;
    private readonly AboutView aboutView;
    private readonly MembershipControl membershipControl;
    private readonly TenantUsersControl tenantUsersControl;
    private readonly IBackupServiceControlClient serviceControlClient;
    private readonly IConfigurationEditorDialogService dialogService;
    /// <summary>
    /// Starts as the dashboard without going through SetPage, so the initial title, subtitle and
    /// header items come from the field defaults and the constructor, which match what
    /// NavigateDashboardAsync sets.
    /// </summary>
    private object currentViewModel;
    private bool isPlatformMaintenanceBannerVisible;
    /// <summary>
    /// Backing field for IsSubscriptionExpired. Only UpdateSubscriptionExpiredState writes it,
    /// because that method also raises the change notification and the CanExecuteChanged events the
    /// command predicates depend on.
    /// </summary>
    private bool isSubscriptionExpired;
    private bool isSubscriptionExpiredBannerVisible;
    private string pageTitle = "Chrono Backup";
    private string pageSubtitle = "Servis, işler ve hedefler";
    private string platformMaintenanceBannerText = string.Empty;
    private string subscriptionExpiredBannerText = string.Empty;
    private readonly TitleBarCommandItem refreshTitleBarItem;
    /// <summary>
    /// Three states: null until a configuration read succeeds, then true or false for whether an
    /// explorer access password was set at the last successful read. It decides whether the
    /// explorer may open while the service is unreachable.
    /// </summary>
    private bool? lastKnownExplorerAccessPasswordConfigured;
    private IReadOnlyList<TitleBarCommandItem> windowHeaderItems = System.Array.Empty<TitleBarCommandItem>();

    public MainWindowViewModel(
        DashboardViewModel dashboard,
        BackupJobsViewModel backupJobs,
        DatabaseSourcesViewModel databaseSources,
        FileSourcesViewModel fileSources,
        StorageTargetsViewModel storageTargets,
        BackupExplorerViewModel backupExplorer,
        SettingsView settingsView,
        AboutView aboutView,
        Func<MembershipControl> membershipControlFactory,
        Func<TenantUsersControl> tenantUsersControlFactory,
        IBackupServiceControlClient serviceControlClient,
        IConfigurationEditorDialogService dialogService,
        IActivationRuntimeStateStore runtimeStateStore,
        IBusyOverlayService busyOverlay)
    {
        this.dashboard = dashboard;
        this.backupJobs = backupJobs;
        this.databaseSources = databaseSources;
        this.fileSources = fileSources;
        this.storageTargets = storageTargets;
        this.backupExplorer = backupExplorer;
        this.settingsView = settingsView;
        this.aboutView = aboutView;
        // Each factory is called once, so the membership and tenant-user controls are single
        // instances that live as long as this view model. The ReferenceEquals check in
        // UpdateSubscriptionExpiredState relies on that identity.
        membershipControl = membershipControlFactory();
        tenantUsersControl = tenantUsersControlFactory();
        this.serviceControlClient = serviceControlClient;
        this.dialogService = dialogService;
        BusyOverlay = busyOverlay;
        // Read once at construction, and a null result from the store makes the user a non-admin.
        // Later changes to the stored state are not picked up.
        IsTenantAdmin = runtimeStateStore.TryRead()?.IsTenantAdmin ?? false;
        currentViewModel = dashboard;

        // The CanExecute lambdas read the field on each query, but the UI only re-queries them
        // after UpdateSubscriptionExpiredState raises CanExecuteChanged.
        NavigateDashboardCommand = new AsyncRelayCommand(_ => NavigateDashboardAsync(), () => !isSubscriptionExpired);
        NavigateBackupJobsCommand = new AsyncRelayCommand(_ => NavigateBackupJobsAsync(), () => !isSubscriptionExpired);
        NavigateDatabaseSourcesCommand = new AsyncRelayCommand(_ => NavigateDatabaseSourcesAsync(), () => !isSubscriptionExpired);
        NavigateFileSourcesCommand = new AsyncRelayCommand(_ => NavigateFileSourcesAsync(), () => !isSubscriptionExpired);
        NavigateStorageTargetsCommand = new AsyncRelayCommand(_ => NavigateStorageTargetsAsync(), () => !isSubscriptionExpired);
        // Explorer, deleted backups, settings, about and membership have no CanExecute, so they
        // stay usable after the subscription expires. Both explorer commands share
        // NavigateBackupExplorerAsync and differ only in heldMode.
        NavigateBackupExplorerCommand = new AsyncRelayCommand(_ => NavigateBackupExplorerAsync());
        NavigateDeletedBackupsCommand = new AsyncRelayCommand(_ => NavigateBackupExplorerAsync(heldMode: true));
        NavigateSettingsCommand = new RelayCommand(NavigateSettings);
        NavigateAboutCommand = new RelayCommand(NavigateAbout);
        NavigateMembershipCommand = new RelayCommand(NavigateMembership);
        NavigateTenantUsersCommand = new RelayCommand(
            NavigateTenantUsers,
            () => !isSubscriptionExpired);
        // RefreshCurrentAsync receives the command's cancellation token and passes it to the page
        // refresh.
        RefreshCommand = new AsyncRelayCommand(RefreshCurrentAsync);
        refreshTitleBarItem = new TitleBarCommandItem("\ue72c", "Yenile", RefreshCommand);
        // These reuse the dashboard's command instances, so they act through the dashboard view
        // model whichever page is shown.
        RunNowCommand = dashboard.RunNowCommand;
        StartWindowsServiceCommand = dashboard.StartWindowsServiceCommand;
        StopWindowsServiceCommand = dashboard.StopWindowsServiceCommand;
        // The view model only raises these events; the subscriber decides how the theme changes or
        // the window closes.
        ToggleThemeCommand = new RelayCommand(() => ThemeRequested?.Invoke(this, System.EventArgs.Empty));
        CloseWindowCommand = new RelayCommand(() => CloseWindowRequested?.Invoke(this, System.EventArgs.Empty));
        windowHeaderItems = new[] { refreshTitleBarItem };
    }

    public event System.EventHandler ThemeRequested;

    public event System.EventHandler CloseWindowRequested;

    public ICommand NavigateDashboardCommand { get; }

    public ICommand NavigateBackupJobsCommand { get; }

    public ICommand NavigateDatabaseSourcesCommand { get; }

    public ICommand NavigateFileSourcesCommand { get; }

    public ICommand NavigateStorageTargetsCommand { get; }

    public ICommand NavigateBackupExplorerCommand { get; }

    public ICommand NavigateDeletedBackupsCommand { get; }

    public ICommand NavigateSettingsCommand { get; }

    public ICommand NavigateAboutCommand { get; }

    public ICommand NavigateMembershipCommand { get; }

    public ICommand NavigateTenantUsersCommand { get; }

    /// <summary>Oturum açan kullanıcı kiracı yöneticisi mi.</summary>
    public bool IsTenantAdmin { get; }

    public IBusyOverlayService BusyOverlay { get; }

    public ICommand RefreshCommand { get; }

    public ICommand RunNowCommand { get; }

    public ICommand StartWindowsServiceCommand { get; }

    public ICommand StopWindowsServiceCommand { get; }

    public ICommand ToggleThemeCommand { get; }

    public ICommand CloseWindowCommand { get; }

    public IReadOnlyList<TitleBarCommandItem> WindowHeaderItems
    {
        get => windowHeaderItems;
        private set => SetProperty(ref windowHeaderItems, value);
    }

    public object CurrentViewModel
    {
        get => currentViewModel;
        private set => SetProperty(ref currentViewModel, value);
    }

    public string PageTitle
    {
        get => pageTitle;
        private set => SetProperty(ref pageTitle, value);
    }

    public string PageSubtitle
    {
        get => pageSubtitle;
        private set => SetProperty(ref pageSubtitle, value);
    }

    public bool IsPlatformMaintenanceBannerVisible
    {
        get => isPlatformMaintenanceBannerVisible;
        private set => SetProperty(ref isPlatformMaintenanceBannerVisible, value);
    }

    public string PlatformMaintenanceBannerText
    {
        get => platformMaintenanceBannerText;
        private set => SetProperty(ref platformMaintenanceBannerText, value);
    }

    /// <summary>
    /// Platform bakım banner'ını günceller.
    /// <paramref name="scheduledAtUtc"/> null ise bakım tarihi "bilinmiyor" olarak gösterilir.
    /// </summary>
    public void UpdatePlatformMaintenanceBanner(bool isActive, DateTimeOffset? scheduledAtUtc, string message)
    {
        // Visibility always follows isActive. On deactivation the method returns before touching
        // the text, so the previous text stays and is just hidden.
        IsPlatformMaintenanceBannerVisible = isActive;
        if (!isActive)
        {
            return;
        }

        // A null, empty or whitespace-only message falls back to a fixed default label.
        var label = string.IsNullOrWhiteSpace(message) ? "Planlanmış platform bakımı" : message;
        // A known time is converted from its offset to the machine's local time and shown as
        // day.month.year hours:minutes. A null time gets a fixed "unknown" word instead.
        var scheduledLabel = scheduledAtUtc.HasValue
            ? scheduledAtUtc.Value.LocalDateTime.ToString("dd.MM.yyyy HH:mm")
            : "bilinmiyor";
        PlatformMaintenanceBannerText =
            $"{label} — planlanan bakım tarihi: {scheduledLabel}. Bu tarihe kadar yeni yedekleme talepleri durdurulacak (devam eden bir yedekleme etkilenmez).";
    }

    public void UpdateSubscriptionExpiredState(bool isExpired)
    {
        // Returning early on an unchanged value skips all notifications and keeps repeated
        // identical updates from triggering the redirect below again.
        if (isSubscriptionExpired == isExpired)
        {
            return;
        }

        isSubscriptionExpired = isExpired;
        // IsSubscriptionExpired is a getter-only computed property, so its change notification is
        // raised by hand before the banner properties update.
        OnPropertyChanged(nameof(IsSubscriptionExpired));
        IsSubscriptionExpiredBannerVisible = isExpired;
        // The banner text is cleared when the subscription is active again, alongside hiding the
        // banner.
        SubscriptionExpiredBannerText = isExpired
            ? "Aboneliğinizin süresi doldu. Yeni yedekleme alınamıyor; verileriniz saklama süresi boyunca Yedek Gezgini'nden erişilebilir durumda. Lütfen Üyelik'ten aboneliğinizi yenileyin."
            : string.Empty;

        ((AsyncRelayCommand)NavigateDashboardCommand).RaiseCanExecuteChanged();
        ((AsyncRelayCommand)NavigateBackupJobsCommand).RaiseCanExecuteChanged();
        ((AsyncRelayCommand)NavigateDatabaseSourcesCommand).RaiseCanExecuteChanged();
        ((AsyncRelayCommand)NavigateFileSourcesCommand).RaiseCanExecuteChanged();
        ((AsyncRelayCommand)NavigateStorageTargetsCommand).RaiseCanExecuteChanged();
        ((RelayCommand)NavigateTenantUsersCommand).RaiseCanExecuteChanged();

        // On expiry, the window moves to the explorer from the dashboard, jobs, sources, targets
        // and tenant-user pages. The explorer itself, settings, about and membership are left as
        // they are. The navigation task is discarded, so this method returns before it finishes,
        // including any password prompt.
        if (isExpired
            && CurrentViewModel is not BackupExplorerViewModel
            && !ReferenceEquals(CurrentViewModel, settingsView)
            && !ReferenceEquals(CurrentViewModel, aboutView)
            && !ReferenceEquals(CurrentViewModel, membershipControl))
        {
            _ = NavigateBackupExplorerAsync();
        }
    }

    public bool IsSubscriptionExpired => isSubscriptionExpired;

    public bool IsSubscriptionExpiredBannerVisible
    {
        get => isSubscriptionExpiredBannerVisible;
        private set => SetProperty(ref isSubscriptionExpiredBannerVisible, value);
    }

    public string SubscriptionExpiredBannerText
    {
        get => subscriptionExpiredBannerText;
        private set => SetProperty(ref subscriptionExpiredBannerText, value);
    }

    public Task InitializeAsync()
    {
        // The flag starts false, so the explorer is chosen here only if
        // UpdateSubscriptionExpiredState(true) ran before this call.
        return isSubscriptionExpired
            ? NavigateBackupExplorerAsync()
            : NavigateDashboardAsync();
    }

    private async Task NavigateDashboardAsync()
    {
        SetPage(dashboard, "Chrono Backup", "Servis, işler ve hedefler");
        // ConfigureAwait(true) resumes on the captured UI context, so anything that runs after the
        // await stays on the dispatcher thread. The same pattern is used by every await in this
        // class.
        await dashboard.RefreshAsync().ConfigureAwait(true);
    }

    private void NavigateSettings()
    {
        SetPage(settingsView, "Ayarlar", "Veritabanı, hedef, zamanlama ve e-posta ayarları");
    }

    private void NavigateAbout()
    {
        SetPage(aboutView, "Hakkında", "Sürüm ve uygulama bilgileri");
    }

    private void NavigateMembership()
    {
        SetPage(membershipControl, "Üyelik / Abonelik Yönetimi", "Abonelikleriniz, kapasite ve ödeme");
    }

    private void NavigateTenantUsers()
    {
        SetPage(tenantUsersControl, "Kullanıcılar", "Kiracı kullanıcıları, yetki ve durum yönetimi");
    }

    private async Task NavigateBackupJobsAsync()
    {
        SetPage(backupJobs, "Yedekleme İşleri", "Aktif işler, zamanlama ve çalıştırılabilirlik");
        await backupJobs.RefreshAsync().ConfigureAwait(true);
    }

    private async Task NavigateDatabaseSourcesAsync()
    {
        SetPage(databaseSources, "Veritabanları (Kaynak)", "Yedeklenecek veritabanı kaynakları");
        await databaseSources.RefreshAsync().ConfigureAwait(true);
    }

    private async Task NavigateFileSourcesAsync()
    {
        SetPage(fileSources, "Dosyalar (Kaynak)", "Yedeklenecek klasör ve dosya setleri");
        await fileSources.RefreshAsync().ConfigureAwait(true);
    }

    private async Task NavigateStorageTargetsAsync()
    {
        SetPage(storageTargets, "Hedefler", "Local, ağ, S3 uyumlu ve cloud hedefleri");
        await storageTargets.RefreshAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Gates the explorer on the service configuration. An unreachable service blocks opening
    /// unless the last successful read showed no password. A configured password must be verified.
    /// Once past the gate, the method sets the mode, shows the page and runs a search.
    /// </summary>
    private async Task NavigateBackupExplorerAsync(bool heldMode = false)
    {
        // A null configuration is treated as the service being unreachable.
        var configuration = await serviceControlClient.GetConfigurationAsync().ConfigureAwait(true);
        if (configuration == null)
        {
            // Example: if the last successful read showed no password (false), the explorer opens
            // anyway with the service marked unreachable. If no read has succeeded yet (null), or
            // the last one showed a password (true), a warning is shown and the page does not
            // change.
            if (lastKnownExplorerAccessPasswordConfigured != false)
            {
                var message = "Yedek Gezgini açılamadı: Yedekleme servisine ulaşılamıyor, bu yüzden erişim ayarları (parola dahil) doğrulanamıyor. Lütfen servisin çalıştığından emin olup tekrar deneyin.";
                // The technical detail is appended on its own paragraph only when the client
                // reports a non-blank one.
                var detail = serviceControlClient.LastConnectionFailureDetail;
                if (!string.IsNullOrWhiteSpace(detail))
                {
                    message += "\n\nTeknik detay: " + detail;
                }

                AppMessageBox.Show(message, "Chrono Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
        else
        {
            // Every successful read refreshes the cached flag, so a password added or removed in
            // the service takes effect on the next visit.
            lastKnownExplorerAccessPasswordConfigured = BackupPasswordHasher.IsConfigured(configuration.Security.ExplorerAccess);
            // When VerifyPassword returns false, the method returns without changing the page,
            // mode or search.
            if (lastKnownExplorerAccessPasswordConfigured == true
                && !dialogService.VerifyPassword(
                configuration.Security.ExplorerAccess,
                "Yedek Gezgini",
                "Yedek Gezgini'ni açmak için erişim parolasını girin."))
            {
                return;
            }
        }

        // Held mode is set before the page is shown and searched, so the first search runs in the
        // requested mode and the title and subtitle match it.
        backupExplorer.SetHeldMode(heldMode);
        SetPage(backupExplorer, heldMode ? "Silinmis Yedekler" : "Yedek Gezgini", heldMode ? "Saklama suresi dolmus, kalici silinmeden once bekleyen yedekler" : "Yedek arşivi, hedefler ve object key görünümü");
        // This is false only when the unreachable-service path above was allowed through.
        backupExplorer.SetServiceReachable(configuration != null);
        await backupExplorer.SearchAsync().ConfigureAwait(true);
    }

    private async Task RefreshCurrentAsync(CancellationToken cancellationToken)
    {
        // Pages without a case here (settings, about, membership, tenant users) make a refresh do
        // nothing.
        switch (CurrentViewModel)
        {
            case DashboardViewModel:
                await dashboard.RefreshAsync(cancellationToken).ConfigureAwait(true);
                break;
            case BackupJobsViewModel:
                await backupJobs.RefreshAsync(cancellationToken).ConfigureAwait(true);
                break;
            case DatabaseSourcesViewModel:
                await databaseSources.RefreshAsync(cancellationToken).ConfigureAwait(true);
                break;
            case FileSourcesViewModel:
                await fileSources.RefreshAsync(cancellationToken).ConfigureAwait(true);
                break;
            case StorageTargetsViewModel:
                await storageTargets.RefreshAsync(cancellationToken).ConfigureAwait(true);
                break;
            case BackupExplorerViewModel:
                // Refreshing the explorer re-checks reachability and updates the cached password
                // flag, but it does not prompt for the password again.
                var refreshConfiguration = await serviceControlClient.GetConfigurationAsync(cancellationToken).ConfigureAwait(true);
                backupExplorer.SetServiceReachable(refreshConfiguration != null);
                if (refreshConfiguration != null)
                {
                    lastKnownExplorerAccessPasswordConfigured = BackupPasswordHasher.IsConfigured(refreshConfiguration.Security.ExplorerAccess);
                }

                await backupExplorer.SearchAsync(cancellationToken).ConfigureAwait(true);
                break;
        }
    }

    /// <summary>
    /// Every navigation path ends here, so the current page, its title and subtitle, and the
    /// title-bar items always change together.
    /// </summary>
    private void SetPage(object viewModel, string title, string subtitle)
    {
        CurrentViewModel = viewModel;
        PageTitle = title;
        PageSubtitle = subtitle;
        // Only the dashboard gets the refresh button in the title bar; every other page gets an
        // empty header list.
        WindowHeaderItems = viewModel is DashboardViewModel
            ? new[] { refreshTitleBarItem }
            : System.Array.Empty<TitleBarCommandItem>();
    }
}
