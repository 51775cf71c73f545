/*
 * Dialog contract: an optional ERP setting goes in, and a setting or null comes out.
 */
using Calritix.Bvas.Core.Entities;

namespace Calritix.Bvas.Ui.Dialogs;

public interface IFiscalYearErpSettingEditDialogService
{
    Task<FiscalYearErpSetting?> ShowAsync(FiscalYearErpSetting? existing);
}
