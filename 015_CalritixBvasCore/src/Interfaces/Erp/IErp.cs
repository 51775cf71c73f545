/*
 * The factory builds a connector for one company and fiscal year. The connector runs named queries
 * and returns DataTables, as the interim trial balance exporter does with "gecici-mizan".
 */
using System.Data;

namespace Calritix.Bvas.Core.Interfaces.Erp;

public interface IErpConnector
{
    string ErpType { get; }
    Task<bool> TestConnectionAsync(CancellationToken ct = default);
    /// <summary>
    /// Parameters are optional and read-only, keyed by name, such as "yil" and "donem".
    /// </summary>
    Task<DataTable> ExecuteQueryAsync(string queryId, IReadOnlyDictionary<string, object>? parameters = null, CancellationToken ct = default);
}

public interface IErpConnectorFactory
{
    Task<IErpConnector> CreateAsync(int companyId, int fiscalYear, CancellationToken ct = default);
}
