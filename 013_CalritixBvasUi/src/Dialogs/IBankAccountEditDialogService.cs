/*
 * Dialog contract: an optional bank account goes in, and an account or null comes out.
 */
using Calritix.Bvas.Core.Entities;

namespace Calritix.Bvas.Ui.Dialogs;

public interface IBankAccountEditDialogService
{
    Task<BankAccount?> ShowAsync(BankAccount? existing);
}
