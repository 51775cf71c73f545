/*
 * Dialog contract: an optional inventory book entry goes in, and an entry or null comes out.
 */
using Calritix.Bvas.Core.Entities;

namespace Calritix.Bvas.Ui.Dialogs;

public interface IInventoryBookEntryEditDialogService
{
    Task<InventoryBookEntry?> ShowAsync(InventoryBookEntry? existing);
}
