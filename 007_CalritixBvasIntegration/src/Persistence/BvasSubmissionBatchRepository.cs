/*
 * Stores and loads a company's BVAS package history: batch header rows and the per-table item rows
 * beneath them. GetAllAsync reads headers and then items, in two queries on one connection, and
 * attaches each item to its batch by id. A write starts with CreateAsync, whose returned id
 * AddItemsAsync then takes. GetNextVersionAsync numbers versions within one company and fiscal
 * year. The status, archive and delete methods each change only a header that matches both the id
 * and the company.
 */
using Calritix.Bvas.Core.Entities;
using Calritix.Bvas.Core.Interfaces.Persistence;
using Microsoft.Data.SqlClient;

namespace Calritix.Bvas.Integration.Persistence;

/// <summary>
/// History of generated BVAS packages (<c>dbo.BvasSubmissionBatches</c>) and their tables
/// (<c>dbo.BvasSubmissionBatchItems</c>). Statuses and batch types are stored by enum name.
/// </summary>
public sealed class BvasSubmissionBatchRepository : IBvasSubmissionBatchRepository
{
    /// <summary>
    /// Produces an already open connection; each method opens and disposes its own.
    /// </summary>
    private readonly IApplicationDbConnectionFactory _connectionFactory;

    public BvasSubmissionBatchRepository(IApplicationDbConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// Newest first, each batch with its items.
    /// </summary>
    public async Task<List<BvasSubmissionBatch>> GetAllAsync(int companyId, CancellationToken ct = default)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(ct);
        var batches = new List<BvasSubmissionBatch>();
        // Newest batches come first. When two batches share a CreatedAtUtc, the higher Id is
        // listed first.
        await using (var command = new SqlCommand("""
            SELECT Id, FiscalYear, PeriodLabel, Version, Status, BatchType, OutputFolderPath, CreatedBy, IsArchived, CreatedAtUtc, Notes
            FROM dbo.BvasSubmissionBatches
            WHERE CompanyId = @CompanyId
            ORDER BY CreatedAtUtc DESC, Id DESC
            """, connection))
        {
            command.Parameters.AddWithValue("@CompanyId", companyId);
            await using var reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                batches.Add(new BvasSubmissionBatch
                {
                    Id = reader.GetInt32(0),
                    FiscalYear = reader.GetInt32(1),
                    PeriodLabel = reader.GetString(2),
                    Version = reader.GetInt32(3),
                    Status = Enum.Parse<BvasSubmissionBatchStatus>(reader.GetString(4)),
                    BatchType = Enum.Parse<BvasSubmissionBatchType>(reader.GetString(5)),
                    OutputFolderPath = reader.GetString(6),
                    CreatedBy = reader.GetString(7),
                    IsArchived = reader.GetBoolean(8),
                    CreatedAtUtc = reader.GetDateTime(9),
                    Notes = reader.IsDBNull(10) ? null : reader.GetString(10),
                });
            }
        }

        // The lookup lets each item row find its batch directly instead of scanning the list.
        var byId = batches.ToDictionary(b => b.Id);
        // The join limits items to this company's batches. Ordering by BatchId and then Id leaves
        // each batch's Items in ascending item Id. RowCount is bracketed because ROWCOUNT is a
        // T-SQL keyword.
        await using (var command = new SqlCommand("""
            SELECT i.Id, i.BatchId, i.TableCode, i.TableName, i.FileName, i.[RowCount], i.Status, i.ErrorMessage, i.GeneratedAtUtc
            FROM dbo.BvasSubmissionBatchItems i
            INNER JOIN dbo.BvasSubmissionBatches b ON b.Id = i.BatchId
            WHERE b.CompanyId = @CompanyId
            ORDER BY i.BatchId, i.Id
            """, connection))
        {
            command.Parameters.AddWithValue("@CompanyId", companyId);
            await using var reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                var item = new BvasSubmissionBatchItem
                {
                    Id = reader.GetInt32(0),
                    BatchId = reader.GetInt32(1),
                    TableCode = reader.GetString(2),
                    TableName = reader.GetString(3),
                    FileName = reader.GetString(4),
                    RowCount = reader.GetInt32(5),
                    Status = Enum.Parse<BvasSubmissionItemStatus>(reader.GetString(6)),
                    ErrorMessage = reader.IsDBNull(7) ? null : reader.GetString(7),
                    GeneratedAtUtc = reader.GetDateTime(8),
                };
                // Only batches read by the first query are in the lookup. An item whose batch row
                // was not read there has no entry and is skipped.
                if (byId.TryGetValue(item.BatchId, out var batch))
                {
                    batch.Items.Add(item);
                }
            }
        }

        return batches;
    }

    public async Task<int> GetNextVersionAsync(int companyId, int fiscalYear, CancellationToken ct = default)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // ISNULL covers a company and year with no batches yet, giving version 1. After versions
        // 1, 2 and 3 the result is 4.
        await using var command = new SqlCommand(
            "SELECT ISNULL(MAX(Version), 0) + 1 FROM dbo.BvasSubmissionBatches WHERE CompanyId = @CompanyId AND FiscalYear = @FiscalYear",
            connection);
        command.Parameters.AddWithValue("@CompanyId", companyId);
        command.Parameters.AddWithValue("@FiscalYear", fiscalYear);
        return (int)(await command.ExecuteScalarAsync(ct))!;
    }

    /// <summary>
    /// Inserts the batch row only (items go through AddItemsAsync) and sets batch.Id.
    /// </summary>
    public async Task<int> CreateAsync(int companyId, BvasSubmissionBatch batch, CancellationToken ct = default)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var command = new SqlCommand("""
            INSERT INTO dbo.BvasSubmissionBatches
                (CompanyId, FiscalYear, PeriodLabel, Version, Status, BatchType, OutputFolderPath, CreatedBy, IsArchived, CreatedAtUtc, Notes)
            OUTPUT INSERTED.Id
            VALUES
                (@CompanyId, @FiscalYear, @PeriodLabel, @Version, @Status, @BatchType, @OutputFolderPath, @CreatedBy, @IsArchived, @CreatedAtUtc, @Notes)
            """, connection);
        command.Parameters.AddWithValue("@CompanyId", companyId);
        command.Parameters.AddWithValue("@FiscalYear", batch.FiscalYear);
        command.Parameters.AddWithValue("@PeriodLabel", batch.PeriodLabel);
        command.Parameters.AddWithValue("@Version", batch.Version);
        // Enums are stored by name, which is the form GetAllAsync parses back.
        command.Parameters.AddWithValue("@Status", batch.Status.ToString());
        command.Parameters.AddWithValue("@BatchType", batch.BatchType.ToString());
        command.Parameters.AddWithValue("@OutputFolderPath", batch.OutputFolderPath);
        command.Parameters.AddWithValue("@CreatedBy", batch.CreatedBy);
        command.Parameters.AddWithValue("@IsArchived", batch.IsArchived);
        // A default DateTime (year 1) counts as unset and is replaced by the current UTC time. The
        // new value is sent to the database but not written back to batch.CreatedAtUtc.
        command.Parameters.AddWithValue("@CreatedAtUtc", batch.CreatedAtUtc == default ? DateTime.UtcNow : batch.CreatedAtUtc);
        // A C# null has to become DBNull.Value for the parameter to be sent as SQL NULL.
        command.Parameters.AddWithValue("@Notes", (object?)batch.Notes ?? DBNull.Value);
        batch.Id = (int)(await command.ExecuteScalarAsync(ct))!;
        return batch.Id;
    }

    /// <summary>
    /// Updates only a batch whose id and company both match; for any other pair no row changes, and
    /// nothing is reported.
    /// </summary>
    public async Task UpdateStatusAsync(int companyId, int batchId, BvasSubmissionBatchStatus status, CancellationToken ct = default)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var command = new SqlCommand(
            "UPDATE dbo.BvasSubmissionBatches SET Status = @Status WHERE Id = @Id AND CompanyId = @CompanyId", connection);
        command.Parameters.AddWithValue("@Status", status.ToString());
        command.Parameters.AddWithValue("@Id", batchId);
        command.Parameters.AddWithValue("@CompanyId", companyId);
        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Inserts every item in one transaction, so either all items are stored or none are. The rows
    /// are keyed only by batchId.
    /// </summary>
    public async Task AddItemsAsync(int batchId, IReadOnlyList<BvasSubmissionBatchItem> items, CancellationToken ct = default)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(ct);
        try
        {
            foreach (var item in items)
            {
                await using var command = new SqlCommand("""
                    INSERT INTO dbo.BvasSubmissionBatchItems
                        (BatchId, TableCode, TableName, FileName, [RowCount], Status, ErrorMessage, GeneratedAtUtc)
                    OUTPUT INSERTED.Id
                    VALUES (@BatchId, @TableCode, @TableName, @FileName, @RowCount, @Status, @ErrorMessage, @GeneratedAtUtc)
                    """, connection, transaction);
                command.Parameters.AddWithValue("@BatchId", batchId);
                command.Parameters.AddWithValue("@TableCode", item.TableCode);
                command.Parameters.AddWithValue("@TableName", item.TableName);
                command.Parameters.AddWithValue("@FileName", item.FileName);
                command.Parameters.AddWithValue("@RowCount", item.RowCount);
                command.Parameters.AddWithValue("@Status", item.Status.ToString());
                command.Parameters.AddWithValue("@ErrorMessage", (object?)item.ErrorMessage ?? DBNull.Value);
                // An unset GeneratedAtUtc becomes the current UTC time in the stored row only.
                command.Parameters.AddWithValue("@GeneratedAtUtc", item.GeneratedAtUtc == default ? DateTime.UtcNow : item.GeneratedAtUtc);
                // Writes the generated Id and the batch id back onto each item. After a rollback,
                // items processed before the failure keep these values.
                item.Id = (int)(await command.ExecuteScalarAsync(ct))!;
                item.BatchId = batchId;
            }

            await transaction.CommitAsync(ct);
        }
        catch
        {
            await transaction.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// Changes only the archive flag, and only for a batch whose id and company both match.
    /// </summary>
    public async Task SetArchivedAsync(int companyId, int batchId, bool isArchived, CancellationToken ct = default)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var command = new SqlCommand(
            "UPDATE dbo.BvasSubmissionBatches SET IsArchived = @IsArchived WHERE Id = @Id AND CompanyId = @CompanyId", connection);
        command.Parameters.AddWithValue("@IsArchived", isArchived);
        command.Parameters.AddWithValue("@Id", batchId);
        command.Parameters.AddWithValue("@CompanyId", companyId);
        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Removes the history row; its items go with it (cascade). Files on disk are left to the caller.
    /// </summary>
    public async Task DeleteAsync(int companyId, int batchId, CancellationToken ct = default)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var command = new SqlCommand(
            "DELETE FROM dbo.BvasSubmissionBatches WHERE Id = @Id AND CompanyId = @CompanyId", connection);
        command.Parameters.AddWithValue("@Id", batchId);
        command.Parameters.AddWithValue("@CompanyId", companyId);
        await command.ExecuteNonQueryAsync(ct);
    }
}
