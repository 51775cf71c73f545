/*
 * The kinds of message dialog. DialogViewModel.Configure maps each kind to an icon and color.
 */
namespace Calritix.Bvas.Ui.Dialogs;

public enum MessageDialogType
{
    Information,
    Question,
    Warning,
    Error,
    Success
}
