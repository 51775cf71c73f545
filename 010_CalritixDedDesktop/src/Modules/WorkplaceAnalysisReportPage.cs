/*
 * Shows the workplace analysis data set in a read-only grid page titled with the workplace-based
 * analysis caption.
 */
using Calritix.Ded.Desktop.Data;

namespace Calritix.Ded.Desktop.Modules;

public sealed class WorkplaceAnalysisReportPage : ReadOnlyGridPageBase
{
    public WorkplaceAnalysisReportPage(KestakipDataService ds, Action<string> pub)
        : base(ds, pub, "İşyeri Bazlı Analiz", () => ds.GetWorkplaceAnalysisAsync()) { }
}
