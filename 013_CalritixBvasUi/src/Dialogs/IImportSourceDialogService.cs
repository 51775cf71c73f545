
/*
 * Dialog contract: a filter and titles go in, and an import source selection or null comes out.
 */
namespace Calritix.Bvas.Ui.Dialogs;

public interface IImportSourceDialogService
{
    Task<ImportSourceSelection?> ShowAsync(string fileFilter, string title, string? fileDialogTitle = null);
}
