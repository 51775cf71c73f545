/*
 * Boots a WPF desktop application through an ordered chain of gates, then keeps a licence watchdog
 * running. Main runs the Velopack hook before any WPF object exists. OnStartup reads the
 * provisioning settings and the persisted connectivity-failure count before the
 * dependency-injection host is built, then starts the host and shows the splash. It then passes
 * through provisioning, activation, kill-switch, database, company and login checks, and any of
 * these can end the process. The static Host and one runtime-state store instance are shared by
 * the startup path, the hourly background kill-switch timer and RestartLoginAsync.
 */
using System.IO;
using Serilog;

using System.Windows;
using System.Windows.Threading;
using Calritix.Bvas.Core.Entities;
using Calritix.Bvas.Core.Enums;
using Calritix.Bvas.Core.Interfaces.Persistence;
using Calritix.Bvas.Core.Interfaces.Settings;
using Calritix.Bvas.Core.Interfaces.Theme;
using Calritix.Platform.Activation.Ui;
using Calritix.Platform.Common.Activation;
using Calritix.Platform.ActivationClient;
using Calritix.Platform.MessageBox.Ui;
using Calritix.Platform.Update.Ui;
using Calritix.Bvas.Ui.Activation;
using Calritix.Bvas.Ui.Infrastructure;
using Calritix.Bvas.Ui.Services;
using Calritix.Bvas.Ui.ViewModels.Splash;
using Calritix.Bvas.Ui.Views.Login;
using Calritix.Bvas.Ui.Views.Main;
using Calritix.Bvas.Ui.Views.Setup;
using Calritix.Bvas.Ui.Views.Splash;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Syncfusion.Licensing;
using Syncfusion.SfSkinManager;
using Velopack;

namespace Calritix.Bvas.Ui;

public partial class App : Application
{
    /// <summary>
    /// Created only after the main window is shown, so it stays null if startup stops earlier;
    /// OnExit relies on the null-conditional stop for that case.
    /// </summary>
    private DispatcherTimer? killSwitchBackgroundTimer;
    /// <summary>
    /// Prevents overlapping ticks: it is set before the awaited check and cleared in finally, so a
    /// tick that arrives while a check is still awaiting returns at once.
    /// </summary>
    private bool killSwitchBackgroundCheckInFlight;

    /// <summary>
    /// Assigned once in OnStartup. The static helpers below resolve their services through it, so
    /// they must not run before the host is built.
    /// </summary>
    public static IHost Host { get; private set; } = default!;

    [STAThread]
    private static void Main(string[] args)
    {
        // Velopack gets control before WPF starts, so install and update hook invocations can be
        // handled and may exit the process without showing any UI.
        VelopackApp.Build().Run();

        var app = new App();
        app.InitializeComponent();
        // Run blocks until the application shuts down; OnStartup is raised from inside it.
        app.Run();
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        try
        {
            // Registered before any Syncfusion control is created, including the splash and the
            // themed dialogs shown later.
            SyncfusionLicenseProvider.RegisterLicense(
                "YOUR-SYNCFUSION-LICENSE-KEY");

            // Relative path, so the folder is created under the current working directory, which
            // is not necessarily the executable's folder.
            Directory.CreateDirectory("logs");

            // Read before the host exists because HostBuilderFactory takes it as input. It may be
            // null, and the helpers below treat null as "not activated" or "nothing to update".
            var provisioningGeneral = new BvsaProvisioningSettingsReader()
                .TryReadGeneralSettings();
            var activationRuntimeStateStorePreDi = new BvsaActivationRuntimeStateStore();
            // Seeds the host with the persisted failure streak so consecutive connectivity
            // failures keep counting across restarts; a missing state starts at 0. This same store
            // instance is passed to every later read and save.
            var consecutiveFailures = activationRuntimeStateStorePreDi.TryRead()?.ConsecutiveConnectivityFailures ?? 0;

            Host = HostBuilderFactory.Create(
                provisioningGeneral: provisioningGeneral,
                initialConsecutiveConnectivityFailures: consecutiveFailures);
            ExceptionManager.Register(this);
            await Host.StartAsync();

            var themeManager = Host.Services.GetRequiredService<IThemeManager>();
            var settingsStore = Host.Services.GetRequiredService<IApplicationSettingsStore>();

            // Loaded before the splash so the first window already uses the theme; CurrentTheme
            // later chooses Windows11Dark or Windows11Light for the Syncfusion dialogs.
            themeManager.Load();

            var splash = Host.Services.GetRequiredService<SplashView>();
            splash.Show();

            // Initialization runs only when the splash's DataContext is a SplashViewModel;
            // otherwise the splash is shown and closed straight away.
            if (splash.DataContext is SplashViewModel splashViewModel)
            {
                await splashViewModel.InitializeAsync();
            }

            splash.Close();
            // Checked only after the splash closes. A missing file ends the process with exit code
            // 1, and the message shows the expected path next to the executable.
            if (!ProvisioningSettingsService.Exists())
            {
                AppMessageBox.Show(
                    $"Uygulama kurulum dosyası bulunamadı.\n\nBeklenen konum:\n{Path.Combine(AppContext.BaseDirectory, "calritix-provisioning.enc")}\n\nLütfen yetkili kurulum paketi ile yeniden yükleyin.",
                    "Geçersiz Kurulum",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                Shutdown(1);
                return;
            }

            try
            {
                // Read, apply, write copies the provisioned values into the stored settings before
                // the database step reads them. Any exception, such as from an unreadable
                // provisioning file, is treated as an invalid install and exits with code 1.
                var appSettings = settingsStore.Read();
                ProvisioningSettingsService.ApplyToSettings(appSettings);
                settingsStore.Write(appSettings);
            }
            catch (Exception provEx)
            {
                AppMessageBox.Show(
                    $"Provisioning dosyası okunamadı:\n\n{provEx.Message}\n\nLütfen yetkili kurulum paketi ile yeniden yükleyin.",
                    "Geçersiz Kurulum",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                Shutdown(1);
                return;
            }

            // Evaluated once and passed to the kill-switch helpers. Here it only lets startup
            // continue after an activation dialog that did not produce a valid licence.
            var developerModeEnabled = IsDeveloperModeEnabled();

            // Validity is checked again after the dialog closes because the dialog may have
            // written a new licence file. In developer mode startup continues even if the licence
            // is still invalid.
            if (!IsActivationValid(provisioningGeneral))
            {
                var activationDialog = Host.Services.GetRequiredService<ActivationDialog>();
                SfSkinManager.SetTheme(activationDialog,
                    new Theme(themeManager.CurrentTheme == AppTheme.Dark ? "Windows11Dark" : "Windows11Light"));
                activationDialog.ShowDialog();

                if (!IsActivationValid(provisioningGeneral) && !developerModeEnabled)
                {
                    AppMessageBox.Show(
                        "Aktivasyon tamamlanmadığı için Calritix BVAS çalışamıyor. Lütfen Aktivasyon sihirbazını tamamlayın ya da onay bekleyen talebinizin sonucunu bekleyin.",
                        "Aktivasyon Gerekli",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    Shutdown(1);
                    return;
                }
            }

            // Runs after activation so a licence written by the dialog supplies the claims and
            // tenant. The result also drives the membership prompt shown after login.
            var killSwitchResult = await RunKillSwitchCheckAsync(
                activationRuntimeStateStorePreDi, provisioningGeneral, developerModeEnabled);

            await Host.Services.GetRequiredService<ITenantAdminStatusRefresher>().RefreshAsync();

            // An "Expired" subscription blocks startup even when the enforcer says to continue;
            // the comparison ignores case.
            var subscriptionBlocksLicenseUi = string.Equals(
                killSwitchResult.SubscriptionStatus,
                "Expired",
                StringComparison.OrdinalIgnoreCase);

            if (!killSwitchResult.ShouldContinue || subscriptionBlocksLicenseUi)
            {
                var state = activationRuntimeStateStorePreDi.TryRead();
                var providerActivated = IsActivationValid(provisioningGeneral);
                // In the blocked case, a tenant admin with a valid licence and a Paused, Cancelled
                // or Expired subscription gets the membership dialog. The process still exits with
                // code 1 afterwards, so any renewal takes effect on the next start.
                if (providerActivated && state is not null && state.IsTenantAdmin
                    && IsSubscriptionBlockRecoverableViaMembershipDialog(killSwitchResult.SubscriptionStatus))
                {
                    var membershipDialog = Host.Services.GetRequiredService<MembershipDialog>();
                    SfSkinManager.SetTheme(membershipDialog,
                        new Theme(themeManager.CurrentTheme == AppTheme.Dark ? "Windows11Dark" : "Windows11Light"));
                    membershipDialog.ShowDialog();
                }

                Shutdown(1);
                return;
            }

            var databaseProvisioner = Host.Services.GetRequiredService<IApplicationDatabaseProvisioner>();

            DatabaseConnectionTestResult dbResult;
            // A thrown exception becomes a failed result that carries its message, so both kinds
            // of failure lead to the setup window.
            try
            {
                dbResult = await databaseProvisioner.VerifyConnectionAsync(settingsStore.Read().Database);
            }
            catch (Exception ex)
            {
                dbResult = new DatabaseConnectionTestResult(
                    false, false, false, false, false,
                    $"Uygulama veritabanına bağlanılamadı: {ex.Message}");
            }

            if (!dbResult.Success)
            {
                var dbWindow = Host.Services.GetRequiredService<DatabaseSetupWindow>();
                // Cancelling the setup window exits with the default code 0, unlike the licence
                // failures, which use 1. Migrations are not run on this branch.
                var setupResult = dbWindow.ShowDialog();
                if (setupResult != true)
                {
                    Shutdown();
                    return;
                }
            }
            else
            {
                var runtimeDb = settingsStore.Read().Database;
                // Migration failures are reported but not fatal, and startup continues with the
                // existing schema.
                if (runtimeDb.ApplyMigrationsOnStartup)
                {
                    try
                    {
                        await databaseProvisioner.MigrateAsync(runtimeDb);
                    }
                    catch (Exception ex)
                    {
                        AppMessageBox.Show(
                            $"Veritabanı güncellemesi (migration) uygulanamadı: {ex.Message}\n\nUygulama devam edecek, ancak bazı yeni özellikler (ör. Şifremi Unuttum) çalışmayabilir.",
                            "Migration Hatası",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                }
            }

            // Provisioning was read at the very start of OnStartup, so a newly downloaded file
            // only takes effect on the next launch; the message asks for that restart.
            var provisioningUpdateResult = await CheckProvisioningUpdateAsync(
                activationRuntimeStateStorePreDi, provisioningGeneral);
            if (provisioningUpdateResult.Updated)
            {
                AppMessageBox.Show(
                    "Provizyon ayarları güncellendi. Değişikliklerin uygulanması için lütfen uygulamayı yeniden başlatın.",
                    "Provizyon Güncellendi",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            var appCompanyRepository = Host.Services.GetRequiredService<ICompanyRepository>();
            var companies = await appCompanyRepository.GetAllAsync();
            // Inactive companies do not count. With none active, the creation wizard must complete
            // or the app exits with code 0.
            var companyExists = companies.Any(c => c.IsActive);

            if (!companyExists)
            {
                var companyWindow = Host.Services.GetRequiredService<CompanyCreationWizardWindow>();
                var companyCreated = companyWindow.ShowDialog();

                if (companyCreated != true)
                {
                    Shutdown();
                    return;
                }
            }

            var loginView = Host.Services.GetRequiredService<LoginView>();
            var loggedIn = loginView.ShowDialog();

            if (loggedIn != true)
            {
                Shutdown();
                return;
            }

            // Tenant kullanicilarina gosterilmez.

            var activationRuntimeState = activationRuntimeStateStorePreDi.TryRead();

            // Uses the same admin and licence conditions as the blocked path, but the trigger is
            // ShouldAutoShowMembershipDialog. Startup continues whatever the dialog returns.
            if (IsActivationValid(provisioningGeneral) && activationRuntimeState is not null && activationRuntimeState.IsTenantAdmin
                && ShouldAutoShowMembershipDialog(
                    killSwitchResult.SubscriptionStatus,
                    killSwitchResult.SubscriptionEndDate,
                    killSwitchResult.RenewalReminderLeadDays))
            {
                var membershipDialog = Host.Services.GetRequiredService<MembershipDialog>();
                SfSkinManager.SetTheme(membershipDialog,
                    new Theme(themeManager.CurrentTheme == AppTheme.Dark ? "Windows11Dark" : "Windows11Light"));
                membershipDialog.ShowDialog();
            }

            var mainWindow = Host.Services.GetRequiredService<MainWindow>();
            // Set explicitly because other windows were opened and closed first; RestartLoginAsync
            // finds the current main window through this property.
            this.MainWindow = mainWindow;
            mainWindow.Show();

            // Auto-check for updates at startup
            var updateVm = Host.Services.GetRequiredService<UpdateCheckViewModel>();
            // The update check starts here and is not awaited, so startup does not wait for its
            // outcome.
            updateVm.CheckCommand.Execute(null);

            // Started last, so background checks never overlap the startup dialogs.
            StartKillSwitchBackgroundMonitor(activationRuntimeStateStorePreDi, provisioningGeneral, developerModeEnabled);
        }
        catch (Exception ex)
        {
            // Any exception that escapes the steps above shows the full exception text and exits
            // with code 1.
            AppMessageBox.Show(ex.ToString(), "Başlama Hatası", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    private static bool IsDeveloperModeEnabled()
    {
        var env = Environment.GetEnvironmentVariable("CALRITIX_DEV_MODE");
        // Accepts "1" or "true" in any letter case; any other value, or no variable at all, means
        // off.
        return string.Equals(env, "1", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(env, "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Valid only when the provisioning has a public key, the licence file exists and its signature
    /// verifies. Any exception while reading or verifying yields false instead of propagating.
    /// </summary>
    private static bool IsActivationValid(ProvisioningGeneralSettings? provisioningGeneral)
    {
        try
        {
            if (provisioningGeneral is null || string.IsNullOrWhiteSpace(provisioningGeneral.ActivationPublicKeyPem))
            {
                return false;
            }

            if (!File.Exists(ActivationFileLocator.FilePath))
            {
                return false;
            }

            var license = ActivationLicenseFileFormat.Read(File.ReadAllBytes(ActivationFileLocator.FilePath));

            // The provisioning's embedded public key is the single authoritative verification key.
            using var verifier = new RsaActivationLicenseVerifier(provisioningGeneral.ActivationPublicKeyPem);
            return verifier.Verify(license);
        }
        catch
        {
            return false;
        }
    }

    private static bool ShouldAutoShowMembershipDialog(
        string subscriptionStatus,
        DateTimeOffset? subscriptionEndDate,
        int renewalReminderLeadDays)
    {
        // For example, "None" or "PendingPayment" always prompts. For "Active" with the default
        // lead of 14 days, an end date 10 days away falls before now+14 and prompts, while one 20
        // days away does not. "Active" without an end date, or any other status, never prompts.
        if (string.Equals(subscriptionStatus, "None", StringComparison.OrdinalIgnoreCase)
            || string.Equals(subscriptionStatus, "PendingPayment", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.Equals(subscriptionStatus, "Active", StringComparison.OrdinalIgnoreCase)
            && subscriptionEndDate.HasValue)
        {
            var cutoff = DateTimeOffset.UtcNow.AddDays(renewalReminderLeadDays);
            return subscriptionEndDate.Value <= cutoff;
        }

        return false;
    }

    /// <summary>
    /// <c>Paused</c> / <c>Cancelled</c> / <c>Expired</c> iken yonetici <see cref="MembershipDialog"/> acarak durumu giderebilir.
    /// </summary>
    private static bool IsSubscriptionBlockRecoverableViaMembershipDialog(string subscriptionStatus)
    {
        return string.Equals(subscriptionStatus, "Paused", StringComparison.OrdinalIgnoreCase)
            || string.Equals(subscriptionStatus, "Cancelled", StringComparison.OrdinalIgnoreCase)
            || string.Equals(subscriptionStatus, "Expired", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The default of 14 applies only to the early "Unknown" result below; otherwise the lead days
    /// are copied from the enforcer's decision.
    /// </summary>
    private sealed record KillSwitchCheckResult(
        bool ShouldContinue,
        string SubscriptionStatus,
        DateTimeOffset? SubscriptionEndDate,
        int RenewalReminderLeadDays = 14);

    /// <summary>
    /// Asks the platform (through <see cref="KillSwitchEnforcer"/>) whether this licence may keep
    /// running, stores the connectivity-failure streak in the runtime state so it survives a
    /// restart, and returns the verdict with the subscription details. Without a verified licence
    /// tenant nothing can be validated, so the application does not continue.
    /// </summary>
    private static async Task<KillSwitchCheckResult> RunKillSwitchCheckAsync(
        BvsaActivationRuntimeStateStore runtimeStateStore,
        ProvisioningGeneralSettings? provisioningGeneral,
        bool developerModeEnabled)
    {
        // The verified licence's claims are what the settings cloud backup (Parameters) works with.
        if (TryReadLicenseClaims(provisioningGeneral) is { } claims)
        {
            // Cached only when the signature verifies; otherwise the cache keeps whatever it
            // already held.
            Host.Services.GetRequiredService<ActivationClaimsCache>().Set(claims);
        }

        var tenantId = Host.Services.GetRequiredService<ICurrentTenantIdProvider>().TryGetCurrentTenantId();
        if (tenantId is null)
        {
            // With no tenant the check fails closed with status "Unknown". No message box is shown
            // and the failure streak is not saved on this path.
            return new KillSwitchCheckResult(false, "Unknown", null);
        }

        // A blank product code falls back to the reader's default.
        var productCode = string.IsNullOrWhiteSpace(provisioningGeneral?.ProductCode) ? BvsaProvisioningSettingsReader.DefaultProductCode : provisioningGeneral.ProductCode;

        var persisted = runtimeStateStore.TryRead();
        var serviceActivationInfo = Host.Services.GetRequiredService<IServiceActivationInfoStore>().TryRead();
        var request = new PlatformValidationRequest(
            productCode,
            tenantId.Value,
            Host.Services.GetRequiredService<Calritix.Platform.Common.Activation.IMachineFingerprintProvider>().GetFingerprint(),
            persisted?.ActivatedUserEmail,
            serviceActivationInfo?.SubscriptionId);

        var enforcer = Host.Services.GetRequiredService<KillSwitchEnforcer>();
        var decision = await enforcer.CheckAsync(request).ConfigureAwait(true);

        // Read again: the state may have been written meanwhile (activation, provisioning update).
        var current = runtimeStateStore.TryRead() ?? persisted ?? new ActivationRuntimeState();
        // The with-expression copies every other field of the latest state and replaces only the
        // failure count.
        runtimeStateStore.Save(current with { ConsecutiveConnectivityFailures = enforcer.ConsecutiveConnectivityFailures });

        if (!decision.ShouldContinue)
        {
            // Logged and shown on every block, including blocks found by the hourly timer just
            // before it shuts the application down.
            Log.Warning("Kill-switch blocked the application: {Reason} (subscription {Status})", decision.Reason, decision.SubscriptionStatus);
            AppMessageBox.Show(
                $"Calritix BVAS lisansı doğrulanamadı:\n\n{decision.Reason}",
                "Lisans Doğrulama",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        return new KillSwitchCheckResult(
            decision.ShouldContinue,
            decision.SubscriptionStatus,
            decision.SubscriptionEndDate,
            decision.RenewalReminderLeadDays);
    }

    /// <summary>
    /// Claims of the stored licence, only when its signature verifies against the provisioned key.
    /// </summary>
    private static ActivationLicenseClaims? TryReadLicenseClaims(ProvisioningGeneralSettings? provisioningGeneral)
    {
        try
        {
            if (provisioningGeneral is null || string.IsNullOrWhiteSpace(provisioningGeneral.ActivationPublicKeyPem)
                || !File.Exists(ActivationFileLocator.FilePath))
            {
                return null;
            }

            var license = ActivationLicenseFileFormat.Read(File.ReadAllBytes(ActivationFileLocator.FilePath));
            using var verifier = new RsaActivationLicenseVerifier(provisioningGeneral.ActivationPublicKeyPem);
            // The payload is parsed as JSON only after verification; a licence that fails
            // verification yields null.
            return verifier.Verify(license) ? ActivationLicenseClaims.FromJsonBytes(license.Payload) : null;
        }
        catch
        {
            return null;
        }
    }

    private static async Task<ProvisioningUpdateResult> CheckProvisioningUpdateAsync(
        BvsaActivationRuntimeStateStore runtimeStateStore,
        ProvisioningGeneralSettings? provisioningGeneral)
    {
        // Without a product code the update server is never queried.
        if (provisioningGeneral is null || string.IsNullOrWhiteSpace(provisioningGeneral.ProductCode))
        {
            return ProvisioningUpdateResult.NoUpdate;
        }

        var updateChecker = new ProvisioningUpdateChecker(
            Host.Services.GetRequiredService<IProvisioningUpdateClient>());

        var persisted = runtimeStateStore.TryRead();
        // A missing state or version is passed to the checker as 0.
        var localVersion = persisted?.LocalProvisioningFileVersion ?? 0;

        var provisioningPath = Path.Combine(AppContext.BaseDirectory, "calritix-provisioning.enc");

        var result = await updateChecker.CheckAndApplyAsync(
            provisioningGeneral.ProductCode,
            provisioningPath,
            localVersion).ConfigureAwait(true);

        if (result.Updated && result.NewVersion is { } latestVersion)
        {
            // With no persisted state, a default record is created that holds only the new
            // version. An update result without NewVersion saves nothing.
            runtimeStateStore.Save((persisted ?? new ActivationRuntimeState(
                null, 0, null, null, null, null, false, 0, null, null, false, null, null, null, null)) with
            {
                LocalProvisioningFileVersion = latestVersion
            });
        }

        return result;
    }

    private void StartKillSwitchBackgroundMonitor(
        BvsaActivationRuntimeStateStore runtimeStateStore,
        ProvisioningGeneralSettings? provisioningGeneral,
        bool developerModeEnabled)
    {
        killSwitchBackgroundTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromHours(1)
        };

        // Runs on the dispatcher thread. ConfigureAwait(true) keeps the continuation there, so
        // Shutdown and the message boxes run on the UI thread.
        killSwitchBackgroundTimer.Tick += async (_, _) =>
        {
            if (killSwitchBackgroundCheckInFlight)
            {
                return;
            }

            killSwitchBackgroundCheckInFlight = true;
            try
            {
                var backgroundKillSwitchResult = await RunKillSwitchCheckAsync(
                    runtimeStateStore, provisioningGeneral, developerModeEnabled).ConfigureAwait(true);

                var blockedBySubscription = string.Equals(
                    backgroundKillSwitchResult.SubscriptionStatus,
                    "Expired",
                    StringComparison.OrdinalIgnoreCase);

                if (!backgroundKillSwitchResult.ShouldContinue || blockedBySubscription)
                {
                    // Stopped before Shutdown so no further ticks fire while the application
                    // closes.
                    killSwitchBackgroundTimer?.Stop();
                    Shutdown(1);
                }
            }
            finally
            {
                // Cleared in finally, so an exception from the check does not leave all later
                // ticks skipped.
                killSwitchBackgroundCheckInFlight = false;
            }
        };

        killSwitchBackgroundTimer.Start();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        killSwitchBackgroundTimer?.Stop();

        // Host is declared default!, so it is still null when startup failed before the host was
        // built.
        if (Host is not null)
        {
            // StopAsync runs on the thread pool and is waited on there, so its continuations do
            // not need the UI thread that is blocked here.
            Task.Run(() => Host.StopAsync()).GetAwaiter().GetResult();
            Host.Dispose();
        }

        // Flushed last, so log events written while the host stops are kept.
        Log.CloseAndFlush();
        base.OnExit(e);
    }

    /// <summary>
    /// Ana pencereyi kapatip login/ana pencere akisini yeniden baslatir.
    /// </summary>
    public async Task RestartLoginAsync()
    {
        // 1. Eski MainWindow'u kapat — Closed olayi TaskCompletionSource ile bildirilir.
        if (MainWindow is MainWindow { } mainWindow)
        {
            // The TaskCompletionSource turns the Closed event into something awaitable, and the
            // handler removes itself so the old window is not kept referenced.
            var tcs = new TaskCompletionSource();
            EventHandler? onClosed = null;
            onClosed = (s, e) =>
            {
                mainWindow.Closed -= onClosed;
                tcs.SetResult();
            };
            mainWindow.Closed += onClosed;
            // The await below completes only when this call actually leads to the window closing.
            mainWindow.Logout();

            await tcs.Task;
        }

        // 2. Login penceresini goster — kullanici tekrar oturum acar
        var loginView = Host.Services.GetRequiredService<LoginView>();
        var loggedIn = loginView.ShowDialog();
        if (loggedIn != true)
        {
            Shutdown();
            return;
        }

        // 3. Yeni MainWindow olustur ve ac
        var newMainWindow = Host.Services.GetRequiredService<MainWindow>();
        // Replaced so that a later call to this method closes the new window rather than the old
        // one.
        MainWindow = newMainWindow;
        newMainWindow.Show();
    }
}
