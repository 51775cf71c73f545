
/*
 * Dialog contract that takes a fiscal year and completes with no result value.
 */
namespace Calritix.Bvas.Ui.Dialogs;

public interface IEDefterImportHistoryDialogService
{
    Task ShowAsync(int fiscalYear);
}
