/*
 * Runs the tray icon for the backup UI. It builds the icon and its context menu, and mirrors
 * backup-run and service events from the notification center into the status and last-backup menu
 * items, the tooltip and balloon notifications. Menu clicks are routed to the main window, the
 * service control client or application shutdown. The constructor must build the menu before
 * anything writes menu text, because the item fields are only assigned there. Status, menu-text
 * and balloon writes go through helpers that marshal onto the application dispatcher, so the event
 * handlers work whichever thread raises them. Attach and Detach set the window that the show
 * actions act on.
 */
using System.ComponentModel;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.IO;
using System.Reflection;
using Calritix.Backup.Application.ServiceControl;
using Calritix.Backup.Shared.Backup;
using Calritix.Backup.Ui.Backup;
using Calritix.Backup.Ui.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using H.NotifyIcon;
using H.NotifyIcon.Core;

namespace Calritix.Backup.Ui.Shell;

[SupportedOSPlatform("windows")]
public sealed class TrayIconService : IDisposable
{
    /// <summary>
    /// Creation is tried at most three times with a one-second pause between tries, so a failing
    /// start blocks the constructor for about two seconds before it gives up.
    /// </summary>
    private static readonly TimeSpan TrayIconCreationRetryDelay = TimeSpan.FromSeconds(1);
    private const int TrayIconCreationMaxAttempts = 3;

    private readonly IServiceProvider serviceProvider;
    private readonly BackupRunNotificationCenter notificationCenter;
    private readonly IBackupServiceControlClient serviceControlClient;
    private readonly WindowThemeManager themeManager;
    private readonly DashboardViewModel dashboard;
    private readonly ILogger<TrayIconService> logger;
    private readonly TaskbarIcon notifyIcon;
    /// <summary>
    /// These menu item fields stay null until CreateContextMenu runs, and the text helpers skip a
    /// null item.
    /// </summary>
    private MenuItem? runNowMenuItem;
    private MenuItem? statusMenuItem;
    private MenuItem? lastBackupMenuItem;
    private MenuItem? toggleServiceMenuItem;
    /// <summary>
    /// Set by Attach and cleared by Detach or by a failed show; while it is null, ShowWindow does
    /// nothing.
    /// </summary>
    private MainWindow? window;

    public TrayIconService(
        IServiceProvider serviceProvider,
        BackupRunNotificationCenter notificationCenter,
        IBackupServiceControlClient serviceControlClient,
        WindowThemeManager themeManager,
        DashboardViewModel dashboard,
        ILogger<TrayIconService> logger)
    {
        this.serviceProvider = serviceProvider;
        this.notificationCenter = notificationCenter;
        this.serviceControlClient = serviceControlClient;
        this.themeManager = themeManager;
        this.dashboard = dashboard;
        this.logger = logger;

        // CreateContextMenu runs inside this initializer and assigns the menu item fields, which
        // the SetMenuItemText call below depends on.
        notifyIcon = new TaskbarIcon
        {
            IconSource = LoadApplicationIcon(),
            ToolTipText = "Chrono Backup",
            ContextMenu = CreateContextMenu(),
            Visibility = Visibility.Visible
        };

        // A failure to create the shell icon does not stop construction; the retry helper logs it
        // and returns.
        CreateNotifyIconWithRetry();

        notifyIcon.TrayMouseDoubleClick += (_, _) => ShowWindow();

        // The handlers write through the dispatcher-aware helpers, so it does not matter which
        // thread raises these events.
        this.notificationCenter.RunStarted += OnBackupRunStarted;
        this.notificationCenter.RunCompleted += OnBackupRunCompleted;
        this.notificationCenter.RunObserved += OnBackupRunObserved;
        this.notificationCenter.ServiceStatusChanged += OnServiceStatusChanged;
        this.dashboard.PropertyChanged += OnDashboardPropertyChanged;
        SetMenuItemText(toggleServiceMenuItem, dashboard.ServiceToggleButtonToolTip);

        // The initial refresh is fire-and-forget; its own catch turns failures into menu text.
        _ = RefreshStatusAsync();
    }

    /// <summary>
    /// Forces the shell icon to be created now, and retries only InvalidOperationException, so
    /// other exceptions escape to the constructor. Example: attempts 1 and 2 fail, and each one
    /// logs a warning and sleeps one second; if attempt 3 also fails, a final warning is logged and
    /// the service carries on with no visible icon.
    /// </summary>
    private void CreateNotifyIconWithRetry()
    {
        for (var attempt = 1; attempt <= TrayIconCreationMaxAttempts; attempt++)
        {
            try
            {
                notifyIcon.ForceCreate(false);
                return;
            }
            catch (InvalidOperationException ex)
            {
                if (attempt == TrayIconCreationMaxAttempts)
                {
                    logger.LogWarning(ex,
                        "Sistem tepsisi simgesi {Attempts} denemede de olusturulamadi, tepsi simgesi olmadan devam ediliyor.",
                        attempt);
                    return;
                }

                logger.LogWarning(ex,
                    "Sistem tepsisi simgesi olusturulamadi (deneme {Attempt}/{MaxAttempts}), {Delay} sonra tekrar denenecek.",
                    attempt, TrayIconCreationMaxAttempts, TrayIconCreationRetryDelay);
                // This blocks whichever thread is running the constructor.
                Thread.Sleep(TrayIconCreationRetryDelay);
            }
        }
    }

    public void Attach(MainWindow attachedWindow)
    {
        window = attachedWindow;
    }
    

    public void Detach()
    {
        window = null;
    }

    /// <summary>
    /// Unhooks all five handlers before hiding and disposing the icon, so no later event writes to
    /// a disposed icon and the event sources drop their references to this instance.
    /// </summary>
    public void Dispose()
    {
        notificationCenter.RunStarted -= OnBackupRunStarted;
        notificationCenter.RunCompleted -= OnBackupRunCompleted;
        notificationCenter.RunObserved -= OnBackupRunObserved;
        notificationCenter.ServiceStatusChanged -= OnServiceStatusChanged;
        dashboard.PropertyChanged -= OnDashboardPropertyChanged;
        notifyIcon.Visibility = Visibility.Collapsed;
        notifyIcon.Dispose();
    }

    
    private ContextMenu CreateContextMenu()
    {
        // The brushes are looked up once here, so the menu keeps the colours that are in the
        // application resources at build time. A null Application or a missing key leaves the
        // default colours.
        var menu = new ContextMenu
        {
            Background = System.Windows.Application.Current?.TryFindResource("SurfaceBrush") as Brush,
            Foreground = System.Windows.Application.Current?.TryFindResource("PrimaryTextBrush") as Brush
        };

        // Both items are disabled because they only display text, which the event handlers
        // overwrite.
        statusMenuItem = new MenuItem { Header = "Durum: Beklemede", IsEnabled = false };
        lastBackupMenuItem = new MenuItem { Header = "Son yedek: -", IsEnabled = false };

        var openMenuItem = new MenuItem { Header = "Aç" };
        openMenuItem.Click += (_, _) => ShowWindow();

        // No header is set here; the constructor and OnDashboardPropertyChanged fill it from the
        // dashboard's tooltip text.
        toggleServiceMenuItem = new MenuItem { Command = dashboard.ToggleWindowsServiceCommand };

        runNowMenuItem = new MenuItem { Header = "Şimdi Çalıştır" };
        // This async lambda is effectively async void; RunNowAsync and RefreshStatusAsync catch
        // their own exceptions, so none reach the dispatcher.
        runNowMenuItem.Click += async (_, _) => await RunNowAsync();

        var refreshMenuItem = new MenuItem { Header = "Yenile Durum" };
        refreshMenuItem.Click += async (_, _) => await RefreshStatusAsync();

        var historyMenuItem = new MenuItem { Header = "Geçmiş" };
        historyMenuItem.Click += (_, _) => ShowHistory();

        var settingsMenuItem = new MenuItem { Header = "Ayarlar" };
        settingsMenuItem.Click += (_, _) => ShowSettings();

        var aboutMenuItem = new MenuItem { Header = "Hakkında" };
        aboutMenuItem.Click += (_, _) => ShowAbout();

        var exitMenuItem = new MenuItem { Header = "Çıkış" };
        exitMenuItem.Click += (_, _) =>
        {
            // Queued at ApplicationIdle, so the click handler returns before the modal
            // confirmation box opens.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(RequestExit), DispatcherPriority.ApplicationIdle);
        };

        menu.Items.Add(statusMenuItem);
        menu.Items.Add(lastBackupMenuItem);
        menu.Items.Add(new Separator());
        menu.Items.Add(openMenuItem);
        menu.Items.Add(toggleServiceMenuItem);
        menu.Items.Add(runNowMenuItem);
        menu.Items.Add(refreshMenuItem);
        menu.Items.Add(historyMenuItem);
        menu.Items.Add(settingsMenuItem);
        menu.Items.Add(aboutMenuItem);
        menu.Items.Add(new Separator());
        menu.Items.Add(exitMenuItem);

        return menu;
    }

    /// <summary>
    /// Shuts the application down only when the user answers Yes; any other answer leaves
    /// everything as it was.
    /// </summary>
    private void RequestExit()
    {
        if (Calritix.Platform.MessageBox.Ui.AppMessageBox.Show(
                "Uygulamayı kapatmak istediğinize emin misiniz?",
                "Çıkış",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        // Hides the icon, then calls AllowClose on the attached window, if there is one, before
        // Shutdown closes the application.
        notifyIcon.Visibility = Visibility.Collapsed;
        window?.AllowClose();
        System.Windows.Application.Current.Shutdown();
    }

    /// <summary>
    /// Restores and focuses the attached window. If WPF throws InvalidOperationException, as it
    /// does when showing a window that has been closed, the reference is dropped so later calls
    /// return early.
    /// </summary>
    private void ShowWindow()
    {
        if (window is null)
        {
            return;
        }

        try
        {
            window.Show();
            window.WindowState = WindowState.Normal;
            window.Activate();
        }
        catch (InvalidOperationException)
        {
            window = null;
        }
    }

    private void ShowSettings()
    {
        // Dispatcher.Invoke runs the work on the UI thread. The view model is resolved from the
        // container on each call, and navigation runs even when no window is attached.
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            ShowWindow();
            serviceProvider
                .GetRequiredService<MainWindowViewModel>()
                .NavigateSettingsCommand
                .Execute(null);
        });
    }

    /// <summary>
    /// Follows the same pattern as ShowSettings, but navigates to the dashboard.
    /// </summary>
    private void ShowHistory()
    {
        // The run history is listed on the dashboard.
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            ShowWindow();
            serviceProvider
                .GetRequiredService<MainWindowViewModel>()
                .NavigateDashboardCommand
                .Execute(null);
        });
    }

    /// <summary>
    /// Asks the service to run now with no job name, as the current Windows user and not as a dry
    /// run. The menu item is disabled for the whole request so repeated clicks cannot send
    /// duplicates, and the finally block re-enables it on every path.
    /// </summary>
    private async Task RunNowAsync()
    {
        if (runNowMenuItem is not null)
        {
            runNowMenuItem.IsEnabled = false;
        }

        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the finally block touches
            // the menu item on the thread that started the call.
            var result = await serviceControlClient.RunNowAsync(
                                 new BackupServiceRunNowCommand(
                                     JobName: null,
                                     RequestedBy: Environment.UserName,
                                     DryRun: false))
                             .ConfigureAwait(true);

            // A refused request produces a status text and a warning balloon with the service's
            // message. An accepted request changes nothing here and leaves display updates to the
            // run events.
            if (!result.Accepted)
            {
                SetTrayStatus("Durum: Job yok");
                ShowBalloon("Chrono Backup", result.Message, NotificationIcon.Warning);
            }
        }
        catch (Exception ex)
        {
            SetTrayStatus("Durum: Başarısız");
            // InvalidOperationException gets a warning icon; any other exception gets an error
            // icon.
            var icon = ex is InvalidOperationException ? NotificationIcon.Warning : NotificationIcon.Error;
            ShowBalloon("Chrono Backup", ex.Message, icon);
        }
        finally
        {
            if (runNowMenuItem is not null)
            {
                runNowMenuItem.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Runs inline when there is no Application or when already on the UI thread; otherwise it
    /// blocks on Dispatcher.Invoke until the update is done.
    /// </summary>
    private void SetTrayStatus(string text)
    {
        Dispatcher? dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            ApplyTrayStatus(text);
            return;
        }

        dispatcher.Invoke(() => ApplyTrayStatus(text));
    }

    private void ApplyTrayStatus(string text)
    {
        SetMenuItemText(statusMenuItem, text);
        // The menu item keeps the full text; only the tooltip is trimmed.
        notifyIcon.ToolTipText = TrimTrayTooltip(text);
    }

    private void SetMenuItemText(MenuItem? item, string text)
    {
        if (item is null)
        {
            return;
        }

        Dispatcher? dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            item.Header = text;
            return;
        }

        dispatcher.Invoke(() =>
        {
            item.Header = text;
        });
    }

    private void OnDashboardPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null property name means all properties changed, so that case also refreshes the
        // toggle header.
        if (e.PropertyName is null or nameof(DashboardViewModel.ServiceToggleButtonToolTip))
        {
            SetMenuItemText(toggleServiceMenuItem, dashboard.ServiceToggleButtonToolTip);
        }
    }

    private void OnBackupRunStarted(object? sender, BackupRunStartedEventArgs e)
    {
        SetTrayStatus($"Durum: Çalışıyor: {e.JobName}");
        ShowBalloon("Chrono Backup", $"{e.JobName} başlatıldı.", NotificationIcon.Info);
    }

    /// <summary>
    /// Updates the status and last-backup text only; no balloon is shown for this event.
    /// </summary>
    private void OnBackupRunCompleted(object? sender, BackupRunCompletedEventArgs e)
    {
        SetTrayStatus($"Durum: {BackupRunTextFormatter.FormatStatus(e.Result.Status)}");
        SetLastBackupStatus(e.Result.StartedAt.LocalDateTime.ToString("g"));
    }

    private void OnBackupRunObserved(object? sender, BackupRunObservedEventArgs e)
    {
        var statusText = BackupRunTextFormatter.FormatStatus(e.Item.Status);
        SetTrayStatus($"Durum: {statusText}");
        SetLastBackupStatus(e.Item.StartedAt.LocalDateTime.ToString("g"));

        // Only Failed and Partial runs get an error line, which the formatter shortens with a
        // limit of 200.
        string? errorLine = e.Item.Status is BackupRunStatus.Failed or BackupRunStatus.Partial
            ? BackupRunTextFormatter.FormatShortError(e.Item.Message, 200)
            : null;

        // Example: a Failed run gives the job name, or a fallback word when the name is null, then
        // the status, with the error on a second line. A Succeeded run gives a single completion
        // line.
        var body = errorLine is null
            ? $"Yedekleme tamamlandı: {statusText}"
            : $"{e.Item.JobName ?? "Yedekleme"}: {statusText}\n{errorLine}";

        ShowBalloon("Chrono Backup", body, ToNotificationIcon(e.Item.Status));
    }

    private void OnServiceStatusChanged(object? sender, BackupServiceStatusChangedEventArgs e)
    {
        SetTrayStatus(BackupServiceTextFormatter.FormatTrayStatus(e.Status));
    }

    private void SetLastBackupStatus(string startedAt)
    {
        SetMenuItemText(lastBackupMenuItem, $"Son yedek: {startedAt}");
    }

    /// <summary>
    /// ConfigureAwait(false) lets the continuations run on a pool thread, which is why the text
    /// setters marshal to the dispatcher. Only the newest history entry is requested, and with none
    /// the last-backup item gets its placeholder. A failure in either call is shown only on the
    /// last-backup item.
    /// </summary>
    private async Task RefreshStatusAsync()
    {
        try
        {
            var serviceStatus = await serviceControlClient.GetStatusAsync().ConfigureAwait(false);
            SetTrayStatus(BackupServiceTextFormatter.FormatTrayStatus(serviceStatus));

            var latestHistory = (await serviceControlClient.GetRecentHistoryAsync(1).ConfigureAwait(false))
                .FirstOrDefault();

            if (latestHistory is null)
            {
                SetMenuItemText(lastBackupMenuItem, "Son yedek: -");
            }
            else
            {
                SetLastBackupStatus(latestHistory.StartedAt.LocalDateTime.ToString("g"));
            }
        }
        catch (Exception)
        {
            SetMenuItemText(lastBackupMenuItem, "Son yedek: okunamadı");
        }
    }

    private void ShowAbout()
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            ShowWindow();
            serviceProvider
                .GetRequiredService<MainWindowViewModel>()
                .NavigateAboutCommand
                .Execute(null);
        });
    }

    /// <summary>
    /// Follows the same dispatcher rule as SetTrayStatus.
    /// </summary>
    private void ShowBalloon(string title, string message, NotificationIcon icon)
    {
        Dispatcher? dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            notifyIcon.ShowNotification(title, message, icon);
            return;
        }

        dispatcher.Invoke(() => notifyIcon.ShowNotification(title, message, icon));
    }

    /// <summary>
    /// Any status not listed here maps to Info.
    /// </summary>
    private static NotificationIcon ToNotificationIcon(BackupRunStatus status)
        => status switch
        {
            BackupRunStatus.Succeeded => NotificationIcon.Info,
            BackupRunStatus.Failed => NotificationIcon.Error,
            BackupRunStatus.Cancelled => NotificationIcon.Warning,
            BackupRunStatus.Partial => NotificationIcon.Warning,
            _ => NotificationIcon.Info
        };

    /// <summary>
    /// Caps the tooltip at 63 characters; for example, a 70-character status keeps its first 63
    /// characters and loses the last 7.
    /// </summary>
    private static string TrimTrayTooltip(string text)
    {
        const int maxLength = 63;
        return text.Length <= maxLength ? text : text[..maxLength];
    }

    /// <summary>
    /// Prefers the icon file under Resources/Icons next to the executing assembly. When that file
    /// is missing, it falls back to the pack resource at the same relative path.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static ImageSource LoadApplicationIcon()
    {
        var executableDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        var iconPath = Path.Combine(executableDirectory!, "Resources", "Icons", "appico.ico");

        var uri = File.Exists(iconPath)
            ? new Uri(iconPath, UriKind.Absolute)
            : new Uri("pack://application:,,,/Resources/Icons/appico.ico", UriKind.Absolute);

        return new System.Windows.Media.Imaging.BitmapImage(uri);
    }
}
