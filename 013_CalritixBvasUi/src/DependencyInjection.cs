/*
 * Builds the application's whole service graph in one extension method: shell services,
 * repositories, dialog services, the BVAS table exporters, the platform activation, membership,
 * tenant-user, contact and update features, the kill-switch, and the views and view models. Each
 * platform HTTP client is a typed client whose base address and API-key header come from the
 * provisioning settings passed in, and each one is wrapped by the same connectivity handler. The
 * settings object may be null: clients then get no base address, the product code falls back to
 * the reader's default, and the kill-switch uses its defaults. AddApplication must run before the
 * service provider is built, because nothing registered here can be resolved until then.
 */
using Calritix.Bvas.Core.Interfaces.Application;
using Calritix.Bvas.Core.Interfaces.Authentication;
using Calritix.Bvas.Core.Interfaces.Connectivity;
using Calritix.Bvas.Core.Interfaces.Companies;
using Calritix.Bvas.Core.Interfaces.Erp;
using Calritix.Bvas.Core.Interfaces.Persistence;
using Calritix.Bvas.Core.Interfaces.Settings;
using Calritix.Bvas.Core.Connectivity;
using Calritix.Bvas.Core.Interfaces.Splash;
using Calritix.Bvas.Core.Interfaces.Theme;
using Calritix.Bvas.Core.Interfaces.EDefter;
using Calritix.Bvas.Core.Interfaces.Bvas;
using Calritix.Bvas.Integration;
using Calritix.Bvas.Integration.Persistence;
using Calritix.Bvas.Services.Authentication;
using Calritix.Bvas.Services.Companies;
using Calritix.Bvas.Services.Splash;
using Calritix.Bvas.Ui.Dialogs;
using Calritix.Bvas.Ui.Services.Application;
using Calritix.Bvas.Ui.Services.Navigation;
using Calritix.Bvas.Ui.Services.Theme;
using Calritix.Bvas.Ui.ViewModels;
using Calritix.Bvas.Ui.ViewModels.Login;
using Calritix.Bvas.Ui.ViewModels.Main;
using Calritix.Bvas.Ui.ViewModels.Modules.Administration;
using Calritix.Bvas.Ui.ViewModels.Modules.FinancialReports;
using Calritix.Bvas.Ui.ViewModels.Modules.Export;
using Calritix.Bvas.Ui.ViewModels.Modules.MasterData;
using Calritix.Bvas.Ui.ViewModels.Setup;
using Calritix.Bvas.Ui.ViewModels.Splash;
using Calritix.Bvas.Ui.Views.Login;
using Calritix.Bvas.Ui.Views.Main;
using Calritix.Bvas.Ui.Views.Modules.Administration;
using Calritix.Bvas.Ui.Views.Modules.FinancialReports;
using Calritix.Bvas.Ui.Views.Modules.Export;
using Calritix.Bvas.Ui.Views.Modules.MasterData;
using Calritix.Bvas.Ui.Views.Setup;
using Calritix.Bvas.Ui.Views.Splash;
using Calritix.Platform.Activation.Ui;
using Calritix.Platform.ContactPreferences.Ui;
using Calritix.Platform.Membership.Ui;
using Calritix.Platform.TenantUsers.Ui;
using Calritix.Platform.Update.Ui;
using Microsoft.Extensions.DependencyInjection;

namespace Calritix.Bvas.Ui;

/// <summary>
/// Uygulama katmanı ve sunum katmanı servislerinin DI kayıtlarını barındırır.
/// </summary>
public static class DependencyInjection
{
    /// <summary>
    /// UI ve uygulama servislerini <see cref="IServiceCollection"/> üzerine kaydeder.
    /// </summary>
    public static IServiceCollection AddApplication(
        this IServiceCollection services,
        Platform.ActivationClient.ProvisioningGeneralSettings provisioningGeneral,
        int initialConsecutiveConnectivityFailures = 0)
    {
        // Registers IHttpClientFactory and the shared HttpClient plumbing that every typed client
        // below is built on.
        services.AddHttpClient();
        // AddHttpMessageHandler<T> resolves T from the container whenever a client's handler
        // pipeline is built. The handler therefore has to be registered, and as a transient each
        // pipeline gets its own instance instead of sharing one.
        services.AddTransient<Platform.ActivationClient.PlatformApiConnectivityHandler>();

        // These shell services are singletons. Every consumer shares one theme, splash,
        // authentication, current user, current company, settings and navigation instance for the
        // whole run, so state set through one consumer is seen by all others.
        services.AddSingleton<IThemeManager, ThemeManager>();
        services.AddSingleton<ISplashService, SplashService>();
        services.AddSingleton<IAuthenticationService, AuthenticationService>();
        services.AddSingleton<ICurrentUserService, CurrentUserService>();
        services.AddSingleton<ICurrentCompanyContext, CurrentCompanyContext>();
        services.AddSingleton<IApplicationSettingsStore, Calritix.Bvas.Services.Settings.ApplicationSettingsStore>();
        services.AddSingleton<INavigationService, NavigationService>();
        services.AddSingleton<IApplicationService, ApplicationService>();
        // Transient: each resolve creates a new dialog service, so nothing carries over from one
        // import report to the next.
        services.AddTransient<IImportReportDialogService, ImportReportDialogService>();
        services.AddSingleton<Services.IFileDialogService, Services.FileDialogService>();

        // Connectivity state and the database connection factory are shared singletons. The
        // repositories that follow are transient, so each consumer gets its own repository
        // instance.
        services.AddSingleton<IConnectivityState, ConnectivityState>();
        services.AddSingleton<IApplicationDbConnectionFactory, ApplicationDbConnectionFactory>();
        services.AddTransient<IBankAccountRepository, BankAccountRepository>();
        // The interface is namespace-qualified here, unlike its neighbours, so the name resolves
        // to the Core persistence contract.
        services.AddTransient<Core.Interfaces.Persistence.INotesDocumentRepository, NotesDocumentRepository>();
        services.AddTransient<IInventoryBookEntryRepository, InventoryBookEntryRepository>();
        services.AddTransient<IBvasSubmissionBatchRepository, BvasSubmissionBatchRepository>();
        // Qualified with the Dialogs namespace so the interface is taken from
        // Calritix.Bvas.Ui.Dialogs.
        services.AddTransient<Dialogs.IBvasSubmissionCreateDialogService, BvasSubmissionCreateDialogService>();
        services.AddTransient<IFiscalYearErpSettingRepository, FiscalYearErpSettingRepository>();
        services.AddTransient<IUserRepository, UserRepository>();
        services.AddTransient<ICompanyRepository, CompanyRepository>();
        services.AddTransient<IRunningAccountRepository, RunningAccountRepository>();
        services.AddTransient<IUserCompanyRepository, UserCompanyRepository>();
        services.AddTransient<IManualErpDataRepository, ManualErpDataRepository>();
        services.AddTransient<IEDefterImportRepository, EDefterImportRepository>();

        // The e-Defter import and aggregation services are transient, while the archive service
        // below is a single shared instance.
        services.AddTransient<IEDefterImportService, Calritix.Bvas.Services.EDefter.EDefterImportService>();
        services.AddTransient<IEDefterErpAggregationService, Calritix.Bvas.Services.EDefter.EDefterErpAggregationService>();
        services.AddSingleton<IBvasBatchArchiveService, Calritix.Bvas.Services.Bvas.BvasBatchArchiveService>();
        services.AddTransient<IInventoryBookEntryEditDialogService, InventoryBookEntryEditDialogService>();
        services.AddTransient<IBankAccountEditDialogService, BankAccountEditDialogService>();
        services.AddTransient<IFiscalYearErpSettingEditDialogService, FiscalYearErpSettingEditDialogService>();
        services.AddTransient<ICreateAdminUserDialogService, CreateAdminUserDialogService>();
        services.AddTransient<IChangePasswordDialogService, ChangePasswordDialogService>();
        services.AddTransient<IForgotPasswordDialogService, ForgotPasswordDialogService>();
        services.AddTransient<IUserEditDialogService, UserEditDialogService>();
        services.AddTransient<ICompanyPickerDialogService, CompanyPickerDialogService>();
        services.AddTransient<IImportSourceDialogService, ImportSourceDialogService>();
        services.AddTransient<IEDefterImportDialogService, EDefterImportDialogService>();
        services.AddTransient<IEDefterImportHistoryDialogService, EDefterImportHistoryDialogService>();
        services.AddTransient<ICompanyEditDialogService, CompanyEditDialogService>();
        services.AddTransient<IRunningAccountEditDialogService, RunningAccountEditDialogService>();
        // Ten exporters are registered under the same interface. Resolving
        // IEnumerable<IBvasTableExporter> yields all ten in this registration order. Resolving a
        // single IBvasTableExporter yields only the last one, InstitutionalInfoTableExporter, so
        // any consumer that needs every table must ask for the enumerable.
        services.AddTransient<Core.Bvas.IBvasTableExporter, Core.Bvas.Exporters.AccountingUnitInfoFormExporter>();
        services.AddTransient<Core.Bvas.IBvasTableExporter, Core.Bvas.Exporters.BankAccountsInfoFormExporter>();
        services.AddTransient<Core.Bvas.IBvasTableExporter, Core.Bvas.Exporters.BalanceSheetExporter>();
        services.AddTransient<Core.Bvas.IBvasTableExporter, Core.Bvas.Exporters.IncomeStatementExporter>();
        services.AddTransient<Core.Bvas.IBvasTableExporter, Core.Bvas.Exporters.NotesExporter>();
        services.AddTransient<Core.Bvas.IBvasTableExporter, Core.Bvas.Exporters.CombinedJournalExporter>();
        services.AddTransient<Core.Bvas.IBvasTableExporter, Core.Bvas.Exporters.InventoryBookExporter>();
        services.AddTransient<Core.Bvas.IBvasTableExporter, Core.Bvas.Exporters.InterimTrialBalanceExporter>();
        services.AddTransient<Core.Bvas.IBvasTableExporter, Core.Bvas.Exporters.FinalTrialBalanceExporter>();
        services.AddTransient<Core.Bvas.IBvasTableExporter, Core.Bvas.Exporters.InstitutionalInfoTableExporter>();

        // Provisioner and ERP connection tester are singletons, created on first resolve and
        // reused afterwards.
        services.AddSingleton<IApplicationDatabaseProvisioner, ApplicationDatabaseProvisioner>();
        services.AddSingleton<Core.Interfaces.Integration.IErpConnectionTester, Calritix.Bvas.Integration.Erp.ErpConnectionTester>();
        // Built through a factory lambda so the constructor arguments can be chosen explicitly.
        // The two repositories are transient, but because the factory itself is a singleton they
        // are resolved only once and kept for its lifetime. The third constructor argument is
        // passed as null.
        services.AddSingleton<IErpConnectorFactory>(sp =>
            new ErpConnectorFactory(
                sp.GetRequiredService<IFiscalYearErpSettingRepository>(),
                sp.GetRequiredService<IManualErpDataRepository>(),
                null));
        // One dialog service for the whole application. The update confirmation below resolves
        // this same instance.
        services.AddSingleton<IDialogService, DialogService>();

        // Typed client: the configure lambda runs each time the factory creates this client. A
        // base address is set only when the settings exist and PlatformApiBaseUrl parses as an
        // absolute URI. For example, a relative value such as "api/v1" fails TryCreate and leaves
        // BaseAddress unset.
        services.AddHttpClient<Platform.ActivationClient.IActivationRequestClient, Platform.ActivationClient.HttpActivationRequestClient>(client =>
            {
                if (provisioningGeneral is not null
                    && Uri.TryCreate(provisioningGeneral.PlatformApiBaseUrl, UriKind.Absolute, out var baseAddress))
                {
                    client.BaseAddress = baseAddress;
                    // The API-key header is added only when a non-blank key exists. With a blank
                    // key the client still gets its base address but sends no X-Api-Key header.
                    if (!string.IsNullOrWhiteSpace(provisioningGeneral.PlatformApiKey))
                    {
                        client.DefaultRequestHeaders.Add("X-Api-Key", provisioningGeneral.PlatformApiKey);
                    }
                }
            })
            .AddHttpMessageHandler<Platform.ActivationClient.PlatformApiConnectivityHandler>();

        // Options for the activation request form. A null settings object or a blank ProductCode
        // falls back to the reader's DefaultProductCode. The null-forgiving operator is reached
        // only after the blank check has passed. TryLoad runs once here, at registration time, not
        // on each form.
        services.AddActivationRequestUi(
            new Calritix.Platform.Activation.Ui.ActivationRequestFormOptions(
                ProductCode: string.IsNullOrWhiteSpace(provisioningGeneral?.ProductCode)
                    ? Activation.BvsaProvisioningSettingsReader.DefaultProductCode
                    : provisioningGeneral!.ProductCode!,
                ProductDisplayName: "Calritix BVAS",
                LogoImageSource: Activation.BvsaAppIcon.TryLoad()));

        // The settings reader is a singleton here. The update-check feed resolver below creates
        // its own reader each time it runs instead of resolving this one.
        services.AddSingleton<Activation.BvsaProvisioningSettingsReader>();
        services.AddSingleton<Calritix.Platform.Activation.Ui.IActivationLicenseAcceptor, Activation.BvsaLicenseAcceptor>();
        services.AddTransient<Activation.ActivationDialog>();
        // Registers a delegate so callers can open a fresh ActivationDialog on demand. Each call
        // of the delegate resolves a new transient dialog from the provider that created the
        // delegate.
        services.AddTransient<Func<Activation.ActivationDialog>>(provider =>
            () => provider.GetRequiredService<Activation.ActivationDialog>());

        // Tenant self-activation client, configured with the same base-address and API-key rule
        // and the same connectivity handler as the activation request client.
        services.AddHttpClient<Platform.ActivationClient.ITenantSelfActivationClient, Platform.ActivationClient.HttpTenantSelfActivationClient>(client =>
            {
                if (provisioningGeneral is not null
                    && Uri.TryCreate(provisioningGeneral.PlatformApiBaseUrl, UriKind.Absolute, out var baseAddress))
                {
                    client.BaseAddress = baseAddress;
                    if (!string.IsNullOrWhiteSpace(provisioningGeneral.PlatformApiKey))
                    {
                        client.DefaultRequestHeaders.Add("X-Api-Key", provisioningGeneral.PlatformApiKey);
                    }
                }
            })
            .AddHttpMessageHandler<Platform.ActivationClient.PlatformApiConnectivityHandler>();
        // Singleton tenant id provider consumed by the renewal dialog UI. The options name a
        // resource key for the title bar brush and load the icon once at registration.
        services.AddSingleton<Calritix.Platform.Activation.Ui.ICurrentTenantIdProvider, Activation.BvsaCurrentTenantIdProvider>();
        services.AddTenantActivationRenewalUi(
            new Calritix.Platform.Activation.Ui.TenantActivationRenewalDialogOptions(
                Icon: Activation.BvsaAppIcon.TryLoad(),
                TitleBarBrushResourceKey: "HeaderBackgroundBrush"));

        // Membership client, with the same base-address, key-header and handler setup as the other
        // platform clients.
        services.AddHttpClient<Platform.ActivationClient.ISelfServiceMembershipClient, Platform.ActivationClient.HttpSelfServiceMembershipClient>(client =>
            {
                if (provisioningGeneral is not null
                    && Uri.TryCreate(provisioningGeneral.PlatformApiBaseUrl, UriKind.Absolute, out var baseAddress))
                {
                    client.BaseAddress = baseAddress;
                    if (!string.IsNullOrWhiteSpace(provisioningGeneral.PlatformApiKey))
                    {
                        client.DefaultRequestHeaders.Add("X-Api-Key", provisioningGeneral.PlatformApiKey);
                    }
                }
            })
            .AddHttpMessageHandler<Platform.ActivationClient.PlatformApiConnectivityHandler>();
        services.AddSelfServiceMembershipUi();
        services.AddTransient<Activation.MembershipDialog>();
        // Same on-demand factory pattern as the activation dialog: each call of the delegate
        // yields a new MembershipDialog.
        services.AddTransient<Func<Activation.MembershipDialog>>(provider =>
            () => provider.GetRequiredService<Activation.MembershipDialog>());
        // Transient launcher, so every purchase flow resolves a fresh instance.
        services.AddTransient<Calritix.Platform.Activation.Ui.ISubscriptionPurchaseLauncher, Activation.BvsaSubscriptionPurchaseLauncher>();
        // Tenant-user client, registered before AddTenantUsersUi and the admin-status refresher,
        // with the same configuration as the other platform clients.
        services.AddHttpClient<Platform.ActivationClient.ISelfServiceTenantUserClient, Platform.ActivationClient.HttpSelfServiceTenantUserClient>(client =>
            {
                if (provisioningGeneral is not null
                    && Uri.TryCreate(provisioningGeneral.PlatformApiBaseUrl, UriKind.Absolute, out var baseAddress))
                {
                    client.BaseAddress = baseAddress;
                    if (!string.IsNullOrWhiteSpace(provisioningGeneral.PlatformApiKey))
                    {
                        client.DefaultRequestHeaders.Add("X-Api-Key", provisioningGeneral.PlatformApiKey);
                    }
                }
            })
            .AddHttpMessageHandler<Platform.ActivationClient.PlatformApiConnectivityHandler>();
        services.AddTenantUsersUi();
        services.AddTenantAdminStatusRefresherUi();
        // Contact client feeding AddContactPreferencesUi, with the same base-address and
        // key-header rule.
        services.AddHttpClient<Platform.ActivationClient.ISelfServiceTenantContactClient, Platform.ActivationClient.HttpSelfServiceTenantContactClient>(client =>
            {
                if (provisioningGeneral is not null
                    && Uri.TryCreate(provisioningGeneral.PlatformApiBaseUrl, UriKind.Absolute, out var baseAddress))
                {
                    client.BaseAddress = baseAddress;
                    if (!string.IsNullOrWhiteSpace(provisioningGeneral.PlatformApiKey))
                    {
                        client.DefaultRequestHeaders.Add("X-Api-Key", provisioningGeneral.PlatformApiKey);
                    }
                }
            })
            .AddHttpMessageHandler<Platform.ActivationClient.PlatformApiConnectivityHandler>();
        services.AddContactPreferencesUi();
        services.AddTransient<Platform.Membership.Ui.ICheckoutDialogThemeApplier, Activation.BvasCheckoutDialogThemeApplier>();
        // Online checkout is presented through the WebView2-based presenter, with the BVAS theme
        // applier registered just above for the checkout dialog.
        services.AddTransient<Platform.Membership.Ui.IOnlineCheckoutPresenter, Platform.Membership.Ui.WebView2OnlineCheckoutPresenter>();

        // Platform.Update.Ui güncelleme denetimi uçları.
        services.AddUpdateCheckUi(provider => new Platform.Update.Ui.UpdateCheckOptions(
            resolveFeedBaseUrl: () => new Activation.BvsaProvisioningSettingsReader()
                .TryReadGeneralSettings()?.VelopackUpdateFeedUrl,
            confirmInstall: async message =>
            {
                // Resolved when a confirmation is actually needed, not at registration. Install
                // proceeds only when the user picks the first button, which yields
                // MessageDialogResult.Yes. Any other result, such as closing the dialog, returns
                // false.
                var dialog = provider.GetRequiredService<IDialogService>();
                return await dialog.ShowQuestionAsync(
                    "CALRITIX BVAS", message, "Güncelle", "Vazgeç")
                    == MessageDialogResult.Yes;
            }));

        // A single MailKit-based sender instance serves every email send in the application.
        services.AddSingleton<Calritix.Platform.Common.Email.IEmailSender, Calritix.Platform.Common.Email.MailKitEmailSender>();

        // Live BVAS kill-switch.
        services.AddSingleton<Calritix.Platform.ActivationClient.IActivationRuntimeStateStore, Calritix.Bvas.Ui.Activation.BvsaActivationRuntimeStateStore>();
        // Offline delivery and service activation info stores are singletons, so all activation
        // features share one copy of their state.
        services.AddSingleton<Calritix.Platform.ActivationClient.IActivationOfflineDeliveryService, Calritix.Bvas.Ui.Activation.BvsaActivationOfflineDeliveryService>();
        services.AddSingleton<Calritix.Platform.ActivationClient.IServiceActivationInfoStore, Calritix.Bvas.Ui.Activation.BvsaServiceActivationInfoStore>();
        // Validation client used by the kill-switch enforcer below, set up like the other platform
        // clients and wrapped by the same connectivity handler.
        services.AddHttpClient<Platform.ActivationClient.IPlatformValidationClient, Platform.ActivationClient.HttpPlatformValidationClient>(client =>
            {
                if (provisioningGeneral is not null
                    && Uri.TryCreate(provisioningGeneral.PlatformApiBaseUrl, UriKind.Absolute, out var baseAddress))
                {
                    client.BaseAddress = baseAddress;
                    if (!string.IsNullOrWhiteSpace(provisioningGeneral.PlatformApiKey))
                    {
                        client.DefaultRequestHeaders.Add("X-Api-Key", provisioningGeneral.PlatformApiKey);
                    }
                }
            })
            .AddHttpMessageHandler<Platform.ActivationClient.PlatformApiConnectivityHandler>();
        // The options are computed once, now, from the settings passed in, and registered as a
        // ready-made instance. Later changes to the settings object are not picked up by this
        // registration.
        services.AddSingleton(BuildKillSwitchOptions(provisioningGeneral));
        // The enforcer is created by a factory on first resolve and then shared. It takes the
        // validation client, the options registered just above, and the failure count passed to
        // AddApplication (0 when the caller omits it), so a run can start from a count carried
        // over from earlier.
        services.AddSingleton(provider => new Calritix.Platform.ActivationClient.KillSwitchEnforcer(
            provider.GetRequiredService<Calritix.Platform.ActivationClient.IPlatformValidationClient>(),
            provider.GetRequiredService<Calritix.Platform.ActivationClient.KillSwitchOptions>(),
            initialConsecutiveConnectivityFailures));

        // The claims cache is a shared singleton, so every consumer sees the same cached
        // activation claims.
        services.AddSingleton<Calritix.Platform.Common.Activation.ActivationClaimsCache>();

        // ApplicationConfig cloud backup.
        services.AddSingleton<Calritix.Platform.Common.Backup.ApplicationConfigCloudBackupService>();

        // Provisioning-update client, configured like the other platform clients with the same
        // base address, key header and connectivity handler.
        services.AddHttpClient<Platform.ActivationClient.IProvisioningUpdateClient, Platform.ActivationClient.HttpProvisioningUpdateClient>(client =>
            {
                if (provisioningGeneral is not null
                    && Uri.TryCreate(provisioningGeneral.PlatformApiBaseUrl, UriKind.Absolute, out var baseAddress))
                {
                    client.BaseAddress = baseAddress;
                    if (!string.IsNullOrWhiteSpace(provisioningGeneral.PlatformApiKey))
                    {
                        client.DefaultRequestHeaders.Add("X-Api-Key", provisioningGeneral.PlatformApiKey);
                    }
                }
            })
            .AddHttpMessageHandler<Platform.ActivationClient.PlatformApiConnectivityHandler>();

        // View models are transient, so each resolve gets a new instance with no state left over.
        // MainWindowViewModel, below, is the one exception.
        services.AddTransient<SplashViewModel>();
        services.AddTransient<DatabaseSetupViewModel>();
        services.AddTransient<CompanyCreationWizardViewModel>();
        services.AddTransient<LoginViewModel>();
        // MainWindowViewModel bir singleton; içindeki DashboardViewModel + page cache CurrentSession.CompanyChanged
        // ve NavigationService statik event aboneliğini taşıyor. Transient olarak yeniden yaratılırsa eski aboneler
        // hiç düşmüyor (statik event root → GC toplamıyor) ve şirket seçimi 3-4 fire-and-forget RefreshAsync koşturuyor.
        services.AddSingleton<MainWindowViewModel>();
        // Module view models that follow are transient as well, so a module page starts with a
        // fresh view model each time it is resolved.
        services.AddTransient<ParametersViewModel>();
        services.AddTransient<UsersViewModel>();
        services.AddTransient<AboutViewModel>();
        services.AddTransient<BankAccountsViewModel>();
        services.AddTransient<FiscalYearsViewModel>();
        services.AddTransient<InventoryBookViewModel>();
        services.AddTransient<AccountingUnitViewModel>();
        services.AddTransient<BalanceSheetViewModel>();
        services.AddTransient<InterimTrialBalanceViewModel>();
        services.AddTransient<FinalTrialBalanceViewModel>();
        services.AddTransient<IncomeStatementViewModel>();
        services.AddTransient<NotesViewModel>();
        services.AddTransient<ConsolidatedDataViewModel>();
        services.AddTransient<BvasSubmissionViewModel>();
        services.AddTransient<CompaniesViewModel>();
        services.AddTransient<RunningAccountsViewModel>();

        // Views are transient, so each resolve creates a new window or page object.
        services.AddTransient<SplashView>();
        services.AddTransient<DatabaseSetupWindow>();
        services.AddTransient<CompanyCreationWizardWindow>();
        services.AddTransient<LoginView>();
        // MainWindow is transient even though its view model is a singleton. Each resolve creates
        // a new window object.
        services.AddTransient<MainWindow>();
        services.AddTransient<AccountingUnitView>();
        services.AddTransient<BankAccountsView>();
        services.AddTransient<FiscalYearsView>();
        services.AddTransient<BalanceSheetView>();
        services.AddTransient<IncomeStatementView>();
        services.AddTransient<InterimTrialBalanceView>();
        services.AddTransient<FinalTrialBalanceView>();
        services.AddTransient<NotesView>();
        services.AddTransient<UsersView>();
        services.AddTransient<ParametersView>();
        services.AddTransient<AboutView>();
        services.AddTransient<ConsolidatedDataView>();
        services.AddTransient<InventoryBookView>();
        services.AddTransient<BvasSubmissionView>();
        services.AddTransient<CompaniesView>();
        services.AddTransient<RunningAccountsView>();

        // Returns the same collection so calls can be chained.
        return services;
    }

    /// <summary>
    /// Turns the raw provisioning settings into KillSwitchOptions. When provisioningGeneral is
    /// null, every value falls back to its default.
    /// </summary>
    private static Calritix.Platform.ActivationClient.KillSwitchOptions BuildKillSwitchOptions(Platform.ActivationClient.ProvisioningGeneralSettings provisioningGeneral)
    {
        // FailOpen is the policy when the setting is null, empty or not a member name. Parsing
        // ignores case, so "failclosed" and "FAILCLOSED" both match.
        var policy = Calritix.Platform.ActivationClient.KillSwitchPolicy.FailOpen;
        // On success the parsed member replaces FailOpen. When parsing fails, the default stays in
        // place.
        if (Enum.TryParse<Calritix.Platform.ActivationClient.KillSwitchPolicy>(provisioningGeneral?.KillSwitchPolicy, ignoreCase: true, out var parsed))
        {
            policy = parsed;
        }

        // The failure threshold is taken only when it is a positive number. For example, 5 gives
        // 5, while 0, -3 or a missing value all give 2. With a null settings object the result is
        // FailOpen with a threshold of 2.
        return new Calritix.Platform.ActivationClient.KillSwitchOptions
        {
            Policy = policy,
            MaxConsecutiveFailuresBeforeStop = provisioningGeneral?.KillSwitchMaxConsecutiveFailuresBeforeStop is > 0
                ? provisioningGeneral.KillSwitchMaxConsecutiveFailuresBeforeStop
                : 2
        };
    }
}
