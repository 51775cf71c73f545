/*
 * Tests the ERP connection described by one fiscal-year ERP setting and returns a result object.
 */
using Calritix.Bvas.Core.Entities;

namespace Calritix.Bvas.Core.Interfaces.Integration;

public interface IErpConnectionTester
{
    Task<ErpConnectionTestResult> TestAsync(FiscalYearErpSetting setting, CancellationToken ct = default);
}
