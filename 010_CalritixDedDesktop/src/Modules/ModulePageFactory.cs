/*
 * Maps a navigation key to the page element shown for it. Most keys construct a page directly with
 * the shared data service and the publish callback. The about, membership and tenant-user views
 * come from the application service container instead. Only the ERP connections page receives the
 * navigate callback, and an unknown key yields the dashboard.
 */
using Calritix.Ded.Desktop.Data;
using Calritix.Ded.Desktop.Modules.Pages;
using Calritix.Ded.Desktop.Views;
using Calritix.Platform.Membership.Ui;
using Calritix.Platform.TenantUsers.Ui;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
namespace Calritix.Ded.Desktop.Modules;

public static class ModulePageFactory
{
    public static FrameworkElement Create(
        string key,
        KestakipDataService dataService,
        Action<string>? publishMessage = null,
        Action<string>? navigate = null)
    {
        // Resolved on every call, whatever the key, and passed only to the two accrual pages; if
        // the service cannot be resolved, GetRequiredService throws for any key.
        var accrualService = App.Services.GetRequiredService<AccrualService>();
        // The list and new deduction-case keys build the same page type. Directly constructed
        // pages are new instances per call, while the three container-resolved views follow
        // whatever lifetime their registration sets.
        return key switch
        {
            "dashboard" => new DashboardPage(dataService, publishMessage),
            "deduction-case-list" => new DeductionCasesPage(dataService, publishMessage),
            "deduction-case-new" => new DeductionCasesPage(dataService, publishMessage),
            "case-transfer" => new CaseTransferPage(dataService, publishMessage),
            "accrual-calculation" => new AccrualCalculationPage(dataService, accrualService, publishMessage),
            "accrual-history" => new AccrualHistoryPage(dataService, accrualService, publishMessage),
            "employee-deduction-report" => new EmployeeDeductionReportPage(dataService, publishMessage),
            "payment-list-report" => new PaymentListReportPage(dataService, publishMessage),
            "deduction-control-report" => new DeductionControlReportPage(dataService, publishMessage),
            "erp-comparison-report" => new ErpComparisonReportPage(dataService, publishMessage),
            "workplace-analysis" => new WorkplaceAnalysisReportPage(dataService, publishMessage),
            "employees" => new EmployeesPage(dataService, publishMessage),
            "workplace-mapping" => new WorkplaceMappingPage(dataService, publishMessage),
            "deduction-types" => new SimpleDefinitionPage(dataService, publishMessage, DefinitionKind.DeductionType),
            "enforcement-offices" => new EnforcementOfficesPage(dataService, publishMessage),
            "erp-connections" => new ErpConnectionsPage(publishMessage, navigate),
            "application-settings" => new ApplicationSettingsPage(publishMessage),
            "manual-sync" => new ManualSyncPage(dataService, publishMessage),
            "sync-history" => new SyncHistoryPage(dataService, publishMessage),
            "users" => new UsersPage(dataService, publishMessage),
            "audit-logs" => new AuditLogsPage(dataService, publishMessage),
            "about" => App.Services.GetRequiredService<AboutView>(),
            "membership" => App.Services.GetRequiredService<MembershipControl>(),
            "tenant-users" => App.Services.GetRequiredService<TenantUsersControl>(),
            _ => new DashboardPage(dataService, publishMessage)
        };
    }
}
