/*
 * Shows the sync-history data set in a read-only grid page titled as the operation log.
 */
using Calritix.Ded.Desktop.Data;

namespace Calritix.Ded.Desktop.Modules;

public sealed class AuditLogsPage : ReadOnlyGridPageBase
{
    public AuditLogsPage(KestakipDataService ds, Action<string> pub)
        : base(ds, pub, "İşlem Logları", () => ds.GetSyncHistoryAsync()) { }
}
