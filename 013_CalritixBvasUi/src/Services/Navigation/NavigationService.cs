/*
 * Resolves module views from dependency injection and publishes the current view, title and group
 * for a shell to display. Views can be opened by type, or by a string tag through a route table
 * filled once in the constructor. Each navigation replaces the current-state properties and then
 * raises CurrentViewChanged.
 */
using Calritix.Bvas.Ui.Views.Modules.Administration;
using Calritix.Bvas.Ui.Views.Modules.Export;
using Calritix.Bvas.Ui.Views.Modules.FinancialReports;
using Calritix.Bvas.Ui.Views.Modules.MasterData;
using Calritix.Platform.Membership.Ui;
using Calritix.Platform.TenantUsers.Ui;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Generic;
using System.Windows.Controls;

namespace Calritix.Bvas.Ui.Services.Navigation
{
    public sealed class NavigationService : INavigationService
    {
        private readonly IServiceProvider _serviceProvider;

        /// <summary>
        /// Tags match case-insensitively, so "companies" and "COMPANIES" both find the "Companies"
        /// route.
        /// </summary>
        private readonly Dictionary<string, NavigationDefinition> _routes =
            new(StringComparer.OrdinalIgnoreCase);

        public NavigationService(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
            // The route table must be filled before any NavigateByTag call, so it is built during
            // construction.
            RegisterRoutes();
        }

        public UserControl? CurrentView { get; private set; }
        public string CurrentTitle { get; private set; } = "CALRITIX BVAS";
        public string CurrentGroup { get; private set; } = string.Empty;
        public string? CurrentTag { get; private set; }

        /// <summary>
        /// Raised only after the view, title and group have all been assigned, so handlers read a
        /// consistent state.
        /// </summary>
        public event EventHandler? CurrentViewChanged;

        public void Navigate<TView>(string title, string group)
            where TView : UserControl
        {
            // GetRequiredService throws if TView is not registered with the container. Whether a
            // fresh instance is returned depends on its registered lifetime.
            CurrentView = _serviceProvider.GetRequiredService<TView>();
            CurrentTitle = title;
            CurrentGroup = group;

            CurrentViewChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Navigate(
            Type viewType,
            string title,
            string group)
        {
            // This line throws if viewType is unregistered, or if the resolved object is not a
            // UserControl.
            CurrentView = (UserControl)
                _serviceProvider.GetRequiredService(viewType);

            CurrentTitle = title;
            CurrentGroup = group;

            CurrentViewChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Returns false and leaves all current state unchanged for an unknown tag.
        /// </summary>
        public bool NavigateByTag(string tag)
        {
            if (!_routes.TryGetValue(tag, out var route))
                return false;

            Navigate(route.ViewType, route.Title, route.Group);
            // CurrentTag is assigned only in this method, after Navigate has already raised
            // CurrentViewChanged, so handlers still see the previous tag.
            CurrentTag = tag;
            return true;
        }

        /// <summary>
        /// Each call maps a tag to a view type, display title and menu group.
        /// </summary>
        private void RegisterRoutes()
        {
            // Main Definitions
            Register<CompaniesView>("Companies", "Şirketler", "Ana Tanımlar");
            Register<RunningAccountsView>("RunningAccounts", "Cari Hesaplar", "Ana Tanımlar");
            Register<BankAccountsView>("BankAccounts", "Banka Hesapları", "Ana Tanımlar");
            Register<FiscalYearsView>("FiscalYears", "Mali Yıllar", "Ana Tanımlar");

            // Financial Reports
            Register<BalanceSheetView>("BalanceSheet", "Mali Tablolar", "Finansal Raporlar");
            Register<InterimTrialBalanceView>("InterimTrialBalance", "Geçici Mizan", "Finansal Raporlar");
            Register<FinalTrialBalanceView>("FinanceTrialBalance", "Kesin Mizan", "Finansal Raporlar");
            Register<IncomeStatementView>("IncomeStatement", "Gelir Tablosu", "Finansal Raporlar");
            Register<NotesView>("Notes", "Dipnotlar", "Finansal Raporlar");

            // Export Data
            Register<ConsolidatedDataView>("ConsolidatedData", "Konsolide Veri", "Dışa Aktarım");
            Register<InventoryBookView>("InventoryBook", "Envanter Defteri", "Dışa Aktarım");
            Register<BvasSubmissionView>("BvasSubmission", "BVAS Veri Hazırla", "Dışa Aktarım");

            // Administration
            Register<UsersView>("Users", "Kullanıcılar", "Yönetim");
            Register<MembershipControl>("Membership", "Üyelik / Abonelik Yönetimi", "Yönetim");
            Register<TenantUsersControl>("TenantUsers", "Kiracı Kullanıcıları", "Yönetim");
            Register<ParametersView>("Parameters", "Parametreler", "Yönetim");
            Register<AboutView>("About", "Hakkında", "Yönetim");
        }

        /// <summary>
        /// Uses indexer assignment, so registering a tag twice keeps the later definition instead
        /// of throwing.
        /// </summary>
        private void Register<TView>(
            string tag,
            string title,
            string group)
            where TView : UserControl
        {
            _routes[tag] = new NavigationDefinition(
                typeof(TView),
                title,
                group);
        }

        /// <summary>
        /// Stores only the view's Type, so the view instance is resolved at navigation time, not
        /// when the route is registered.
        /// </summary>
        private sealed record NavigationDefinition(
            Type ViewType,
            string Title,
            string Group);
    }
}
