/*
 * Dialog contract: an optional company goes in, and a company or null comes out.
 */
using Calritix.Bvas.Core.Entities;

namespace Calritix.Bvas.Ui.Dialogs;

public interface ICompanyEditDialogService
{
    Task<Company?> ShowAsync(Company? existing);
}
