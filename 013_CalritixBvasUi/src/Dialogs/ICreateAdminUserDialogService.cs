
/*
 * Dialog contract whose implementation returns true only when the first admin user was created.
 */
namespace Calritix.Bvas.Ui.Dialogs;

public interface ICreateAdminUserDialogService
{
    Task<bool> ShowAsync();
}
