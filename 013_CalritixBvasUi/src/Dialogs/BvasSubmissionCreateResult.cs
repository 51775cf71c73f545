using Calritix.Bvas.Core.Bvas;

namespace Calritix.Bvas.Ui.Dialogs;

/// <summary>
/// What the new-submission dialog returns: year, label, chosen tables, and the quarter (4.8) or
/// month (4.6) when those tables are chosen.
/// </summary>
public sealed record BvasSubmissionCreateResult(
    int FiscalYear,
    string PeriodLabel,
    List<IBvasTableExporter> Exporters,
    int? Donem,
    int? Ay);
