/*
 * Runs the desktop application's whole startup and then stays in charge of shutdown. Startup goes
 * through logging and crash handlers, the provisioning and settings checks, the theme, a splash,
 * license activation, a subscription check that may open a membership dialog or end the process, a
 * provisioning update, the setup wizard, a database connectivity loop and login, and only then
 * shows the main window. Two dependency-injection containers are built: a pre-login one holding
 * the activation, membership, validation and provisioning-update clients, and the main one built
 * after login, which also picks an ERP connector from settings. The pre-login container, the
 * runtime state store and the claims cache stay in use after startup, because an hourly dispatcher
 * timer reruns the subscription check and ends the process when it fails. Theme colours are pushed
 * into application resources by UpdateCompatBrushes, and unhandled exceptions are logged and
 * shown, with an optional emailed report.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Calritix.Ded.Domain.Erp;
using Calritix.Ded.Desktop.Activation;
using Calritix.Ded.Desktop.Data;
using Calritix.Ded.Desktop.Security;
using Calritix.Ded.Desktop.Services;
using Calritix.Ded.Infrastructure.Persistence;
using Calritix.Ded.Integrations.Abstractions;
using Calritix.Ded.Integrations.Dia;
using Calritix.Ded.Integrations.Logo;
using Calritix.Ded.Integrations.LogoBulutErp;
using Calritix.Ded.Integrations.LogoJHR;
using Calritix.Ded.Integrations.LogoJHROnPremise;
using Calritix.Ded.Integrations.Netsis;
using Syncfusion.Licensing;
using Syncfusion.SfSkinManager;
using Calritix.Platform.ActivationClient;
using Calritix.Platform.Activation.Ui;
using Calritix.Platform.Common.Activation;
using Calritix.Platform.Common.Email;
using Calritix.Platform.MessageBox.Ui;
using Calritix.Platform.Membership.Ui;
using Calritix.Platform.TenantUsers.Ui;
using Calritix.Platform.ContactPreferences.Ui;
using Calritix.Platform.Update.Ui;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using System.Windows;
using System.Windows.Media;

namespace Calritix.Ded.Desktop;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Invisible window that owns every later window. It is MainWindow until the real main window
    /// replaces it after login, and OnExit closes it.
    /// </summary>
    private ApplicationOwnerWindow? _ownerWindow;
    /// <summary>
    /// Created only once MainWindow is shown. It is stopped before a background-triggered shutdown
    /// and again in OnExit, so no tick runs during teardown.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? killSwitchBackgroundTimer;
    /// <summary>
    /// Set while a timer-triggered check is awaiting, so a tick that arrives in the meantime
    /// returns at once instead of starting a second concurrent check. DispatcherTimer ticks run on
    /// the UI thread, so a plain bool is enough here and no lock is needed.
    /// </summary>
    private bool killSwitchBackgroundCheckInFlight;
    /// <summary>
    /// Main container, assigned in OnStartup only after login succeeds. Until then it is null
    /// despite the non-nullable type, so nothing that runs earlier in startup may read it.
    /// </summary>
    public static IServiceProvider Services { get; private set; } = null!;

    /// <summary>
    /// Stores a new SolidColorBrush under each key rather than changing existing brushes. Elements
    /// that use these keys through DynamicResource therefore repaint, while StaticResource lookups
    /// resolved earlier keep the old brush. The brushes are not frozen and so belong to the calling
    /// thread, which means this must run on the UI thread.
    /// </summary>
    public static void UpdateCompatBrushes(bool dark)
    {
        var res = System.Windows.Application.Current.Resources;
        // Both branches write exactly the same set of keys. Switching theme in either direction
        // therefore replaces every entry and never leaves a colour from the other palette behind.
        if (dark)
        {
            res["PrimaryTextBrush"] = new SolidColorBrush(Color.FromRgb(250, 250, 250));
            res["SecondaryTextBrush"] = new SolidColorBrush(Color.FromRgb(199, 199, 204));
            res["MutedTextBrush"] = new SolidColorBrush(Color.FromRgb(138, 138, 145));
            res["DisabledTextBrush"] = new SolidColorBrush(Color.FromRgb(102, 102, 108));
            res["BorderBrush"] = new SolidColorBrush(Color.FromRgb(52, 52, 58));
            res["DividerBrush"] = new SolidColorBrush(Color.FromRgb(44, 44, 50));
            res["AccentBrush"] = new SolidColorBrush(Color.FromRgb(59, 130, 246));
            res["AccentHoverBrush"] = new SolidColorBrush(Color.FromRgb(30, 58, 95));
            res["AccentPressedBrush"] = new SolidColorBrush(Color.FromRgb(37, 108, 229));
            res["ContentBackground"] = new SolidColorBrush(Color.FromRgb(33, 33, 38));
            res["ContentForeground"] = new SolidColorBrush(Color.FromRgb(250, 250, 250));
            res["AppBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(13, 13, 15));
            res["WindowBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(13, 13, 15));
            res["SidebarBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(20, 20, 22));
            res["HeaderBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(26, 26, 29));
            res["DialogBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(30, 30, 34));
            res["CardBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(33, 33, 38));
            res["PopupBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(34, 34, 38));
            res["ControlBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(24, 24, 28));
            res["ControlBorderBrush"] = new SolidColorBrush(Color.FromRgb(57, 57, 64));
            res["HoverBrush"] = new SolidColorBrush(Color.FromRgb(43, 43, 49));
            res["PressedBrush"] = new SolidColorBrush(Color.FromRgb(56, 56, 64));
            res["SelectedBrush"] = new SolidColorBrush(Color.FromRgb(48, 56, 74));
            res["RowHoverBrush"] = new SolidColorBrush(Color.FromRgb(42, 42, 47));
            res["RowSelectedBrush"] = new SolidColorBrush(Color.FromRgb(48, 56, 74));
            res["GridLineBrush"] = new SolidColorBrush(Color.FromRgb(48, 48, 52));
            // The four status brushes, like AccentBrush and AccentPressedBrush, have the same
            // values in both branches. Only the banner and surface brushes differ between themes.
            res["DangerBrush"] = new SolidColorBrush(Color.FromRgb(239, 68, 68));
            res["SuccessBrush"] = new SolidColorBrush(Color.FromRgb(22, 163, 74));
            res["WarningBrush"] = new SolidColorBrush(Color.FromRgb(245, 158, 11));
            res["InfoBrush"] = new SolidColorBrush(Color.FromRgb(56, 189, 248));
            res["StepInactiveBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(43, 43, 49));
            res["StepInactiveTextBrush"] = new SolidColorBrush(Color.FromRgb(156, 163, 175));
            res["WizardHeaderTitleForeground"] = new SolidColorBrush(Color.FromRgb(250, 250, 250));
            res["WizardHeaderDescriptionForeground"] = new SolidColorBrush(Color.FromRgb(156, 163, 175));
            res["SuccessBannerBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(15, 46, 28));
            res["SuccessBannerBorderBrush"] = new SolidColorBrush(Color.FromRgb(31, 92, 58));
            res["SuccessBannerTextBrush"] = new SolidColorBrush(Color.FromRgb(74, 222, 128));
            res["DangerBannerBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(58, 22, 22));
            res["DangerBannerBorderBrush"] = new SolidColorBrush(Color.FromRgb(122, 46, 46));
            res["DangerBannerTextBrush"] = new SolidColorBrush(Color.FromRgb(248, 113, 113));
            // Tüm eski legacy keyler artık direkt dark token'lara işaret ediyor
            res["TextBrush"] = res["PrimaryTextBrush"];
            // These aliases reuse the brush object stored a few lines above. They must come after
            // those assignments, because placed earlier they would pick up the previous theme's
            // brush.
            res["RegionBrush"] = res["CardBackgroundBrush"];
            res["SurfaceBrush"] = res["CardBackgroundBrush"];
        }
        else
        {
            res["PrimaryTextBrush"] = new SolidColorBrush(Color.FromRgb(30, 30, 30));
            res["SecondaryTextBrush"] = new SolidColorBrush(Color.FromRgb(95, 99, 105));
            res["MutedTextBrush"] = new SolidColorBrush(Color.FromRgb(151, 151, 157));
            res["DisabledTextBrush"] = new SolidColorBrush(Color.FromRgb(176, 176, 176));
            res["BorderBrush"] = new SolidColorBrush(Color.FromRgb(220, 223, 227));
            res["DividerBrush"] = new SolidColorBrush(Color.FromRgb(234, 234, 236));
            res["AccentBrush"] = new SolidColorBrush(Color.FromRgb(59, 130, 246));
            res["AccentHoverBrush"] = new SolidColorBrush(Color.FromRgb(235, 243, 251));
            res["AccentPressedBrush"] = new SolidColorBrush(Color.FromRgb(37, 108, 229));
            res["ContentBackground"] = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            res["ContentForeground"] = new SolidColorBrush(Color.FromRgb(30, 30, 30));
            res["AppBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(245, 246, 248));
            res["WindowBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(245, 246, 248));
            res["SidebarBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(252, 252, 253));
            res["HeaderBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(249, 249, 250));
            res["DialogBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            res["CardBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            res["PopupBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            res["ControlBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(243, 243, 243));
            res["ControlBorderBrush"] = new SolidColorBrush(Color.FromRgb(214, 214, 214));
            res["HoverBrush"] = new SolidColorBrush(Color.FromRgb(240, 244, 250));
            res["PressedBrush"] = new SolidColorBrush(Color.FromRgb(217, 233, 255));
            res["SelectedBrush"] = new SolidColorBrush(Color.FromRgb(231, 241, 255));
            res["RowHoverBrush"] = new SolidColorBrush(Color.FromRgb(247, 249, 252));
            res["RowSelectedBrush"] = new SolidColorBrush(Color.FromRgb(231, 241, 255));
            res["GridLineBrush"] = new SolidColorBrush(Color.FromRgb(234, 234, 234));
            res["DangerBrush"] = new SolidColorBrush(Color.FromRgb(239, 68, 68));
            res["SuccessBrush"] = new SolidColorBrush(Color.FromRgb(22, 163, 74));
            res["WarningBrush"] = new SolidColorBrush(Color.FromRgb(245, 158, 11));
            res["InfoBrush"] = new SolidColorBrush(Color.FromRgb(56, 189, 248));
            res["StepInactiveBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(243, 244, 246));
            res["StepInactiveTextBrush"] = new SolidColorBrush(Color.FromRgb(107, 114, 128));
            res["WizardHeaderTitleForeground"] = new SolidColorBrush(Color.FromRgb(30, 30, 30));
            res["WizardHeaderDescriptionForeground"] = new SolidColorBrush(Color.FromRgb(95, 99, 105));
            res["SuccessBannerBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(240, 253, 244));
            res["SuccessBannerBorderBrush"] = new SolidColorBrush(Color.FromRgb(134, 239, 172));
            res["SuccessBannerTextBrush"] = new SolidColorBrush(Color.FromRgb(22, 101, 52));
            res["DangerBannerBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(254, 242, 242));
            res["DangerBannerBorderBrush"] = new SolidColorBrush(Color.FromRgb(252, 165, 165));
            res["DangerBannerTextBrush"] = new SolidColorBrush(Color.FromRgb(153, 27, 27));
            // Tüm eski legacy keyler artık direkt light token'lara işaret ediyor
            res["TextBrush"] = res["PrimaryTextBrush"];
            // Same ordering rule as in the dark branch: the aliases copy the light brushes only
            // because those were just written.
            res["RegionBrush"] = res["CardBackgroundBrush"];
            res["SurfaceBrush"] = res["CardBackgroundBrush"];
        }
    }

    /// <summary>
    /// Failure paths end the process with exit code 1, while a cancelled setup wizard or login
    /// calls Shutdown() with the default code 0. Because Shutdown only requests the exit, every
    /// Shutdown call here is followed by a return so the rest of startup does not run.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e) // async void — top-level Application lifetime
    {
        base.OnStartup(e);
        ShutdownMode = ShutdownMode.OnExplicitShutdown;  // pencereler arası kapanmayı engelle
        // The logger is configured before the handlers are attached and before any check, so every
        // later failure path can log. Files roll daily under a logs folder next to the executable,
        // with the day appended after "log-". Thirty files are kept, each capped at 1 GB. Since
        // rollOnFileSizeLimit is not set, Serilog stops writing to a day's file once it reaches
        // the cap, until the next day's file starts.
        Serilog.Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
            .Enrich.FromLogContext()
            .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.File(
                Path.Combine(AppContext.BaseDirectory, "logs", "log-.txt"),
                rollingInterval: Serilog.RollingInterval.Day,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                retainedFileCountLimit: 30,
                fileSizeLimitBytes: 1024 * 1024 * 1024) // 1 GB per file
            .CreateLogger();
        // Both handlers are attached before the first dialog, so an exception anywhere in the
        // remaining startup reaches HandleUnhandledExceptionAsync instead of ending the process
        // without a message.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
        // This check runs before the library license registration and before the owner window
        // exists. A missing provisioning file therefore exits with code 1 after only a message box
        // that names the expected path beside the executable.
        if (!ProvisioningSettingsService.Exists())
        {
            AppMessageBox.Show(
                "Uygulama kurulum dosyası bulunamadı.\n\nBeklenen konum:\n"
                + Path.Combine(AppContext.BaseDirectory, "calritix-provisioning.enc")
                + "\n\nLütfen yetkili kurulum paketi ile yeniden yükleyin.",
                "Geçersiz Kurulum", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }
        SyncfusionLicenseProvider.RegisterLicense("<SYNCFUSION_LICENSE_KEY>");
        Syncfusion.SfSkinManager.SfSkinManager.ApplyThemeAsDefaultStyle = true;
        Syncfusion.SfSkinManager.SfSkinManager.ApplicationTheme = new Theme("Windows11Light");

        // Invisible lifetime owner must be created before any child window.Show() so
        // all child windows (Login, Splash, MainWindow) have a visible owner and don't
        // show in the taskbar individually.
        _ownerWindow = new ApplicationOwnerWindow();
        // Until the main window exists, the owner window acts as MainWindow. With ShutdownMode set
        // to OnExplicitShutdown, closing a dialog or the splash never ends the application.
        MainWindow = _ownerWindow;
        _ownerWindow.Show();

        // One store is used for the whole startup, and the code calls Read again at each later
        // step instead of keeping preSettings. Values changed by the setup wizard or dialogs in
        // between are therefore used by the next step.
        var settingsStore = new ApplicationSettingsStore();
        try
        {
            // Provisioning values are merged into the stored settings and written back before
            // anything else reads them. A failure in the read, the merge or the write ends the
            // process with code 1.
            var preSettings = settingsStore.Read();
            ProvisioningSettingsService.ApplyToSettings(preSettings);
            settingsStore.Write(preSettings);
            SfSkinManager.ApplicationTheme = new Theme(preSettings.IsDarkTheme ? "Windows11Dark" : "Windows11Light");
            UpdateCompatBrushes(preSettings.IsDarkTheme);
        }
        catch (Exception ex)
        {
            AppMessageBox.Show(
                "Provisioning dosyası okunamadı:\n\n" + ex.Message + "\n\nLütfen yetkili kurulum paketi ile yeniden yükleyin.",
                "Geçersiz Kurulum", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }
        // The splash is owned by the invisible window so it gets no taskbar entry of its own.
        // UpdateLayout forces a layout pass, and the 600 ms await releases the dispatcher so the
        // splash can render. No work runs during that delay.
        var splash = new SplashWindow { Owner = _ownerWindow };
        splash.Show();
        splash.UpdateLayout();
        await Task.Delay(600);
        splash.Close();

        // May be null when the general section cannot be read. In that case IsActivationValid
        // returns false, the HTTP clients get no base address, and the kill-switch options fall
        // back to their defaults.
        var provisioningGeneral = new DedProvisioningSettingsReader().TryReadGeneralSettings();
        var runtimeStateStore = new DedActivationRuntimeStateStore();
        // The persisted consecutive-connectivity-failure count seeds the KillSwitchEnforcer, so
        // failures counted in an earlier run carry over into this one. When no state has been
        // saved, the count starts at 0.
        var persisted = runtimeStateStore.TryRead();
        // A single cache instance is passed to every subscription check and is also registered in
        // the main container, so both see the same cached claims.
        var claimsCache = new ActivationClaimsCache();
        IServiceProvider activationServices = BuildActivationServiceProvider(settingsStore, provisioningGeneral,
            persisted?.ConsecutiveConnectivityFailures ?? 0);
        var developerModeEnabled = IsDeveloperModeEnabled();

        // When activation is invalid, the activation dialog is shown modally and the license is
        // checked again from disk afterwards. Only developer mode lets startup continue past this
        // point without a valid activation.
        if (!IsActivationValid(provisioningGeneral))
        {
            var activationDialog = activationServices.GetRequiredService<Calritix.Ded.Desktop.Activation.ActivationDialog>();
            activationDialog.Owner = _ownerWindow;
            // The dialog comes from the pre-login container rather than being built from XAML
            // here, so its theme is set explicitly from freshly read settings.
            Syncfusion.SfSkinManager.SfSkinManager.SetTheme(activationDialog, new Theme(settingsStore.Read().IsDarkTheme ? "Windows11Dark" : "Windows11Light"));
            activationDialog.ShowDialog();

            if (!IsActivationValid(provisioningGeneral) && !developerModeEnabled)
            {
                AppMessageBox.Show("Aktivasyon tamamlanmadığı için Calritix Kesinti Takip çalışamıyor. Lütfen Aktivasyon sihirbazını tamamlayın ya da onay bekleyen talebinizin sonucunu bekleyin.",
                    "Aktivasyon Gerekli", MessageBoxButton.OK, MessageBoxImage.Warning);
                Shutdown(1);
                return;
            }
        }

        var checkResult = await RunKillSwitchCheckAsync(activationServices, runtimeStateStore, provisioningGeneral, developerModeEnabled, claimsCache);
        // Compared case-insensitively, so "expired" or "EXPIRED" also count as expired.
        var isTrialExpired = string.Equals(checkResult.SubscriptionStatus, "Expired", StringComparison.OrdinalIgnoreCase);

        // Read again after the check instead of reusing the snapshot taken before it. Only a
        // tenant admin with a valid activation can get the membership dialog, and any other user
        // goes straight to the exit check below.
        var runtimeStateForUi = runtimeStateStore.TryRead();
        if (IsActivationValid(provisioningGeneral) && runtimeStateForUi != null && runtimeStateForUi.IsTenantAdmin)
        {
            var subscriptionAutoShow = ShouldAutoShowMembershipDialog(
                checkResult.SubscriptionStatus,
                checkResult.SubscriptionEndDate,
                checkResult.RenewalReminderLeadDays);

            // Opens the dialog for a tenant admin when the status is "Expired", or when the check
            // blocked the app with the status Paused, Cancelled or Expired. The dialog's outcome
            // does not change checkResult, so the shutdown below still happens in this run for a
            // blocked result.
            var trialDeadlockOpen = isTrialExpired || (!checkResult.ShouldContinue && IsSubscriptionBlockRecoverableViaMembershipDialog(checkResult.SubscriptionStatus));
            if (subscriptionAutoShow || trialDeadlockOpen)
            {
                var checkoutWindow = activationServices.GetRequiredService<Calritix.Ded.Desktop.Activation.MembershipDialog>();
                checkoutWindow.Owner = _ownerWindow;
                Syncfusion.SfSkinManager.SfSkinManager.SetTheme(checkoutWindow, new Theme(settingsStore.Read().IsDarkTheme ? "Windows11Dark" : "Windows11Light"));
                checkoutWindow.ShowDialog();
            }
        }

        // Non-admin users who are blocked or expired reach this point without any dialog and exit
        // with code 1.
        if (!checkResult.ShouldContinue || isTrialExpired)
        {
            Shutdown(1);
            return;
        }

        // An applied provisioning update only produces a message. This process keeps the
        // provisioningGeneral it read earlier, so the new values take effect after a restart.
        var provisioningUpdateResult = await CheckProvisioningUpdateAsync(activationServices, runtimeStateStore, provisioningGeneral);
        if (provisioningUpdateResult.Updated)
            AppMessageBox.Show("Provizyon ayarları güncellendi. Değişikliklerin uygulanması için lütfen uygulamayı yeniden başlatın.",
                "Provizyon Güncellendi", MessageBoxButton.OK, MessageBoxImage.Information);

        // An unconfigured installation must finish the setup wizard. Cancelling the wizard ends
        // the process with exit code 0.
        if (!settingsStore.Read().IsConfigured)
        {
            var wizard = new SetupWizardWindow { Owner = _ownerWindow };
            if (wizard.ShowDialog() != true) { Shutdown(); return; }
        }

        // Repeats until the application database is in place and the ERP settings pass their
        // check. Each failure offers the setup wizard, and answering No or cancelling the wizard
        // exits with code 1. Settings are re-read on every pass, so changes made in the wizard are
        // used by the next attempt.
        while (true)
        {
            try
            {
                var s = settingsStore.Read();
                await KestakipDatabaseProvisioner.EnsureAsync(
                    KestakipDatabaseProvisioner.BuildConnectionString(s.ServerName, s.KestakipPort, s.KestakipDatabaseName, s.SqlUserName, s.SqlPassword, s.UseIntegratedSecurity, s.TrustServerCertificate, s.Encrypt, s.KestakipProvider),
                    s.KestakipDatabaseName, s.KestakipProvider);
                // SQL mode verifies the ERP connection with the MSSQL provider whatever
                // KestakipProvider is set to. Web service mode only requires a non-blank BaseUrl
                // and makes no network call here.
                if (s.ErpConnectionMode == ErpConnectionMode.Sql)
                    await KestakipDatabaseProvisioner.VerifyConnectionAsync(KestakipDatabaseProvisioner.BuildErpConnectionString(s.SqlErp.ServerName, s.SqlErp.Port, s.SqlErp.DatabaseName, s.SqlErp.UserName, s.SqlErp.Password, s.SqlErp.UseIntegratedSecurity, s.SqlErp.TrustServerCertificate, s.SqlErp.Encrypt), KestakipDbProvider.MSSQL);
                else if (string.IsNullOrWhiteSpace(s.WebServiceErp.BaseUrl))
                    throw new InvalidOperationException("Web servis ERP için Base URL zorunludur.");
                break;
            }
            catch (Exception ex)
            {
                var retry = AppMessageBox.Show(
                    "Veritabanı bağlantısı kurulamadı:\n\n" + ex.Message + "\n\nBağlantı ayarlarını düzenlemek ister misiniz?\n(Hayır seçerseniz uygulama kapanır)",
                    "Bağlantı Hatası", MessageBoxButton.YesNo, MessageBoxImage.Error);
                if (retry != MessageBoxResult.Yes) { Shutdown(1); return; }
                var wizard = new SetupWizardWindow { Owner = _ownerWindow };
                if (wizard.ShowDialog() != true) { Shutdown(1); return; }
            }
        }

        // Cancelling or failing login ends the process with exit code 0. The authenticated
        // identity is copied into CurrentSession before the main container is built.
        var loginWindow = new LoginWindow { Owner = _ownerWindow };
        if (loginWindow.ShowDialog() != true) { Shutdown(); return; }

        // CurrentSession'ı Services oluşturulmadan ÖNCE ayarla
        CurrentSession.UserName = loginWindow.AuthenticatedUserName;
        CurrentSession.IsAdmin = loginWindow.AuthenticatedIsAdmin;
        CurrentSession.Email = loginWindow.AuthenticatedEmail;

        // Shares the same settings store and claims cache with the startup code. The ERP connector
        // is chosen here from the settings as they stand after the wizard and the connectivity
        // loop.
        Services = BuildServiceProvider(settingsStore, provisioningGeneral, claimsCache);

        // Refreshes the server-side tenant-admin status right after login.
        await Services.GetRequiredService<Calritix.Platform.Activation.Ui.ITenantAdminStatusRefresher>().RefreshAsync();

        // The optional personnel sync never stops startup. On success, a "Başarılı" history row
        // records the synced count. On failure, the error is logged and a "Hata" row with count 0
        // is attempted. If saving that row also fails, only an error is logged. The finally block
        // always closes the splash.
        if (settingsStore.Read().SyncPersonelOnStartup)
        {
            var startupSyncSplash = new SplashWindow
            {
                Owner = _ownerWindow
            };
            startupSyncSplash.SetStatus("Personel bilgileri senkronize ediliyor...");
            startupSyncSplash.Show();
            startupSyncSplash.UpdateLayout();

            var syncService = Services.GetRequiredService<KestakipDataService>();
            // Start and end times use local time, with DateTime.Now taken on both sides of the
            // sync.
            var startupSyncStart = DateTime.Now;
            try
            {
                var syncCount = await syncService.SyncPersonelFromErpAsync();

                await syncService.SaveSyncHistoryAsync(
                    Environment.UserName,
                    startupSyncStart,
                    DateTime.Now,
                    "Başarılı",
                    "Açılışta otomatik senkronizasyon.",
                    syncCount);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Açılışta otomatik personel senkronizasyonu başarısız oldu.");

                try
                {
                    await syncService.SaveSyncHistoryAsync(
                        Environment.UserName,
                        startupSyncStart,
                        DateTime.Now,
                        "Hata",
                        "Açılışta otomatik senkronizasyon hatası: " + ex.Message,
                        0);
                }
                catch (Exception historyEx)
                {
                    Log.Error(historyEx, "Senkronizasyon geçmişi de kaydedilemedi.");
                }
            }
            finally
            {
                startupSyncSplash.Close();
            }
        }

        // MainWindow is registered as transient, so this resolves a new window. MainWindow is
        // switched to it before ShutdownMode becomes OnMainWindowClose, so from then on closing
        // the main window ends the application, while the owner window no longer does.
        var main = Services.GetRequiredService<MainWindow>();
        MainWindow = main;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        var mainIsDark = settingsStore.Read().IsDarkTheme;
        Syncfusion.SfSkinManager.SfSkinManager.SetTheme(main, new Theme(mainIsDark ? "Windows11Dark" : "Windows11Light"));
        App.UpdateCompatBrushes(mainIsDark);
        main.Show();
        // Launch the silent background check the moment MainWindow is up — surfaces a
        // restart/download prompt without ever blocking ready UI.
        Services.GetRequiredService<UpdateCheckViewModel>().CheckCommand.Execute(null);
        // Starts last, so the first background check runs one hour after the main window appears.
        // The startup check above covers the time before that.
        StartKillSwitchBackgroundMonitor(activationServices, runtimeStateStore, provisioningGeneral, developerModeEnabled, claimsCache);
    }

    /// <summary>
    /// Every HTTP client registered here is configured the same way. The base address comes from
    /// PlatformApiBaseUrl only when it parses as an absolute URI, and the X-Api-Key header is added
    /// only when the key is not blank. Otherwise the client has no BaseAddress. Every client's
    /// requests pass through PlatformApiConnectivityHandler.
    /// </summary>
    private static IServiceProvider BuildActivationServiceProvider(
        ApplicationSettingsStore settingsStore,
        ProvisioningGeneralSettings? provisioningGeneral,
        int initialConsecutiveConnectivityFailures)
    {
        var services = new ServiceCollection();

        // Registers the basic IHttpClientFactory services. The typed-client registrations below
        // add their own named configuration on top of these.
        services.AddHttpClient();
        // Registered as transient because IHttpClientFactory builds a new handler chain for each
        // client pipeline and needs a fresh handler instance each time.
        services.AddTransient<PlatformApiConnectivityHandler>();
        // Falls back to "kestakip" when the provisioning settings are null or the product code is
        // empty or whitespace. The same rule appears in BuildServiceProvider.
        var activationFormProductCode = string.IsNullOrWhiteSpace(provisioningGeneral?.ProductCode)
            ? "kestakip"
            : provisioningGeneral.ProductCode;
        services.AddHttpClient<IActivationRequestClient, HttpActivationRequestClient>(client =>
        {
            if (provisioningGeneral != null && Uri.TryCreate(provisioningGeneral.PlatformApiBaseUrl, UriKind.Absolute, out var platformBaseUri))
            {
                client.BaseAddress = platformBaseUri;
                if (!string.IsNullOrWhiteSpace(provisioningGeneral.PlatformApiKey))
                    client.DefaultRequestHeaders.Add("X-Api-Key", provisioningGeneral.PlatformApiKey);
            }
        }).AddHttpMessageHandler<PlatformApiConnectivityHandler>();
        services.AddActivationRequestUi(new ActivationRequestFormOptions(
            activationFormProductCode, "Calritix Kesinti Takip", DedAppIcon.TryLoad()));

        services.AddSingleton<DedProvisioningSettingsReader>();
        services.AddSingleton<IActivationLicenseAcceptor, DedLicenseAcceptor>();
        services.AddTransient<ActivationDialog>();

        // Self-Service Subscription Checkout & Activation Retrieval (DI injection)
        services.AddHttpClient<ITenantSelfActivationClient, HttpTenantSelfActivationClient>(client =>
        {
            if (provisioningGeneral != null && Uri.TryCreate(provisioningGeneral.PlatformApiBaseUrl, UriKind.Absolute, out var platformBaseUri))
            {
                client.BaseAddress = platformBaseUri;
                if (!string.IsNullOrWhiteSpace(provisioningGeneral.PlatformApiKey))
                    client.DefaultRequestHeaders.Add("X-Api-Key", provisioningGeneral.PlatformApiKey);
            }
        }).AddHttpMessageHandler<PlatformApiConnectivityHandler>();
        services.AddSingleton<ICurrentTenantIdProvider, DedCurrentTenantIdProvider>();
        services.AddSingleton<IServiceActivationInfoStore, DedServiceActivationInfoStore>();
        services.AddTenantActivationRenewalUi(new TenantActivationRenewalDialogOptions(
            DedAppIcon.TryLoad(), "HeaderBackgroundBrush", true));

        // Self-Service Membership & Business Registration Flow (DI injection)
        services.AddHttpClient<ISelfServiceMembershipClient, HttpSelfServiceMembershipClient>(client =>
        {
            if (provisioningGeneral != null && Uri.TryCreate(provisioningGeneral.PlatformApiBaseUrl, UriKind.Absolute, out var platformBaseUri))
            {
                client.BaseAddress = platformBaseUri;
                if (!string.IsNullOrWhiteSpace(provisioningGeneral.PlatformApiKey))
                    client.DefaultRequestHeaders.Add("X-Api-Key", provisioningGeneral.PlatformApiKey);
            }
        }).AddHttpMessageHandler<PlatformApiConnectivityHandler>();
        services.AddSelfServiceMembershipUi();
        services.AddTransient<MembershipDialog>();
        services.AddTransient<ICheckoutDialogThemeApplier, DedCheckoutDialogThemeApplier>();
        services.AddTransient<IOnlineCheckoutPresenter, WebView2OnlineCheckoutPresenter>();

        // Subscription purchase launcher
        services.AddTransient<ISubscriptionPurchaseLauncher, DedSubscriptionPurchaseLauncher>();

        services.AddSingleton(settingsStore);
        services.AddSingleton<IEmailSender, MailKitEmailSender>();
        services.AddSingleton<IActivationRuntimeStateStore, DedActivationRuntimeStateStore>();
        services.AddSingleton<IActivationOfflineDeliveryService, DedActivationOfflineDeliveryService>();

        services.AddHttpClient<IPlatformValidationClient, HttpPlatformValidationClient>(client =>
        {
            if (provisioningGeneral != null && Uri.TryCreate(provisioningGeneral.PlatformApiBaseUrl, UriKind.Absolute, out var platformBaseUri))
            {
                client.BaseAddress = platformBaseUri;
                if (!string.IsNullOrWhiteSpace(provisioningGeneral.PlatformApiKey))
                    client.DefaultRequestHeaders.Add("X-Api-Key", provisioningGeneral.PlatformApiKey);
            }
        }).AddHttpMessageHandler<PlatformApiConnectivityHandler>();

        // The options are computed once, when the provider is built. A later provisioning change
        // is not seen by this provider.
        services.AddSingleton(BuildKillSwitchOptions(provisioningGeneral));
        // Registered as a singleton, so every resolution from this provider gets the same
        // enforcer, seeded with the failure count passed in.
        services.AddSingleton(provider => new KillSwitchEnforcer(
            provider.GetRequiredService<IPlatformValidationClient>(),
            provider.GetRequiredService<KillSwitchOptions>(),
            initialConsecutiveConnectivityFailures));

        services.AddHttpClient<IProvisioningUpdateClient, HttpProvisioningUpdateClient>(client =>
        {
            if (provisioningGeneral != null && Uri.TryCreate(provisioningGeneral.PlatformApiBaseUrl, UriKind.Absolute, out var platformBaseUri))
            {
                client.BaseAddress = platformBaseUri;
                if (!string.IsNullOrWhiteSpace(provisioningGeneral.PlatformApiKey))
                    client.DefaultRequestHeaders.Add("X-Api-Key", provisioningGeneral.PlatformApiKey);
            }
        }).AddHttpMessageHandler<PlatformApiConnectivityHandler>();

        return services.BuildServiceProvider();
    }

    /// <summary>
    /// Builds a new activation provider on every call, reading settings and provisioning again and
    /// starting from 0 connectivity failures. Its singletons are separate from those of the
    /// provider used during startup.
    /// </summary>
    public static ActivationDialog CreateActivationDialog()
    {
        var settingsStore = new ApplicationSettingsStore();
        var provisioningGeneral = new DedProvisioningSettingsReader().TryReadGeneralSettings();
        return BuildActivationServiceProvider(settingsStore, provisioningGeneral, 0)
            .GetRequiredService<ActivationDialog>();
    }

    /// <summary>
    /// Same construction as CreateActivationDialog, but resolves the renewal dialog. That dialog is
    /// registered by AddTenantActivationRenewalUi with the app icon, the header brush key and a
    /// true flag.
    /// </summary>
    public static Calritix.Platform.Activation.Ui.TenantActivationRenewalDialog CreateTenantActivationRenewalDialog()
    {
        var settingsStore = new ApplicationSettingsStore();
        var provisioningGeneral = new DedProvisioningSettingsReader().TryReadGeneralSettings();
        return BuildActivationServiceProvider(settingsStore, provisioningGeneral, 0)
            .GetRequiredService<Calritix.Platform.Activation.Ui.TenantActivationRenewalDialog>();
    }

    /// <summary>
    /// Same construction as the other factories. Each call creates a new provider, which holds its
    /// own MembershipDialog and HTTP clients.
    /// </summary>
    public static MembershipDialog CreateMembershipDialog()
    {
        var settingsStore = new ApplicationSettingsStore();
        var provisioningGeneral = new DedProvisioningSettingsReader().TryReadGeneralSettings();
        return BuildActivationServiceProvider(settingsStore, provisioningGeneral, 0)
            .GetRequiredService<MembershipDialog>();
    }

    private static KillSwitchOptions BuildKillSwitchOptions(ProvisioningGeneralSettings? provisioningGeneral)
    {
        // If the policy is missing or cannot be parsed, FailOpen is used. The failure
        // limit falls back to 2 when it is absent, zero or negative: 0 gives 2, and 5 stays 5.
        var policy = Enum.TryParse<KillSwitchPolicy>(provisioningGeneral?.KillSwitchPolicy, ignoreCase: true, out var parsed)
            ? parsed
            : KillSwitchPolicy.FailOpen;

        return new KillSwitchOptions
        {
            Policy = policy,
            MaxConsecutiveFailuresBeforeStop = provisioningGeneral?.KillSwitchMaxConsecutiveFailuresBeforeStop > 0
                ? provisioningGeneral.KillSwitchMaxConsecutiveFailuresBeforeStop
                : 2
        };
    }

    /// <summary>
    /// Only "1" or "true" turn developer mode on, compared without regard to case, so "True"
    /// counts. The value is not trimmed, so " true" does not count, and neither does an unset
    /// variable.
    /// </summary>
    private static bool IsDeveloperModeEnabled()
    {
        var v = Environment.GetEnvironmentVariable("CALRITIX_DEV_MODE");
        return StringComparer.OrdinalIgnoreCase.Equals(v, "1") || StringComparer.OrdinalIgnoreCase.Equals(v, "true");
    }

    /// <summary>
    /// Returns true only when a public key is provisioned, the license file exists, it parses, and
    /// its RSA signature verifies against that key. Any exception along the way yields false. The
    /// file is read from disk on every call, so a license written by the activation dialog is seen
    /// when startup checks again.
    /// </summary>
    public static bool IsActivationValid(ProvisioningGeneralSettings? provisioningGeneral)
    {
        try
        {
            if (provisioningGeneral == null || string.IsNullOrWhiteSpace(provisioningGeneral.ActivationPublicKeyPem))
                return false;

            if (!File.Exists(Calritix.Ded.Desktop.Activation.ActivationFileLocator.FilePath))
                return false;

            var license = ActivationLicenseFileFormat.Read(File.ReadAllBytes(Calritix.Ded.Desktop.Activation.ActivationFileLocator.FilePath));
            // The verifier is disposable, so using releases it when the method returns by any
            // path, including the catch.
            using var verifier = new RsaActivationLicenseVerifier(provisioningGeneral.ActivationPublicKeyPem);
            return verifier.Verify(license);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The tick handler is an async lambda running on the UI thread. If the check throws, the
    /// exception goes to the dispatcher, where OnDispatcherUnhandledException marks it handled. The
    /// finally block still clears the flag, so the next hourly tick tries again.
    /// </summary>
    private void StartKillSwitchBackgroundMonitor(
        IServiceProvider activationServices,
        Calritix.Ded.Desktop.Activation.DedActivationRuntimeStateStore runtimeStateStore,
        ProvisioningGeneralSettings? provisioningGeneral,
        bool developerModeEnabled,
        ActivationClaimsCache claimsCache)
    {
        killSwitchBackgroundTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromHours(1) };
        killSwitchBackgroundTimer.Tick += async (_, _) =>
        {
            if (killSwitchBackgroundCheckInFlight)
                return;

            killSwitchBackgroundCheckInFlight = true;
            try
            {
                // ConfigureAwait(true) keeps the continuation on the UI thread, which Shutdown and
                // the unsynchronised in-flight flag both need.
                var result = await RunKillSwitchCheckAsync(
                    activationServices, runtimeStateStore, provisioningGeneral, developerModeEnabled, claimsCache).ConfigureAwait(true);

                var isTrialExpired = string.Equals(result.SubscriptionStatus, "Expired", StringComparison.OrdinalIgnoreCase);
                if (!result.ShouldContinue || isTrialExpired)
                {
                    // The timer is stopped before Shutdown so that no further tick can start a
                    // check while the application is closing.
                    killSwitchBackgroundTimer?.Stop();
                    Shutdown(1);
                }
            }
            finally
            {
                killSwitchBackgroundCheckInFlight = false;
            }
        };
        killSwitchBackgroundTimer.Start();
    }

    /// <summary>
    /// RenewalReminderLeadDays defaults to 14 when a result is created without it.
    /// ShouldAutoShowMembershipDialog uses it as the renewal window.
    /// </summary>
    private sealed record KillSwitchCheckResult(bool ShouldContinue, string SubscriptionStatus, DateTimeOffset? SubscriptionEndDate, int RenewalReminderLeadDays = 14);

    /// <summary>
    /// Without provisioning settings or a product code, this returns NoUpdate without any network
    /// call. Otherwise the checker receives the product code, the path of the provisioning file
    /// next to the executable, and the locally recorded version, which is 0 when no runtime state
    /// exists.
    /// </summary>
    private static async Task<Calritix.Platform.ActivationClient.ProvisioningUpdateResult> CheckProvisioningUpdateAsync(
        IServiceProvider activationServices,
        Calritix.Ded.Desktop.Activation.DedActivationRuntimeStateStore runtimeStateStore,
        ProvisioningGeneralSettings? provisioningGeneral)
    {
        if (provisioningGeneral == null || string.IsNullOrWhiteSpace(provisioningGeneral.ProductCode))
            return Calritix.Platform.ActivationClient.ProvisioningUpdateResult.NoUpdate;

        var checker = new ProvisioningUpdateChecker(activationServices.GetRequiredService<IProvisioningUpdateClient>());
        var persisted = runtimeStateStore.TryRead();
        var currentVersion = persisted?.LocalProvisioningFileVersion ?? 0;
        var encFilePath = Path.Combine(AppContext.BaseDirectory, "calritix-provisioning.enc");

        var result = await checker.CheckAndApplyAsync(provisioningGeneral.ProductCode, encFilePath, currentVersion);

        // The version is saved only when an update was applied and a version was returned. The
        // with expression copies the rest of the persisted state unchanged, or starts from a new
        // default state when none was saved.
        if (result.Updated && result.NewVersion is { } newVersion)
            runtimeStateStore.Save((persisted ?? new Calritix.Platform.ActivationClient.ActivationRuntimeState()) with { LocalProvisioningFileVersion = newVersion });

        return result;
    }

    /// <summary>
    /// "None" and "PendingPayment" always show the dialog. "Active" shows it when the end date
    /// falls within the lead time. For example, with 14 lead days, an end date 10 days ahead gives
    /// true, an end date 20 days ahead gives false, and a date already past also gives true.
    /// "Active" without an end date, and any other status, gives false.
    /// </summary>
    private static bool ShouldAutoShowMembershipDialog(string subscriptionStatus, DateTimeOffset? subscriptionEndDate, int renewalReminderLeadDays)
    {
        if (string.Equals(subscriptionStatus, "None", StringComparison.OrdinalIgnoreCase)
            || string.Equals(subscriptionStatus, "PendingPayment", StringComparison.OrdinalIgnoreCase))
            return true;

        if (string.Equals(subscriptionStatus, "Active", StringComparison.OrdinalIgnoreCase)
            && subscriptionEndDate is { } endDate)
        {
            return endDate <= DateTimeOffset.UtcNow.AddDays(renewalReminderLeadDays);
        }

        return false;
    }

    /// <summary>
    /// Only these three statuses count as recoverable through the membership dialog, compared
    /// without regard to case. Any other status that blocks the app exits without offering the
    /// dialog.
    /// </summary>
    private static bool IsSubscriptionBlockRecoverableViaMembershipDialog(string subscriptionStatus) =>
        string.Equals(subscriptionStatus, "Paused",    StringComparison.OrdinalIgnoreCase)
        || string.Equals(subscriptionStatus, "Cancelled", StringComparison.OrdinalIgnoreCase)
        || string.Equals(subscriptionStatus, "Expired",   StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads the settings once and builds the main container from them. A settings change made
    /// later in the session needs a new container, which in practice means a restart.
    /// </summary>
    private static IServiceProvider BuildServiceProvider(ApplicationSettingsStore settingsStore,
                                                        ProvisioningGeneralSettings? provisioningGeneral,
                                                        ActivationClaimsCache activationClaimsCache)
    {
        var services = new ServiceCollection();
        var settings = settingsStore.Read();
        services.AddSingleton(settingsStore);
        services.AddSingleton<ActivationClaimsCache>(activationClaimsCache);
        // The connector is created eagerly and registered as one shared instance. Netsis, Logo and
        // LogoJHROnPremise connect through SqlErp, with LogoJHROnPremise also receiving
        // LogoJhrExport. LogoBulutErp, LogoJHR and Dia use the WebServiceErp fields. Any other
        // ErpType value falls back to a Netsis connector over SqlErp.
        IErpConnector erpConnector = settings.ErpType switch
        {
            ErpType.Netsis => new NetsisErpConnector(KestakipDatabaseProvisioner.BuildErpConnectionString(settings.SqlErp.ServerName, settings.SqlErp.Port, settings.SqlErp.DatabaseName, settings.SqlErp.UserName, settings.SqlErp.Password, settings.SqlErp.UseIntegratedSecurity, settings.SqlErp.TrustServerCertificate, settings.SqlErp.Encrypt)),
            ErpType.Logo => new LogoErpConnector(KestakipDatabaseProvisioner.BuildErpConnectionString(settings.SqlErp.ServerName, settings.SqlErp.Port, settings.SqlErp.DatabaseName, settings.SqlErp.UserName, settings.SqlErp.Password, settings.SqlErp.UseIntegratedSecurity, settings.SqlErp.TrustServerCertificate, settings.SqlErp.Encrypt)),
            ErpType.LogoJHROnPremise => new LogoJHROnPremiseErpConnector(KestakipDatabaseProvisioner.BuildErpConnectionString(settings.SqlErp.ServerName, settings.SqlErp.Port, settings.SqlErp.DatabaseName, settings.SqlErp.UserName, settings.SqlErp.Password, settings.SqlErp.UseIntegratedSecurity, settings.SqlErp.TrustServerCertificate, settings.SqlErp.Encrypt), settings.LogoJhrExport),
            ErpType.LogoBulutErp => new LogoBulutErpConnector(settings.WebServiceErp.BaseUrl, settings.WebServiceErp.CompanyCode, settings.WebServiceErp.UserName, settings.WebServiceErp.Password, settings.WebServiceErp.ApiKey, settings.WebServiceErp.ApiSecret),
            ErpType.LogoJHR => new LogoJHRConnector(settings.WebServiceErp.BaseUrl, settings.WebServiceErp.CompanyCode, settings.WebServiceErp.UserName, settings.WebServiceErp.Password, settings.WebServiceErp.ApiKey, settings.WebServiceErp.ApiSecret),
            ErpType.Dia => new DiaErpConnector(settings.WebServiceErp.BaseUrl, settings.WebServiceErp.CompanyCode, settings.WebServiceErp.UserName, settings.WebServiceErp.Password, settings.WebServiceErp.ApiKey, settings.WebServiceErp.ApiSecret),
            _ => new NetsisErpConnector(KestakipDatabaseProvisioner.BuildErpConnectionString(settings.SqlErp.ServerName, settings.SqlErp.Port, settings.SqlErp.DatabaseName, settings.SqlErp.UserName, settings.SqlErp.Password, settings.SqlErp.UseIntegratedSecurity, settings.SqlErp.TrustServerCertificate, settings.SqlErp.Encrypt))
        };
        services.AddSingleton(erpConnector);
        services.AddSingleton<KestakipDataService>();
        services.AddSingleton<AccrualService>();
        services.AddSingleton<DedProvisioningSettingsReader>();

        services.AddSingleton<IActivationRuntimeStateStore, DedActivationRuntimeStateStore>();
        services.AddTransient<PlatformApiConnectivityHandler>();

        var activationFormProductCode = string.IsNullOrWhiteSpace(provisioningGeneral?.ProductCode)
            ? "kestakip"
            : provisioningGeneral.ProductCode;
        services.AddActivationRequestUi(new ActivationRequestFormOptions(
            activationFormProductCode, "Calritix Kesinti Takip", DedAppIcon.TryLoad()));
        // What ActivationRequestControl's view model needs besides AddActivationRequestUi.
        services.AddHttpClient<IActivationRequestClient, HttpActivationRequestClient>(client =>
        {
            if (provisioningGeneral != null && Uri.TryCreate(provisioningGeneral.PlatformApiBaseUrl, UriKind.Absolute, out var platformBaseUri))
            {
                client.BaseAddress = platformBaseUri;
                if (!string.IsNullOrWhiteSpace(provisioningGeneral.PlatformApiKey))
                    client.DefaultRequestHeaders.Add("X-Api-Key", provisioningGeneral.PlatformApiKey);
            }
        }).AddHttpMessageHandler<PlatformApiConnectivityHandler>();
        services.AddSingleton<IActivationLicenseAcceptor, DedLicenseAcceptor>();
        services.AddSingleton<IEmailSender, MailKitEmailSender>();
        services.AddSingleton<IActivationOfflineDeliveryService, DedActivationOfflineDeliveryService>();

        // The same tenant-id provider and activation-info store types as in the pre-login
        // container. Each container creates its own instances.
        services.AddSingleton<Calritix.Platform.Activation.Ui.ICurrentTenantIdProvider, DedCurrentTenantIdProvider>();
        services.AddSingleton<IServiceActivationInfoStore, DedServiceActivationInfoStore>();

        services.AddHttpClient<ISelfServiceMembershipClient, HttpSelfServiceMembershipClient>(client =>
        {
            if (provisioningGeneral != null && Uri.TryCreate(provisioningGeneral.PlatformApiBaseUrl, UriKind.Absolute, out var platformBaseUri))
            {
                client.BaseAddress = platformBaseUri;
                if (!string.IsNullOrWhiteSpace(provisioningGeneral.PlatformApiKey))
                    client.DefaultRequestHeaders.Add("X-Api-Key", provisioningGeneral.PlatformApiKey);
            }
        }).AddHttpMessageHandler<PlatformApiConnectivityHandler>();
        services.AddSelfServiceMembershipUi();
        services.AddTransient<ICheckoutDialogThemeApplier, DedCheckoutDialogThemeApplier>();
        services.AddTransient<IOnlineCheckoutPresenter, WebView2OnlineCheckoutPresenter>();

        services.AddHttpClient<ISelfServiceTenantUserClient, HttpSelfServiceTenantUserClient>(client =>
        {
            if (provisioningGeneral != null && Uri.TryCreate(provisioningGeneral.PlatformApiBaseUrl, UriKind.Absolute, out var platformBaseUri))
            {
                client.BaseAddress = platformBaseUri;
                if (!string.IsNullOrWhiteSpace(provisioningGeneral.PlatformApiKey))
                    client.DefaultRequestHeaders.Add("X-Api-Key", provisioningGeneral.PlatformApiKey);
            }
        }).AddHttpMessageHandler<PlatformApiConnectivityHandler>();
        services.AddTenantUsersUi();

        // Registers the ITenantAdminStatusRefresher that OnStartup calls right after this
        // container is built.
        services.AddTenantAdminStatusRefresherUi();

        services.AddHttpClient<ISelfServiceTenantContactClient, HttpSelfServiceTenantContactClient>(client =>
        {
            if (provisioningGeneral != null && Uri.TryCreate(provisioningGeneral.PlatformApiBaseUrl, UriKind.Absolute, out var platformBaseUri))
            {
                client.BaseAddress = platformBaseUri;
                if (!string.IsNullOrWhiteSpace(provisioningGeneral.PlatformApiKey))
                    client.DefaultRequestHeaders.Add("X-Api-Key", provisioningGeneral.PlatformApiKey);
            }
        }).AddHttpMessageHandler<PlatformApiConnectivityHandler>();
        services.AddContactPreferencesUi();

        // The feed URL delegate reads provisioning again each time it is called and gives null
        // when the file or section cannot be read. The prompt delegate wraps a synchronous Yes/No
        // message box in a completed task, and returns true only when Yes is chosen.
        services.AddUpdateCheckUi(_ => new UpdateCheckOptions(
            () => new DedProvisioningSettingsReader().TryReadGeneralSettings()?.VelopackUpdateFeedUrl,
            message => Task.FromResult(AppMessageBox.Show(message, "Güncelleme Mevcut", MessageBoxButton.YesNo, MessageBoxImage.Information) ==
                MessageBoxResult.Yes)));

        // The About view and its view model are singletons, so they keep their state for the life
        // of the container. MainWindow is transient and is resolved once in OnStartup.
        services.AddSingleton<Calritix.Ded.Desktop.ViewModels.AboutViewModel>();
        services.AddSingleton<Calritix.Ded.Desktop.Views.AboutView>();
        services.AddTransient<MainWindow>();
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// Setting Handled keeps WPF from ending the process on a UI-thread exception. The report is
    /// started without waiting for it, so the handler returns at once.
    /// </summary>
    private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        e.Handled = true;
        _ = HandleUnhandledExceptionAsync(e.Exception);
    }

    /// <summary>
    /// There is no Handled flag on this event. An exception object that is not an Exception is
    /// ignored without logging.
    /// </summary>
    private void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        if (e.ExceptionObject is Exception ex)
            _ = HandleUnhandledExceptionAsync(ex);
    }

    /// <summary>
    /// Logs first, so the error is recorded even if the dialog or the email fails. Settings are
    /// read fresh, and when reading fails, only a plain OK dialog is shown. A send failure produces
    /// a warning dialog instead of an exception, so the reporting path raises nothing of its own.
    /// </summary>
    private static async Task HandleUnhandledExceptionAsync(Exception ex)
    {
        Serilog.Log.Error(ex, "Yakalanmamis istisna.");
        var settings = TryReadSettings();
        var canSend = settings != null && SupportEmailService.CanSend(settings);
        var result = AppMessageBox.Show(
            canSend
                ? "Beklenmeyen bir hata oluştu:\n\n" + ex.Message + "\n\nHata raporu destek ekibine gönderilsin mi?"
                : "Beklenmeyen bir hata oluştu:\n\n" + ex.Message,
            "Uygulama Hatası",
            canSend ? MessageBoxButton.YesNo : MessageBoxButton.OK,
            MessageBoxImage.Error);

        if (!canSend || result != MessageBoxResult.Yes)
            return;

        try
        {
            await SupportEmailService.SendErrorReportAsync(settings!, ex);
            AppMessageBox.Show("Hata raporu destek ekibine gönderildi.", "Rapor Gönderildi", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch
        {
            AppMessageBox.Show("Hata raporu gönderilemedi. Lütfen destek ekibiyle iletişime geçin.", "Gönderim Hatası", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Any failure to read the settings store yields null, which callers treat as meaning that no
    /// error report can be sent.
    /// </summary>
    private static Calritix.Ded.Domain.Settings.ApplicationSettings? TryReadSettings()
    {
        try { return new ApplicationSettingsStore().Read(); }
        catch { return null; }
    }

    /// <summary>
    /// The timer is stopped first so that no check starts during teardown. The owner window is
    /// closed next, and the log is flushed last so that entries written while exiting are kept.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        killSwitchBackgroundTimer?.Stop();
        _ownerWindow?.Close();
        _ownerWindow = null;
        Log.CloseAndFlush();
        base.OnExit(e);
    }
}
