/*
 * Stores and reads e-defter import data in two SQL Server tables: one row per import batch in
 * EDefterImportBatches, and the imported ledger lines in EDefterLedgerLines. Every query, insert,
 * update and delete is scoped by company id. Each method opens its own connection from the
 * injected factory and disposes it before returning, so calls share no state beyond that factory.
 * InsertBatchAsync returns the generated id, which InsertLinesAsync can stamp on lines as
 * ImportBatchId and which UpdateBatchResultAsync and DeleteBatchAsync later target. Reads rebuild
 * records by column position and parse enum columns back from their stored names.
 */
using System.Data;
using System.Data.Common;
using Calritix.Bvas.Core.EDefter;
using Calritix.Bvas.Core.Enums;
using Calritix.Bvas.Core.Interfaces.Persistence;
using Microsoft.Data.SqlClient;

namespace Calritix.Bvas.Integration.Persistence;

public sealed class EDefterImportRepository : IEDefterImportRepository
{
    /// <summary>
    /// Supplies an already opened SqlConnection to every method; no connection is kept between
    /// calls, so each method runs in its own session and, apart from DeleteBatchAsync, without a
    /// transaction.
    /// </summary>
    private readonly IApplicationDbConnectionFactory _connectionFactory;

    public EDefterImportRepository(IApplicationDbConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// Inserts one batch row and returns its identity through OUTPUT INSERTED.Id. The company id
    /// comes from the argument because the record does not carry one. Any Id already set on the
    /// record is ignored on insert and then overwritten with the new value, so the caller's object
    /// matches the stored row afterwards.
    /// </summary>
    public async Task<int> InsertBatchAsync(int companyId, EDefterImportBatchRecord batch, CancellationToken ct = default)
    {
        await using SqlConnection connection = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using SqlCommand command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO [dbo].[EDefterImportBatches]
                ([CompanyId], [FiscalYear], [FileName], [DocumentUniqueId], [PeriodCoveredStart], [PeriodCoveredEnd],
                 [BeratStatus], [EntryCount], [LineCount], [Status], [Summary], [ErrorMessage],
                 [ImportedAtUtc], [ImportedBy])
            OUTPUT INSERTED.Id
            VALUES
                (@CompanyId, @FiscalYear, @FileName, @DocumentUniqueId, @PeriodCoveredStart, @PeriodCoveredEnd,
                 @BeratStatus, @EntryCount, @LineCount, @Status, @Summary, @ErrorMessage,
                 @ImportedAtUtc, @ImportedBy)
            """;
        command.Parameters.AddWithValue("@CompanyId", companyId);
        command.Parameters.AddWithValue("@FiscalYear", batch.FiscalYear);
        command.Parameters.AddWithValue("@FileName", batch.FileName);
        command.Parameters.AddWithValue("@DocumentUniqueId", batch.DocumentUniqueId);
        // DateOnly is stored as a DateTime at midnight, so 2024-01-31 is sent as 2024-01-31
        // 00:00:00. The read methods reverse this with DateOnly.FromDateTime.
        command.Parameters.AddWithValue("@PeriodCoveredStart", batch.PeriodCoveredStart.ToDateTime(TimeOnly.MinValue));
        command.Parameters.AddWithValue("@PeriodCoveredEnd", batch.PeriodCoveredEnd.ToDateTime(TimeOnly.MinValue));
        // Enums are stored by member name rather than by number. Renaming a member would make
        // Enum.Parse fail when it reads older rows.
        command.Parameters.AddWithValue("@BeratStatus", batch.BeratStatus.ToString());
        command.Parameters.AddWithValue("@EntryCount", batch.EntryCount);
        command.Parameters.AddWithValue("@LineCount", batch.LineCount);
        command.Parameters.AddWithValue("@Status", batch.Status.ToString());
        // Null optional text is sent as DBNull.Value, because SqlClient treats a parameter whose
        // value is plain null as not supplied and the command fails.
        command.Parameters.AddWithValue("@Summary", batch.Summary ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@ErrorMessage", batch.ErrorMessage ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@ImportedAtUtc", batch.ImportedAtUtc);
        command.Parameters.AddWithValue("@ImportedBy", batch.ImportedBy ?? (object)DBNull.Value);
        // ExecuteScalarAsync returns the first column of the first row, which here is the OUTPUT
        // id. The int cast expects the Id column to be an int identity.
        int generatedId = (int)(await command.ExecuteScalarAsync(ct))!;
        batch.Id = generatedId;
        return generatedId;
    }

    /// <summary>
    /// Returns every batch of one company and fiscal year, newest ImportedAtUtc first, or an empty
    /// list when there are none. CompanyId is not selected, so the records come back without it.
    /// </summary>
    public async Task<IReadOnlyList<EDefterImportBatchRecord>> GetBatchHistoryAsync(int companyId, int fiscalYear, CancellationToken ct = default)
    {
        await using SqlConnection connection = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using SqlCommand command = connection.CreateCommand();
        command.CommandText = """
            SELECT [Id], [FiscalYear], [FileName], [DocumentUniqueId], [PeriodCoveredStart], [PeriodCoveredEnd],
                   [BeratStatus], [EntryCount], [LineCount], [Status], [Summary], [ErrorMessage],
                   [ImportedAtUtc], [ImportedBy]
            FROM [dbo].[EDefterImportBatches]
            WHERE [CompanyId] = @CompanyId AND [FiscalYear] = @FiscalYear
            ORDER BY [ImportedAtUtc] DESC
            """;
        command.Parameters.AddWithValue("@CompanyId", companyId);
        command.Parameters.AddWithValue("@FiscalYear", fiscalYear);

        var result = new List<EDefterImportBatchRecord>();
        await using SqlDataReader reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // Values are read by ordinal, so the initializer must follow the SELECT list order.
            // Nullable columns are checked with IsDBNull first, because GetString throws on NULL.
            // Enum.Parse throws if a stored status text is not a current member name.
            result.Add(new EDefterImportBatchRecord
            {
                Id = reader.GetInt32(0),
                FiscalYear = reader.GetInt32(1),
                FileName = reader.GetString(2),
                DocumentUniqueId = reader.GetString(3),
                PeriodCoveredStart = DateOnly.FromDateTime(reader.GetDateTime(4)),
                PeriodCoveredEnd = DateOnly.FromDateTime(reader.GetDateTime(5)),
                BeratStatus = Enum.Parse<EDefterBeratStatus>(reader.GetString(6)),
                EntryCount = reader.GetInt32(7),
                LineCount = reader.GetInt32(8),
                Status = Enum.Parse<EDefterImportBatchStatus>(reader.GetString(9)),
                Summary = reader.IsDBNull(10) ? null : reader.GetString(10),
                ErrorMessage = reader.IsDBNull(11) ? null : reader.GetString(11),
                ImportedAtUtc = reader.GetDateTime(12),
                ImportedBy = reader.IsDBNull(13) ? null : reader.GetString(13)
            });
        }

        return result;
    }

    /// <summary>
    /// Loads every (DocumentUniqueId, LineNumber) pair already stored for the company and year into
    /// memory, so a caller can test lines for presence without a query per line. The tuple uses the
    /// default string equality, which is ordinal and case-sensitive, and duplicate pairs in the
    /// table collapse to one entry.
    /// </summary>
    public async Task<HashSet<(string DocumentUniqueId, string LineIdentity)>> GetExistingLineKeysAsync(int companyId, int fiscalYear, CancellationToken ct = default)
    {
        await using SqlConnection connection = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using SqlCommand command = connection.CreateCommand();
        command.CommandText = """
            SELECT [DocumentUniqueId], [LineNumber]
            FROM [dbo].[EDefterLedgerLines]
            WHERE [CompanyId] = @CompanyId AND [FiscalYear] = @FiscalYear
            """;
        command.Parameters.AddWithValue("@CompanyId", companyId);
        command.Parameters.AddWithValue("@FiscalYear", fiscalYear);

        // The second tuple element is named LineIdentity but is filled from the LineNumber column.
        var result = new HashSet<(string DocumentUniqueId, string LineIdentity)>();
        await using SqlDataReader reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            result.Add((reader.GetString(0), reader.GetString(1)));
        }

        return result;
    }

    /// <summary>
    /// Produces one summary per (DocumentUniqueId, BeratStatus) group, so a document whose lines
    /// carry two berat statuses appears twice. For example, a document with lines covering
    /// 2024-01-01 to 2024-01-31 and 2024-02-01 to 2024-02-29 yields start 2024-01-01, end
    /// 2024-02-29 and LineCount 2. The query has no ORDER BY, so the order of the list is not
    /// defined.
    /// </summary>
    public async Task<IReadOnlyList<EDefterImportedDocumentSummary>> GetDocumentSummariesAsync(int companyId, int fiscalYear, CancellationToken ct = default)
    {
        await using SqlConnection connection = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using SqlCommand command = connection.CreateCommand();
        command.CommandText = """
            SELECT [DocumentUniqueId], [BeratStatus], MIN([PeriodCoveredStart]), MAX([PeriodCoveredEnd]), COUNT(1)
            FROM [dbo].[EDefterLedgerLines]
            WHERE [CompanyId] = @CompanyId AND [FiscalYear] = @FiscalYear
            GROUP BY [DocumentUniqueId], [BeratStatus]
            """;
        command.Parameters.AddWithValue("@CompanyId", companyId);
        command.Parameters.AddWithValue("@FiscalYear", fiscalYear);

        var result = new List<EDefterImportedDocumentSummary>();
        await using SqlDataReader reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            result.Add(new EDefterImportedDocumentSummary
            {
                DocumentUniqueId = reader.GetString(0),
                BeratStatus = Enum.Parse<EDefterBeratStatus>(reader.GetString(1)),
                PeriodCoveredStart = DateOnly.FromDateTime(reader.GetDateTime(2)),
                PeriodCoveredEnd = DateOnly.FromDateTime(reader.GetDateTime(3)),
                LineCount = reader.GetInt32(4)
            });
        }

        return result;
    }

    /// <summary>
    /// Overwrites the status, both counts, the summary and the error text of one batch. Null
    /// summary or error clears the stored value rather than leaving it unchanged. Matching on both
    /// Id and CompanyId keeps a batch id from touching another company's row. The affected-row
    /// count is discarded, so an unknown id completes without error.
    /// </summary>
    public async Task UpdateBatchResultAsync(int companyId, int batchId, EDefterImportBatchStatus status, int entryCount, int lineCount, string? summary, string? errorMessage, CancellationToken ct = default)
    {
        await using SqlConnection connection = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using SqlCommand command = connection.CreateCommand();
        command.CommandText = """
            UPDATE [dbo].[EDefterImportBatches]
            SET [Status] = @Status, [EntryCount] = @EntryCount, [LineCount] = @LineCount,
                [Summary] = @Summary, [ErrorMessage] = @ErrorMessage
            WHERE [Id] = @Id AND [CompanyId] = @CompanyId
            """;
        command.Parameters.AddWithValue("@Id", batchId);
        command.Parameters.AddWithValue("@CompanyId", companyId);
        command.Parameters.AddWithValue("@Status", status.ToString());
        command.Parameters.AddWithValue("@EntryCount", entryCount);
        command.Parameters.AddWithValue("@LineCount", lineCount);
        command.Parameters.AddWithValue("@Summary", summary ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@ErrorMessage", errorMessage ?? (object)DBNull.Value);

        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Removes every line of the document for the company, across all fiscal years and import
    /// batches, since neither is filtered. The batch rows themselves are left in place.
    /// </summary>
    public async Task DeleteLinesByDocumentAsync(int companyId, string documentUniqueId, CancellationToken ct = default)
    {
        await using SqlConnection connection = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using SqlCommand command = connection.CreateCommand();
        command.CommandText = """
            DELETE FROM [dbo].[EDefterLedgerLines] WHERE [CompanyId] = @CompanyId AND [DocumentUniqueId] = @DocumentUniqueId
            """;
        command.Parameters.AddWithValue("@CompanyId", companyId);
        command.Parameters.AddWithValue("@DocumentUniqueId", documentUniqueId);

        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Deletes the document's lines and then the batch row inside one transaction, so a failure in
    /// either statement leaves both tables unchanged. Lines are matched by document id rather than
    /// by ImportBatchId, so lines of that document imported by other batches are removed as well.
    /// </summary>
    public async Task DeleteBatchAsync(int companyId, int batchId, string documentUniqueId, CancellationToken ct = default)
    {
        await using SqlConnection connection = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // BeginTransactionAsync is typed as DbTransaction; the cast is needed because
        // SqlCommand.Transaction accepts only a SqlTransaction.
        await using SqlTransaction transaction = (SqlTransaction)await connection.BeginTransactionAsync(ct);
        try
        {
            await using SqlCommand deleteLines = connection.CreateCommand();
            // SqlClient throws InvalidOperationException when a command runs on a connection with
            // a pending transaction but has no Transaction set, so each command must be enlisted.
            deleteLines.Transaction = transaction;
            deleteLines.CommandText = """
                DELETE FROM [dbo].[EDefterLedgerLines] WHERE [CompanyId] = @CompanyId AND [DocumentUniqueId] = @DocumentUniqueId
                """;
            deleteLines.Parameters.AddWithValue("@CompanyId", companyId);
            deleteLines.Parameters.AddWithValue("@DocumentUniqueId", documentUniqueId);
            await deleteLines.ExecuteNonQueryAsync(ct);

            await using SqlCommand deleteBatch = connection.CreateCommand();
            deleteBatch.Transaction = transaction;
            deleteBatch.CommandText = """
                DELETE FROM [dbo].[EDefterImportBatches] WHERE [Id] = @Id AND [CompanyId] = @CompanyId
                """;
            deleteBatch.Parameters.AddWithValue("@Id", batchId);
            deleteBatch.Parameters.AddWithValue("@CompanyId", companyId);
            await deleteBatch.ExecuteNonQueryAsync(ct);

            await transaction.CommitAsync(ct);
        }
        catch
        {
            // Undoes whichever delete already ran, then rethrows with the original exception and
            // stack trace unchanged.
            await transaction.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// Bulk-inserts ledger lines with SqlBulkCopy. The company, fiscal year, berat status and
    /// optional batch id come from the arguments and are applied to every row, not taken per line.
    /// </summary>
    public async Task InsertLinesAsync(int companyId, int fiscalYear, EDefterBeratStatus beratStatus, int? importBatchId, IReadOnlyList<EDefterLedgerLine> lines, CancellationToken ct = default)
    {
        // An empty list returns before a connection is opened, so nothing is sent to the server.
        if (lines.Count == 0)
        {
            return;
        }

        await using SqlConnection connection = await _connectionFactory.CreateOpenConnectionAsync(ct);
        DataTable table = BuildInsertTable(companyId, fiscalYear, beratStatus, importBatchId, lines);
        // BatchSize 1000 splits the upload into chunks. For example, 2500 lines go as batches of
        // 1000, 1000 and 500 rows.
        using var bulkCopy = new SqlBulkCopy(connection)
        {
            DestinationTableName = "dbo.EDefterLedgerLines",
            BatchSize = 1000
        };

        // Without explicit mappings SqlBulkCopy matches columns by ordinal. Mapping by name lets
        // the DataTable omit destination columns and list columns in its own order, but every name
        // must exist in the destination table.
        foreach (DataColumn column in table.Columns)
        {
            bulkCopy.ColumnMappings.Add(column.ColumnName, column.ColumnName);
        }

        // No transaction is passed to SqlBulkCopy, so outside the caller's transaction scope each
        // 1000-row batch commits on its own, and a failure midway can leave the earlier batches
        // stored.
        await bulkCopy.WriteToServerAsync(table, ct);
    }

    /// <summary>
    /// Returns the lines of one company and fiscal year, optionally narrowed to one document.
    /// EntryNumber and LineNumber are strings, so the ordering is textual: line "10" sorts before
    /// line "9".
    /// </summary>
    public async Task<IReadOnlyList<EDefterLedgerLine>> GetLinesAsync(int companyId, int fiscalYear, string? documentUniqueId = null, CancellationToken ct = default)
    {
        await using SqlConnection connection = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using SqlCommand command = connection.CreateCommand();
        // The interpolation inserts only fixed SQL text when a document id is given; the id itself
        // is still passed as a parameter.
        command.CommandText = $"""
            SELECT [DocumentUniqueId], [PeriodCoveredStart], [PeriodCoveredEnd], [EntryNumber], [EntryComment],
                   [BatchId], [LineNumber], [AccountMainId], [AccountMainDescription], [AccountSubId],
                   [AccountSubDescription], [Amount], [DebitCreditCode], [PostingDate], [DocumentType],
                   [DocumentTypeDescription], [DocumentNumber], [DocumentReference], [DocumentDate], [DetailComment]
            FROM [dbo].[EDefterLedgerLines]
            WHERE [CompanyId] = @CompanyId AND [FiscalYear] = @FiscalYear{(documentUniqueId == null ? string.Empty : " AND [DocumentUniqueId] = @DocumentUniqueId")}
            ORDER BY [EntryNumber], [LineNumber]
            """;
        command.Parameters.AddWithValue("@CompanyId", companyId);
        command.Parameters.AddWithValue("@FiscalYear", fiscalYear);

        // The parameter is added only when the matching clause was added to the query text above,
        // keeping the two in step.
        if (documentUniqueId != null)
        {
            command.Parameters.AddWithValue("@DocumentUniqueId", documentUniqueId);
        }

        var result = new List<EDefterLedgerLine>();
        await using SqlDataReader reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            result.Add(new EDefterLedgerLine
            {
                DocumentUniqueId = reader.GetString(0),
                PeriodCoveredStart = DateOnly.FromDateTime(reader.GetDateTime(1)),
                PeriodCoveredEnd = DateOnly.FromDateTime(reader.GetDateTime(2)),
                EntryNumber = reader.GetString(3),
                EntryComment = reader.IsDBNull(4) ? null : reader.GetString(4),
                BatchId = reader.IsDBNull(5) ? null : reader.GetString(5),
                LineNumber = reader.GetString(6),
                AccountMainId = reader.GetString(7),
                AccountMainDescription = reader.IsDBNull(8) ? null : reader.GetString(8),
                AccountSubId = reader.IsDBNull(9) ? null : reader.GetString(9),
                AccountSubDescription = reader.IsDBNull(10) ? null : reader.GetString(10),
                Amount = reader.GetDecimal(11),
                DebitCreditCode = reader.GetString(12),
                PostingDate = DateOnly.FromDateTime(reader.GetDateTime(13)),
                DocumentType = reader.IsDBNull(14) ? null : reader.GetString(14),
                DocumentTypeDescription = reader.IsDBNull(15) ? null : reader.GetString(15),
                DocumentNumber = reader.IsDBNull(16) ? null : reader.GetString(16),
                DocumentReference = reader.IsDBNull(17) ? null : reader.GetString(17),
                DocumentDate = reader.IsDBNull(18) ? null : DateOnly.FromDateTime(reader.GetDateTime(18)),
                DetailComment = reader.IsDBNull(19) ? null : reader.GetString(19)
            });
        }

        return result;
    }

    /// <summary>
    /// Builds the in-memory table used by InsertLinesAsync, one row per line, with column names
    /// equal to the destination column names so the name-based mappings resolve. The timestamp and
    /// berat text are computed once, so every row of one call shares the same ImportedAtUtc and
    /// status.
    /// </summary>
    private static DataTable BuildInsertTable(int companyId, int fiscalYear, EDefterBeratStatus beratStatus, int? importBatchId, IReadOnlyList<EDefterLedgerLine> lines)
    {
        DateTime importedAtUtc = DateTime.UtcNow;
        string beratStatusText = beratStatus.ToString();

        var table = new DataTable();
        table.Columns.Add("CompanyId", typeof(int));
        table.Columns.Add("FiscalYear", typeof(int));
        table.Columns.Add("DocumentUniqueId", typeof(string));
        table.Columns.Add("PeriodCoveredStart", typeof(DateTime));
        table.Columns.Add("PeriodCoveredEnd", typeof(DateTime));
        table.Columns.Add("BeratStatus", typeof(string));
        table.Columns.Add("EntryNumber", typeof(string));
        table.Columns.Add("EntryComment", typeof(string));
        table.Columns.Add("BatchId", typeof(string));
        table.Columns.Add("LineNumber", typeof(string));
        table.Columns.Add("AccountMainId", typeof(string));
        table.Columns.Add("AccountMainDescription", typeof(string));
        table.Columns.Add("AccountSubId", typeof(string));
        table.Columns.Add("AccountSubDescription", typeof(string));
        table.Columns.Add("Amount", typeof(decimal));
        table.Columns.Add("DebitCreditCode", typeof(string));
        table.Columns.Add("PostingDate", typeof(DateTime));
        table.Columns.Add("DocumentType", typeof(string));
        table.Columns.Add("DocumentTypeDescription", typeof(string));
        table.Columns.Add("DocumentNumber", typeof(string));
        table.Columns.Add("DocumentReference", typeof(string));
        table.Columns.Add("DocumentDate", typeof(DateTime));
        table.Columns.Add("DetailComment", typeof(string));
        // ImportBatchId is an int column that holds DBNull when the caller passes no batch id.
        table.Columns.Add("ImportBatchId", typeof(int));
        table.Columns.Add("ImportedAtUtc", typeof(DateTime));

        foreach (EDefterLedgerLine line in lines)
        {
            DataRow row = table.NewRow();
            row["CompanyId"] = companyId;
            row["FiscalYear"] = fiscalYear;
            row["DocumentUniqueId"] = line.DocumentUniqueId;
            row["PeriodCoveredStart"] = line.PeriodCoveredStart.ToDateTime(TimeOnly.MinValue);
            row["PeriodCoveredEnd"] = line.PeriodCoveredEnd.ToDateTime(TimeOnly.MinValue);
            row["BeratStatus"] = beratStatusText;
            row["EntryNumber"] = line.EntryNumber;
            row["EntryComment"] = line.EntryComment ?? (object)DBNull.Value;
            row["BatchId"] = line.BatchId ?? (object)DBNull.Value;
            row["LineNumber"] = line.LineNumber;
            row["AccountMainId"] = line.AccountMainId;
            row["AccountMainDescription"] = line.AccountMainDescription ?? (object)DBNull.Value;
            row["AccountSubId"] = line.AccountSubId ?? (object)DBNull.Value;
            row["AccountSubDescription"] = line.AccountSubDescription ?? (object)DBNull.Value;
            row["Amount"] = line.Amount;
            row["DebitCreditCode"] = line.DebitCreditCode;
            row["PostingDate"] = line.PostingDate.ToDateTime(TimeOnly.MinValue);
            row["DocumentType"] = line.DocumentType ?? (object)DBNull.Value;
            row["DocumentTypeDescription"] = line.DocumentTypeDescription ?? (object)DBNull.Value;
            row["DocumentNumber"] = line.DocumentNumber ?? (object)DBNull.Value;
            row["DocumentReference"] = line.DocumentReference ?? (object)DBNull.Value;
            // A missing DocumentDate becomes DBNull; a present one is converted to midnight like
            // the other dates.
            row["DocumentDate"] = line.DocumentDate.HasValue ? line.DocumentDate.Value.ToDateTime(TimeOnly.MinValue) : (object)DBNull.Value;
            row["DetailComment"] = line.DetailComment ?? (object)DBNull.Value;
            row["ImportBatchId"] = importBatchId.HasValue ? importBatchId.Value : (object)DBNull.Value;
            row["ImportedAtUtc"] = importedAtUtc;
            table.Rows.Add(row);
        }

        return table;
    }
}
