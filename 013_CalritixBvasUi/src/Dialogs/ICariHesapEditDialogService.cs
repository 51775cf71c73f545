/*
 * Contract for showing a CariHesap edit dialog, taking an existing record or null and completing
 * with a CariHesap or null.
 */
using Calritix.Bvas.Core.Entities;

namespace Calritix.Bvas.Ui.Dialogs;

public interface ICariHesapEditDialogService
{
    Task<CariHesap?> ShowAsync(CariHesap? existing);
}
