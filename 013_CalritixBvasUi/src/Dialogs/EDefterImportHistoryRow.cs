/*
 * Immutable display row for one import batch, holding counts and ready-formatted text fields.
 */
namespace Calritix.Bvas.Ui.Dialogs;

public sealed record EDefterImportHistoryRow(
    int BatchId,
    string FileName,
    string DocumentUniqueId,
    string PeriodText,
    string BeratStatusText,
    string StatusText,
    int EntryCount,
    int LineCount,
    string ImportedAtText,
    string ImportedByText,
    string DetailText);
