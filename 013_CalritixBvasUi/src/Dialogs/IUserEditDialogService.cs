/*
 * Dialog contract: an optional user goes in, and a user or null comes out.
 */
using Calritix.Bvas.Core.Entities;

namespace Calritix.Bvas.Ui.Dialogs;

public interface IUserEditDialogService
{
    Task<User?> ShowAsync(User? existing);
}
