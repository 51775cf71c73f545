/*
 * Checks an ERP setting and returns a success flag with a message, rather than throwing, for the
 * expected failures. Manual sources pass at once. A blank server or database name fails without
 * connecting. Otherwise a SQL connector tries to open the database.
 */
using Calritix.Bvas.Core.Entities;
using Calritix.Bvas.Core.Enums;
using Calritix.Bvas.Core.Interfaces.Integration;

namespace Calritix.Bvas.Integration.Erp;

/// <summary>
/// Tests a (possibly unsaved) fiscal-year ERP setting: the manual / e-Defter source needs no
/// connection, a Netsis or Logo setting must open its SQL Server database.
/// </summary>
public sealed class ErpConnectionTester : IErpConnectionTester
{
    public async Task<ErpConnectionTestResult> TestAsync(FiscalYearErpSetting setting, CancellationToken ct = default)
    {
        if (ErpConnectorFactory.IsManual(setting))
        {
            return new ErpConnectionTestResult(true, "Manuel (e-Defter) kaynağı uygulama veritabanından okunur; ERP bağlantısı gerekmez.");
        }

        if (string.IsNullOrWhiteSpace(setting.ServerName) || string.IsNullOrWhiteSpace(setting.DatabaseName))
        {
            return new ErpConnectionTestResult(false, "Sunucu ve veritabanı adı girilmelidir.");
        }

        try
        {
            // SqlErpConnector's constructor throws NotSupportedException for any provider other
            // than SQL Server; the catch below turns that into a failed result carrying the
            // message.
            var connector = new SqlErpConnector(setting);
            return await connector.TestConnectionAsync(ct)
                ? new ErpConnectionTestResult(true, $"{setting.ErpType} veritabanına bağlantı başarılı ({setting.ServerName}/{setting.DatabaseName}).")
                : new ErpConnectionTestResult(false, $"{setting.ErpType} veritabanına bağlanılamadı ({setting.ServerName}/{setting.DatabaseName}).");
        }
        catch (NotSupportedException ex)
        {
            return new ErpConnectionTestResult(false, ex.Message);
        }
    }
}
