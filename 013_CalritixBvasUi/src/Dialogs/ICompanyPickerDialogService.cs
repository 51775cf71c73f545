/*
 * Dialog contract: picks from the given companies, optionally preselected and cancellable, and
 * returns one or null.
 */
using Calritix.Bvas.Core.Entities;

namespace Calritix.Bvas.Ui.Dialogs;

public interface ICompanyPickerDialogService
{
    Task<Company?> ShowAsync(IReadOnlyList<Company> companies, Company? preselected = null, bool allowCancel = true);
}
