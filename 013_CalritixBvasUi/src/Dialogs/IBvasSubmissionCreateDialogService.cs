/*
 * Dialog contract: a default year and the exporters go in, and a creation result or null comes
 * out.
 */
using Calritix.Bvas.Core.Bvas;

namespace Calritix.Bvas.Ui.Dialogs;

public interface IBvasSubmissionCreateDialogService
{
    Task<BvasSubmissionCreateResult?> ShowAsync(int defaultFiscalYear, IEnumerable<IBvasTableExporter> exporters);
}
