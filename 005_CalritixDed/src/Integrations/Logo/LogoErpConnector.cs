/*
 * Reads payroll and deduction data for the Logo ERP from SQL Server by pairing a named query with
 * a parameterized command. Each Get method takes its SQL from LoadSql, which asks ErpQueryLoader
 * for the text stored under the "Logo" type and a query id, then hands it with its parameters to
 * ExecuteQueryAsync, which returns the whole result as a DataTable. The Excel payment list and the
 * per-deduction CSV files are not built here; those calls forward to the static writers of
 * LogoJHROnPremiseErpConnector.
 */
using Calritix.Ded.Domain.Settings;
using Calritix.Ded.Integrations.Abstractions;
using Calritix.Ded.Integrations.LogoJHROnPremise;
using Microsoft.Data.SqlClient;
using System.Data;

namespace Calritix.Ded.Integrations.Logo;

public sealed class LogoErpConnector : IErpConnector
{
    private readonly string _connectionString;
    private readonly string _queriesBaseDirectory;

    public string ErpType => "Logo";

    /// <summary>
    /// A null, empty or whitespace-only connection string is rejected with ArgumentNullException,
    /// so no query can reach SqlConnection without one; when no query directory is given, query
    /// files are looked up under AppContext.BaseDirectory.
    /// </summary>
    public LogoErpConnector(string connectionString, string? queriesBaseDirectory = null)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
            throw new ArgumentNullException(nameof(connectionString));

        _connectionString = connectionString;
        _queriesBaseDirectory = queriesBaseDirectory ?? AppContext.BaseDirectory;
    }

    public async Task<DataTable> GetPersonelListesiAsync()
    {
        var sql = LoadSql("personel-listesi");
        return await ExecuteQueryAsync(sql);
    }

    public async Task<DataTable> GetPersonelBilgiAsync(string tc)
    {
        var sql = LoadSql("personel-bilgi");

        return await ExecuteQueryAsync(
            sql,
            new SqlParameter("@TC", tc));
    }

    public async Task<DataTable> GetPuantajNetAsync(string tc, string yil, string ay)
    {
        var sql = LoadSql("puantaj-net");

        return await ExecuteQueryAsync(
            sql,
            new SqlParameter("@TC", tc),
            new SqlParameter("@YIL", yil),
            new SqlParameter("@AY", ay));
    }

    public async Task<DataTable> GetKykTanimAsync()
    {
        var sql = LoadSql("kyk-tanim");

        return await ExecuteQueryAsync(sql);
    }

    public async Task<DataTable> GetKykKesintiTanimAsync()
    {
        var sql = LoadSql("kyk-kesinti-tanim");

        return await ExecuteQueryAsync(sql);
    }


    public async Task<DataTable> GetKykBrutOranAsync(string sicilNo, string yil, string ay)
    {
        var sql = LoadSql("kyk-brut-oran");

        return await ExecuteQueryAsync(
            sql,
            new SqlParameter("@SICILNO", sicilNo),
            new SqlParameter("@YIL", yil),
            new SqlParameter("@AY", ay));
    }

    /// <summary>
    /// Runs the "karsilastirma-raporu" query, the same one GetKarsilastirmaRaporuAsync returns, so
    /// both calls give the same rows for a given year and month.
    /// </summary>
    public async Task<DataTable> GetPuantajKesintileriAsync(string yil, string ay)
    {
        var sql = LoadSql("karsilastirma-raporu");

        return await ExecuteQueryAsync(
            sql,
            new SqlParameter("@YIL", yil),
            new SqlParameter("@AY", ay));
    }


    /// <summary>
    /// Returns only the Sql text of the loaded query, looked up by this connector's ErpType, the
    /// query id and the configured base directory.
    /// </summary>
    private string LoadSql(string queryId)
    {
        var query = ErpQueryLoader.Load(
            ErpType,
            queryId,
            _queriesBaseDirectory);

        return query.Sql;
    }

    // --------------------------------------------------
    // 👉 GENERIC EXECUTOR (clean)
    // --------------------------------------------------
    private async Task<DataTable> ExecuteQueryAsync(string sql, params SqlParameter[] parameters)
    {
        // Opens a new connection on every call and disposes reader, command and connection when
        // the method ends; DataTable.Load reads the reader to its end before that, so the returned
        // table needs no open connection.
        var dt = new DataTable();

        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync();
        await using var command = new SqlCommand(sql, connection);

        // A query running longer than 60 seconds fails with a timeout instead of waiting under
        // SqlCommand's default of 30.
        command.CommandTimeout = 60;

        command.Parameters.AddRange(parameters);

        await using var reader = await command.ExecuteReaderAsync();
        dt.Load(reader);

        return dt;
    }

    /// <summary>
    /// The payment list, the comparison report and the period files are shared with the Logo
    /// j-HR On-Premise connector (the Logo family): same workbook, same query and the j-HR import
    /// CSV with default export settings.
    /// </summary>
    public Task ExportOdemeListesiAsync(DataTable table, string filePath, string firmaAdi, string yil, string ay)
        => LogoJHROnPremiseErpConnector.WriteOdemeListesiAsync(table, filePath, firmaAdi, yil, ay);

	public Task<DataTable> GetKarsilastirmaRaporuAsync(string yil, string ay)
		=> GetPuantajKesintileriAsync(yil, ay);

	/// <summary>
	/// Passes a newly created LogoJhrExportSettings instead of configured settings, so the fixed
	/// CSV columns carry that object's initial values for every row.
	/// </summary>
	public Task CreateErpExportFilesAsync(
		string yil,
		string ay,
		IReadOnlyList<(string KesintiTipAdi, IReadOnlyList<(string Isyeri, string SicilNo, decimal Tutar, string AdSoyad)> Rows)> data,
		string outputRoot,
		string separator,
		string sayisalAyrac)
		=> LogoJHROnPremiseErpConnector.WriteErpExportFilesAsync(new LogoJhrExportSettings(), yil, ay, data, outputRoot, separator, sayisalAyrac);
}
