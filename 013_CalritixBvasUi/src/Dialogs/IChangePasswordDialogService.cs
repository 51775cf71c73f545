
/*
 * Dialog contract that takes no input and completes with a true or false flag.
 */
namespace Calritix.Bvas.Ui.Dialogs;

public interface IChangePasswordDialogService
{
    Task<bool> ShowAsync();
}
