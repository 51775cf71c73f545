/*
 * Stores manually uploaded ERP tables in SQL Server as import batches and reads back the newest
 * batch for a company, table, fiscal year and period. Each public method except SealBatchAsync
 * first resolves the query id to a Target that holds the table name, select list, header-to-column
 * map and whether the table has a period column. BatchDonem then sets the period to null for
 * tables without that column, so writes and reads agree. ReplaceAsync adds an ImportBatches row
 * and bulk-copies converted rows in one transaction, and the reads pick the batch with the latest
 * ImportedAtUtc, so older data is hidden rather than deleted. A combined journal uploaded without
 * a period is split into twelve monthly batches.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using Calritix.Bvas.Core.Entities;
using Calritix.Bvas.Core.Erp;
using Calritix.Bvas.Core.Interfaces.Persistence;
using Microsoft.Data.SqlClient;

namespace Calritix.Bvas.Integration.Persistence;

/// <summary>
/// Manuel ERP verisinin platformun ana veritabanında (<c>ManualErp*</c> tabloları) saklanması.
/// Bağlantıyı platformun <see cref="IApplicationDbConnectionFactory"/> üzerinden her zaman
/// uygulamanın ana DB'sine bağlanarak kurar. Burada tablo oluşturma yok.
/// </summary>
public sealed class ManualErpDataRepository : IManualErpDataRepository
{
    /// <summary>
    /// Each method opens and disposes its own connection through this factory; no connection is
    /// kept between calls.
    /// </summary>
    private readonly IApplicationDbConnectionFactory _connectionFactory;

    public ManualErpDataRepository(IApplicationDbConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    /// <inheritdoc />
    public async Task<bool> ExistsAsync(
        int companyId,
        string queryId,
        int fiscalYear,
        int? donem = null,
        CancellationToken ct = default)
    {
        var target = ResolveTarget(queryId);
        // The period is set first because, for a table without a period column, a caller passing 5
        // would otherwise search Donem = 5 while ReplaceAsync stored NULL, and nothing would
        // match.
        donem = target.BatchDonem(donem);
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(CancellationToken.None);

        // Only the newest batch counts: if a newer empty batch follows an older full one, the
        // result is false. The table name comes from the fixed Target names, and the period filter
        // switches between = @Donem and IS NULL.
        var sql = $@"
            SELECT COUNT(1) FROM dbo.{target.TableName} t
            WHERE t.BatchId = (
                SELECT TOP 1 b.Id FROM dbo.ImportBatches b
                WHERE b.CompanyId = @CompanyId AND b.TableName = @TableName AND b.FiscalYear = @FiscalYear{DonemWhereClause("b.Donem", donem)}
                ORDER BY b.ImportedAtUtc DESC
            )";
        await using var command = new SqlCommand(sql, connection);
        command.Parameters.AddWithValue("@CompanyId", companyId);
        command.Parameters.AddWithValue("@TableName", target.TableName);
        command.Parameters.AddWithValue("@FiscalYear", fiscalYear);
        // @Donem is added only when the clause refers to it; a null period needs IS NULL because =
        // NULL never matches in SQL.
        AddDonemParameter(command, donem);

        // With no batch the subquery yields NULL, no row matches and COUNT returns 0, so the
        // unboxed int is never null.
        var count = (int)await command.ExecuteScalarAsync(ct);
        return count > 0;
    }

    /// <inheritdoc />
    public async Task<DataTable> GetAsync(
        int companyId,
        string queryId,
        int fiscalYear,
        int? donem = null,
        CancellationToken ct = default)
    {
        // Uses the same batch filter as ExistsAsync; both queries must keep identical conditions
        // so an existence check agrees with what this method returns.
        var target = ResolveTarget(queryId);
        donem = target.BatchDonem(donem);
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(CancellationToken.None);

        // SelectList renames database columns back to upload-style header names, for example
        // HesapKodu AS HESAP_KODU, so callers see the upload layout.
        var sql = $@"
            SELECT {target.SelectList} FROM dbo.{target.TableName} t
            WHERE t.BatchId = (
                SELECT TOP 1 b.Id FROM dbo.ImportBatches b
                WHERE b.CompanyId = @CompanyId AND b.TableName = @TableName AND b.FiscalYear = @FiscalYear{DonemWhereClause("b.Donem", donem)}
                ORDER BY b.ImportedAtUtc DESC
            )";
        await using var command = new SqlCommand(sql, connection);
        command.Parameters.AddWithValue("@CompanyId", companyId);
        command.Parameters.AddWithValue("@TableName", target.TableName);
        command.Parameters.AddWithValue("@FiscalYear", fiscalYear);
        AddDonemParameter(command, donem);

        var table = new DataTable();
        await using var reader = await command.ExecuteReaderAsync(ct);
        // Load takes the schema from the reader, so with no matching batch the result is an empty
        // table that still has the selected columns.
        table.Load(reader);
        return table;
    }

    /// <inheritdoc />
    public async Task ReplaceAsync(
        int companyId,
        string queryId,
        int fiscalYear,
        int? donem,
        DataTable rows,
        string sourceLabel = "",
        CancellationToken ct = default)
    {
        // Birleştirilmiş Veriler is read per month (Donem = ay), so a whole-year upload is stored
        // as one batch per month of its YEVMIYETARIHI; months without rows get an empty batch.
        if (donem is null && queryId == ManualErpTemplateDefinitions.CombinedJournal.QueryId)
        {
            // Only the month of each date is compared, not its year. A row dated in March lands
            // only in month 3. An empty date cell converts to DBNull and matches no month, and
            // unreadable date text throws.
            for (var month = 1; month <= 12; month++)
            {
                // Clone copies only the schema, so ImportRow can add matching rows into a table
                // with the same columns.
                var monthRows = rows.Clone();
                foreach (DataRow row in rows.Rows)
                {
                    if (ConvertCell(row["YEVMIYETARIHI"], typeof(DateTime)) is DateTime date && date.Month == month)
                    {
                        monthRows.ImportRow(row);
                    }
                }

                // The recursive call has a non-null month, so it skips this branch; each month is
                // its own call with its own transaction.
                await ReplaceAsync(companyId, queryId, fiscalYear, month, monthRows, sourceLabel, ct);
            }

            // The monthly calls have stored everything, and no year-level batch is written.
            return;
        }

        var target = ResolveTarget(queryId);
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(CancellationToken.None);
        // The batch row and its data rows share this transaction, so a failed bulk copy leaves no
        // batch that the reads would take as newest.
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(ct);

        try
        {
            // Önce batch kaydı (audit) — INSERTED.Id ile batch satırının IDENTITY'si döner.
            int batchId;
            await using (var insertBatchCommand = new SqlCommand(@"
                INSERT INTO dbo.ImportBatches (CompanyId, TableName, FiscalYear, Donem, SourceLabel, RecordCount, ImportedAtUtc)
                OUTPUT INSERTED.Id
                VALUES (@CompanyId, @TableName, @FiscalYear, @Donem, @SourceLabel, @RecordCount, SYSUTCDATETIME())",
                connection, transaction))
            {
                insertBatchCommand.Parameters.AddWithValue("@CompanyId", companyId);
                insertBatchCommand.Parameters.AddWithValue("@TableName", target.TableName);
                insertBatchCommand.Parameters.AddWithValue("@FiscalYear", fiscalYear);
                // Tables without a period column always store a NULL period on the batch, whatever
                // the caller passes. The read methods likewise treat the period as null for such
                // tables, so they match this batch.
                insertBatchCommand.Parameters.AddWithValue("@Donem", (object?)target.BatchDonem(donem) ?? DBNull.Value);
                insertBatchCommand.Parameters.AddWithValue("@SourceLabel", sourceLabel ?? string.Empty);
                // An empty upload still records a batch with count 0. That batch becomes the
                // newest and makes the reads return nothing for the key.
                insertBatchCommand.Parameters.AddWithValue("@RecordCount", rows.Rows.Count);
                batchId = (int)await insertBatchCommand.ExecuteScalarAsync(ct);
            }

            // SqlBulkCopy is skipped for empty uploads; the batch row alone does the replacing.
            if (rows.Rows.Count > 0)
            {
                // Passing the raw period is fine here: BuildInsertTable writes it only when the
                // table has a period column, the same case in which BatchDonem returns it
                // unchanged.
                var inserted = BuildInsertTable(target, companyId, fiscalYear, donem, batchId, rows);
                using var bulkCopy = new SqlBulkCopy(connection, SqlBulkCopyOptions.Default, transaction)
                {
                    DestinationTableName = "dbo." + target.TableName,
                };
                // Mapping by name makes destination column order irrelevant; destination columns
                // left out of the map get server defaults or NULL.
                foreach (DataColumn column in inserted.Columns)
                {
                    bulkCopy.ColumnMappings.Add(column.ColumnName, column.ColumnName);
                }
                await bulkCopy.WriteToServerAsync(inserted, ct);
            }

            await transaction.CommitAsync(ct);
        }
        catch
        {
            // Rolling back undoes the batch insert as well, and the original exception is
            // rethrown.
            await transaction.RollbackAsync(ct);
            throw;
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ImportBatch>> GetBatchHistoryAsync(
        int companyId,
        string queryId,
        int fiscalYear,
        int? donem = null,
        CancellationToken ct = default)
    {
        var target = ResolveTarget(queryId);
        // Lists every batch for the key, newest first, including empty and sealed ones; the first
        // item is the batch the read methods use.
        donem = target.BatchDonem(donem);
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(CancellationToken.None);

        // No table name is interpolated here; only the period clause changes.
        var sql = @"
            SELECT Id, CompanyId, TableName, FiscalYear, Donem, SourceLabel, RecordCount, ImportedAtUtc, IsSealed, SealedAtUtc
            FROM dbo.ImportBatches
            WHERE CompanyId = @CompanyId AND TableName = @TableName AND FiscalYear = @FiscalYear" +
            DonemWhereClause("Donem", donem) + @"
            ORDER BY ImportedAtUtc DESC";
        await using var command = new SqlCommand(sql, connection);
        command.Parameters.AddWithValue("@CompanyId", companyId);
        command.Parameters.AddWithValue("@TableName", target.TableName);
        command.Parameters.AddWithValue("@FiscalYear", fiscalYear);
        AddDonemParameter(command, donem);

        var result = new List<ImportBatch>();
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // Ordinals follow the SELECT list; Donem and SealedAtUtc are the two columns read with
            // a null check.
            result.Add(new ImportBatch
            {
                Id = reader.GetInt32(0),
                CompanyId = reader.GetInt32(1),
                TableName = reader.GetString(2),
                FiscalYear = reader.GetInt32(3),
                Donem = reader.IsDBNull(4) ? null : reader.GetInt32(4),
                SourceLabel = reader.GetString(5),
                RecordCount = reader.GetInt32(6),
                ImportedAtUtc = reader.GetDateTime(7),
                IsSealed = reader.GetBoolean(8),
                SealedAtUtc = reader.IsDBNull(9) ? null : reader.GetDateTime(9),
            });
        }

        return result;
    }

    /// <inheritdoc />
    public async Task SealBatchAsync(int batchId, CancellationToken ct = default)
    {
        // Seals by id alone, with no company or table filter; an unknown id updates zero rows and
        // raises no error. In this class IsSealed is only read back by the history query.
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(CancellationToken.None);
        await using var command = new SqlCommand(
            "UPDATE dbo.ImportBatches SET IsSealed = 1, SealedAtUtc = SYSUTCDATETIME() WHERE Id = @Id",
            connection);
        command.Parameters.AddWithValue("@Id", batchId);
        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Any id other than these five throws NotSupportedException before a connection is opened.
    /// Only the interim trial balance and the combined journal have a period column.
    /// </summary>
    private static Target ResolveTarget(string queryId) => queryId switch
    {
        "bilanco" => new Target(
            TableName: "ManualErpBalanceSheets",
            HasDonemColumn: false,
            SelectList: "HesapKodu AS HESAP_KODU, HesapAdi AS HESAP_ADI, HesapTipi AS HESAP_TIPI, BolumKodu AS BOLUM_KODU, GrupKodu AS GRUP_KODU, Bakiye AS BAKIYE",
            Columns: Map(ManualErpTemplateDefinitions.BalanceSheet,
                ("HesapKodu", typeof(string)),
                ("HesapAdi", typeof(string)),
                ("HesapTipi", typeof(string)),
                ("BolumKodu", typeof(string)),
                ("GrupKodu", typeof(string)),
                ("Bakiye", typeof(decimal)))),
        "gelir-tablosu" => new Target(
            TableName: "ManualErpIncomeStatements",
            HasDonemColumn: false,
            SelectList: "HesapKodu AS HESAP_KODU, HesapAdi AS HESAP_ADI, GrupAdi AS GRUP_ADI, Tutar AS TUTAR",
            Columns: Map(ManualErpTemplateDefinitions.IncomeStatement,
                ("HesapKodu", typeof(string)),
                ("HesapAdi", typeof(string)),
                ("GrupAdi", typeof(string)),
                ("Tutar", typeof(decimal)))),
        "gecici-mizan" => new Target(
            TableName: "ManualErpInterimTrialBalances",
            HasDonemColumn: true,
            SelectList: "HesapKodu AS HESAP_KODU, HesapAdi AS HS_ADI, BorcToplam AS BORC_TOPLAM, AlacakToplam AS ALACAK_TOPLAM, BorcKalan AS BORC_KALAN, AlacakKalan AS ALACAK_KALAN",
            Columns: Map(ManualErpTemplateDefinitions.InterimTrialBalance,
                ("HesapKodu", typeof(string)),
                ("HesapAdi", typeof(string)),
                ("BorcToplam", typeof(decimal)),
                ("AlacakToplam", typeof(decimal)),
                ("BorcKalan", typeof(decimal)),
                ("AlacakKalan", typeof(decimal)))),
        "kesin-mizan" => new Target(
            TableName: "ManualErpFinalTrialBalances",
            HasDonemColumn: false,
            SelectList: "HesapKodu AS HESAP_KODU, HesapAdi AS HS_ADI, BorcToplam AS BORC_TOPLAM, AlacakToplam AS ALACAK_TOPLAM, BorcKalan AS BORC_KALAN, AlacakKalan AS ALACAK_KALAN",
            Columns: Map(ManualErpTemplateDefinitions.FinalTrialBalance,
                ("HesapKodu", typeof(string)),
                ("HesapAdi", typeof(string)),
                ("BorcToplam", typeof(decimal)),
                ("AlacakToplam", typeof(decimal)),
                ("BorcKalan", typeof(decimal)),
                ("AlacakKalan", typeof(decimal)))),
        "birlestirilmis-veriler" => new Target(
            TableName: "ManualErpJournalEntries",
            HasDonemColumn: true,
            SelectList: "YevmiyeTarihi AS YEVMIYETARIHI, YevmiyeMaddeNo AS YEVMIYEMADDENO, HesapAdi AS HESAPADI, HesapKodu AS HESAPKODU, Borc AS BORC, Alacak AS ALACAK, Ilgili AS ILGILI, IlgiliTc AS ILGILITC, IlgiliBankaSube AS ILGILIBANKASUBE, BankaHesapIban AS BANKAHESAPIBAN, IlgiliVergiDairesi AS ILGILIVERGIDAIRESI, Aciklama AS ACIKLAMA, FisTip AS FISTIP",
            Columns: Map(ManualErpTemplateDefinitions.CombinedJournal,
                ("YevmiyeTarihi", typeof(DateTime)),
                ("YevmiyeMaddeNo", typeof(string)),
                ("HesapAdi", typeof(string)),
                ("HesapKodu", typeof(string)),
                ("Borc", typeof(decimal)),
                ("Alacak", typeof(decimal)),
                ("Ilgili", typeof(string)),
                ("IlgiliTc", typeof(string)),
                ("IlgiliBankaSube", typeof(string)),
                ("BankaHesapIban", typeof(string)),
                ("IlgiliVergiDairesi", typeof(string)),
                ("Aciklama", typeof(string)),
                ("FisTip", typeof(string)))),
        _ => throw new NotSupportedException($"Manuel ERP veri kaynağı bu sorguyu desteklemiyor: {queryId}"),
    };

    /// <summary>
    /// Pairs the template's upload headers, in order, with the table's columns, so the Excel
    /// templates and this mapping share one header list.
    /// </summary>
    private static ColumnMap[] Map(ManualErpTemplateDefinition template, params (string DbColumn, Type ClrType)[] columns) =>
        template.Headers.Select((header, i) => new ColumnMap(header, columns[i].DbColumn, columns[i].ClrType)).ToArray();

    private static string DonemWhereClause(string columnRef, int? donem)
        => donem.HasValue ? $" AND {columnRef} = @Donem" : $" AND {columnRef} IS NULL";

    /// <summary>
    /// Goes with DonemWhereClause: the parameter exists exactly when the clause uses it.
    /// </summary>
    private static void AddDonemParameter(SqlCommand command, int? donem)
    {
        if (donem.HasValue)
        {
            command.Parameters.AddWithValue("@Donem", donem.Value);
        }
    }

    /// <summary>
    /// Builds a table shaped like the destination: CompanyId, FiscalYear and BatchId, then Donem
    /// for period tables only, then the mapped columns with their CLR types, so SqlBulkCopy
    /// receives typed values.
    /// </summary>
    private static DataTable BuildInsertTable(
        Target target,
        int companyId,
        int fiscalYear,
        int? donem,
        int batchId,
        DataTable source)
    {
        var table = new DataTable();
        table.Columns.Add("CompanyId", typeof(int));
        table.Columns.Add("FiscalYear", typeof(int));
        table.Columns.Add("BatchId", typeof(int));
        if (target.HasDonemColumn)
        {
            table.Columns.Add("Donem", typeof(int));
        }

        foreach (var column in target.Columns)
        {
            table.Columns.Add(column.DbColumn, column.ClrType);
        }

        foreach (DataRow row in source.Rows)
        {
            var dest = table.NewRow();
            dest["CompanyId"] = companyId;
            dest["FiscalYear"] = fiscalYear;
            dest["BatchId"] = batchId;
            if (target.HasDonemColumn)
            {
                // A period table uploaded with a null period stores NULL here, which matches the
                // NULL Donem on its batch.
                dest["Donem"] = donem.HasValue ? donem.Value : DBNull.Value;
            }

            foreach (var column in target.Columns)
            {
                // A header missing from the upload gives null, which ConvertCell turns into
                // DBNull, so that column is stored as NULL instead of failing.
                var raw = source.Columns.Contains(column.Header) ? row[column.Header] : null;
                dest[column.DbColumn] = ConvertCell(raw, column.ClrType);
            }

            table.Rows.Add(dest);
        }

        return table;
    }

    /// <summary>
    /// Converts a cell to the target type. Null and DBNull become DBNull, and values already of
    /// that type pass through. Other values are turned into text with the invariant culture and
    /// parsed from there.
    /// </summary>
    private static object ConvertCell(object? raw, Type targetType)
    {
        if (raw is null || raw is DBNull)
        {
            return DBNull.Value;
        }

        if (targetType.IsInstanceOfType(raw))
        {
            return raw;
        }

        if (targetType == typeof(string))
        {
            // Numbers and dates are written as invariant text, so 1.5 becomes "1.5" whatever the
            // thread culture is.
            return Convert.ToString(raw, CultureInfo.InvariantCulture) ?? (object)DBNull.Value;
        }

        var text = Convert.ToString(raw, CultureInfo.InvariantCulture)?.Trim();
        // Blank or whitespace-only cells count as missing for non-string types, so an empty amount
        // becomes NULL instead of causing a parse error.
        if (string.IsNullOrEmpty(text))
        {
            return DBNull.Value;
        }

        if (targetType == typeof(decimal))
        {
            // NumberStyles.Any allows group separators and parentheses: "1,234.50" parses to
            // 1234.50, "(5)" to -5, and "1234,50" to 123450, because the invariant culture treats
            // the comma as a group separator.
            return decimal.Parse(text, NumberStyles.Any, CultureInfo.InvariantCulture);
        }

        if (targetType == typeof(DateTime))
        {
            // Unparsable text throws FormatException; inside ReplaceAsync's try block this rolls
            // back the whole batch.
            return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.None);
        }

        // The ResolveTarget maps use only string, decimal and DateTime, so this line handles any
        // other type.
        return Convert.ChangeType(raw, targetType, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Header is the upload column name, DbColumn the destination column, and ClrType the type each
    /// cell is converted to.
    /// </summary>
    private sealed record ColumnMap(string Header, string DbColumn, Type ClrType);

    /// <summary>
    /// TableName is interpolated into SQL text and is also the bulk-copy destination, so it has to
    /// stay one of the fixed names set in ResolveTarget.
    /// </summary>
    private sealed record Target(string TableName, bool HasDonemColumn, string SelectList, IReadOnlyList<ColumnMap> Columns)
    {
        /// <summary>The period a batch of this table is stored and read under: none without a period column.</summary>
        public int? BatchDonem(int? donem) => HasDonemColumn ? donem : null;
    }
}
