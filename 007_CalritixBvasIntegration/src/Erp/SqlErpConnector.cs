/*
 * Runs a fixed set of read-only queries against one fiscal year's ERP database on SQL Server and
 * returns each result as a DataTable named after the query id. The constructor rejects other
 * providers, and the connection string is rebuilt from the setting on every use. ExecuteQueryAsync
 * maps a query id plus optional yil and donem values to parameterised SQL, then opens a fresh
 * connection for that call.
 */
using System.Data;
using Calritix.Bvas.Core.Entities;
using Calritix.Bvas.Core.Enums;
using Calritix.Bvas.Core.Interfaces.Erp;
using Microsoft.Data.SqlClient;

namespace Calritix.Bvas.Integration.Erp;

/// <summary>
/// Netsis / Logo ERP database (MS SQL Server) of one fiscal year. The query ids are served from the
/// BVAS objects installed in the ERP database: views ATA_BILANCO, ATA_GELIRTABLOSU,
/// ATA_BIRLESTIRILMISVERILER, ATA_CARIHESAPLAR and the table function ATA_MIZAN(start, end) with the
/// period functions fn_DonemBaslangic / fn_DonemBitis (year, period 1-4).
/// </summary>
public sealed class SqlErpConnector : IErpConnector
{
    /// <summary>
    /// Column list shared by both mizan queries, so the provisional and final trial balances return
    /// the same shape.
    /// </summary>
    private const string MizanColumns = "HESAP_KODU, HS_ADI, BORC_TOPLAM, ALACAK_TOPLAM, BORC_KALAN, ALACAK_KALAN";

    private readonly FiscalYearErpSetting _setting;

    public SqlErpConnector(FiscalYearErpSetting setting)
    {
        // Failing here means no connector exists for an unsupported provider; ErpConnectionTester
        // relies on this NotSupportedException.
        if (setting.DatabaseProvider != DatabaseProvider.SqlServer)
        {
            throw new NotSupportedException($"{setting.ErpType} ERP bağlantısı için yalnızca MS SQL Server desteklenir (seçili: {setting.DatabaseProvider}).");
        }

        _setting = setting;
    }

    public string ErpType => _setting.ErpType.ToString();

    private string ConnectionString
    {
        get
        {
            // The port is trimmed first. Null, empty or 1433 leave the server name alone; any
            // other value gives, for example, "srv,1500".
            var port = _setting.Port?.Trim();
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = string.IsNullOrEmpty(port) || port == "1433" ? _setting.ServerName : $"{_setting.ServerName},{port}",
                InitialCatalog = _setting.DatabaseName,
                TrustServerCertificate = _setting.TrustServerCertificate,
                Encrypt = _setting.Encrypt ? SqlConnectionEncryptOption.Mandatory : SqlConnectionEncryptOption.Optional,
                ConnectTimeout = 15,
            };
            // Integrated security ignores the stored user name and password entirely.
            if (_setting.UseIntegratedSecurity)
            {
                builder.IntegratedSecurity = true;
            }
            else
            {
                builder.UserID = _setting.UserName;
                builder.Password = _setting.Password;
            }

            return builder.ConnectionString;
        }
    }

    /// <summary>
    /// Only SqlException counts as a failed test; other exceptions, such as cancellation, reach the
    /// caller.
    /// </summary>
    public async Task<bool> TestConnectionAsync(CancellationToken ct = default)
    {
        try
        {
            await using var connection = new SqlConnection(ConnectionString);
            await connection.OpenAsync(ct);
            return true;
        }
        catch (SqlException)
        {
            return false;
        }
    }

    /// <summary>
    /// 'yil' is required by every query except cari-hesaplar; 'donem' is the quarter (1-4) for
    /// gecici-mizan and the month (1-12) for birlestirilmis-veriler.
    /// </summary>
    public async Task<DataTable> ExecuteQueryAsync(string queryId, IReadOnlyDictionary<string, object>? parameters = null, CancellationToken ct = default)
    {
        // Both values are read up front; whether each one is required depends on the query id
        // below.
        var yil = ReadInt(parameters, "yil");
        var donem = ReadInt(parameters, "donem");
        var sqlParameters = new List<SqlParameter>();
        string sql;
        switch (queryId)
        {
            case "bilanco":
                sql = "SELECT HESAP_KODU, HESAP_ADI, HESAP_TIPI, BOLUM_KODU, GRUP_KODU, BAKIYE FROM dbo.ATA_BILANCO WHERE YIL = @Yil ORDER BY HESAP_KODU";
                sqlParameters.Add(new SqlParameter("@Yil", RequireYear(yil)));
                break;
            case "gelir-tablosu":
                sql = "SELECT HESAP_KODU, HESAP_ADI, GRUP_ADI, TUTAR FROM dbo.ATA_GELIRTABLOSU WHERE YIL = @Yil ORDER BY HESAP_KODU";
                sqlParameters.Add(new SqlParameter("@Yil", RequireYear(yil)));
                break;
            case "gecici-mizan":
            // kesin-mizan always uses period 4 and ignores donem. gecici-mizan needs donem 1-4, so
            // a donem of 5 or a missing one throws ArgumentException before any connection is
            // opened.
            case "kesin-mizan":
                var period = queryId == "kesin-mizan" ? 4 : donem is >= 1 and <= 4 ? donem.Value
                    : throw new ArgumentException("Geçici Mizan için 1-4 arası bir dönem gerekli.", nameof(parameters));
                sql = $"SELECT {MizanColumns} FROM dbo.ATA_MIZAN(dbo.fn_DonemBaslangic(@Yil, @Donem), dbo.fn_DonemBitis(@Yil, @Donem)) ORDER BY HESAP_KODU";
                sqlParameters.Add(new SqlParameter("@Yil", RequireYear(yil)));
                sqlParameters.Add(new SqlParameter("@Donem", period));
                break;
            case "birlestirilmis-veriler":
                var month = donem is >= 1 and <= 12 ? donem.Value
                    : throw new ArgumentException("Birleştirilmiş Veriler için 1-12 arası bir ay gerekli.", nameof(parameters));
                // The date range is half-open: for yil 2024 and donem 2 it runs from 2024-02-01 up
                // to but not including 2024-03-01. AddMonths also rolls December over into the
                // next January.
                var start = new DateTime(RequireYear(yil), month, 1);
                sql = """
                    SELECT YEVMIYETARIHI, YEVMIYEMADDENO, HESAPADI, HESAPKODU, BORC, ALACAK, ILGILI, ILGILITC,
                           ILGILIBANKASUBE, BANKAHESAPIBAN, ILGILIVERGIDAIRESI, ACIKLAMA, FISTIP
                    FROM dbo.ATA_BIRLESTIRILMISVERILER
                    WHERE YEVMIYETARIHI >= @Baslangic AND YEVMIYETARIHI < @Bitis
                    ORDER BY YEVMIYETARIHI, YEVMIYEMADDENO
                    """;
                sqlParameters.Add(new SqlParameter("@Baslangic", start));
                sqlParameters.Add(new SqlParameter("@Bitis", start.AddMonths(1)));
                break;
            // cari-hesaplar reads neither yil nor donem, so it works even with null parameters.
            case "cari-hesaplar":
                sql = "SELECT HESAPKODU, ADSOYAD, TCVERGINO, BANKASUBE, IBAN, VERGIDAIRESI FROM dbo.ATA_CARIHESAPLAR ORDER BY HESAPKODU";
                break;
            // Unknown ids throw before any connection is opened.
            default:
                throw new NotSupportedException($"{ErpType} ERP bağlantısı bu sorguyu desteklemiyor: {queryId}");
        }

        await using var connection = new SqlConnection(ConnectionString);
        await connection.OpenAsync(ct);
        // Queries get 120 seconds, against the 15-second connect timeout in the connection string.
        await using var command = new SqlCommand(sql, connection) { CommandTimeout = 120 };
        command.Parameters.AddRange(sqlParameters.ToArray());
        var table = new DataTable(queryId);
        await using var reader = await command.ExecuteReaderAsync(ct);
        // DataTable.Load consumes the reader and takes the column names from the SELECT list.
        table.Load(reader);
        return table;
    }

    /// <summary>
    /// A missing yil throws ArgumentException naming "parameters", like the period checks do.
    /// </summary>
    private static int RequireYear(int? yil) =>
        yil ?? throw new ArgumentException("ERP sorgusu için 'yil' parametresi zorunlu.", "parameters");

    /// <summary>
    /// A missing key or a null value gives null. Convert.ToInt32 accepts boxed numbers or numeric
    /// strings, so "3" becomes 3, while text such as "Q1" throws FormatException.
    /// </summary>
    private static int? ReadInt(IReadOnlyDictionary<string, object>? parameters, string key) =>
        parameters != null && parameters.TryGetValue(key, out var value) && value != null ? Convert.ToInt32(value) : null;
}
