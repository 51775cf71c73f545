
/*
 * Dialog contract that takes a fiscal year and completes with a true or false flag.
 */
namespace Calritix.Bvas.Ui.Dialogs;

public interface IEDefterImportDialogService
{
    Task<bool> ShowAsync(int fiscalYear);
}
