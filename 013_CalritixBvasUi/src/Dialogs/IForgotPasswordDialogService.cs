
/*
 * Dialog contract that takes no input and completes with a string or null.
 */
namespace Calritix.Bvas.Ui.Dialogs;

public interface IForgotPasswordDialogService
{
    Task<string?> ShowAsync();
}
