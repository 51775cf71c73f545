/*
 * Reads and writes inventory book entries in dbo.InventoryBookEntries, always scoped by a company
 * id. Each method opens its own connection from the factory, builds a command on it and binds
 * values by name. The insert and update statements share AddParameters, which turns null optional
 * text into DBNull. AddRangeAsync runs its inserts on one connection inside one local transaction,
 * so a batch is stored whole or not at all. Every insert path writes the generated Id back onto
 * the entity it was given.
 */
using Calritix.Bvas.Core.Entities;
using Calritix.Bvas.Core.Interfaces.Persistence;
using Microsoft.Data.SqlClient;

namespace Calritix.Bvas.Integration.Persistence;

public sealed class InventoryBookEntryRepository : IInventoryBookEntryRepository
{
    private readonly IApplicationDbConnectionFactory _connectionFactory;

    public InventoryBookEntryRepository(IApplicationDbConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// Sorts by fiscal year descending and, within a year, by record date ascending; for example,
    /// all 2024 entries from January to December come before any 2023 entry. An empty list is
    /// returned when the company has none.
    /// </summary>
    public async Task<List<InventoryBookEntry>> GetAllAsync(int companyId, CancellationToken ct = default)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var command = connection.CreateCommand();

        command.CommandText = """
            SELECT [Id], [FiscalYear], [RecordDate], [AccountName], [AccountCode],
                   [AccountDetailCode1], [AccountDetailCode2], [AccountDetailCode3], [AccountDetailCode4],
                   [ItemType], [Quantity], [UnitPrice], [Amount], [Notes]
            FROM [dbo].[InventoryBookEntries]
            WHERE [CompanyId] = @CompanyId
            ORDER BY [FiscalYear] DESC, [RecordDate]
            """;
        command.Parameters.AddWithValue("@CompanyId", companyId);

        var result = new List<InventoryBookEntry>();
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            result.Add(new InventoryBookEntry
            {
                Id = reader.GetInt32(0),
                FiscalYear = reader.GetInt32(1),
                RecordDate = reader.GetDateTime(2),
                AccountName = reader.GetString(3),
                AccountCode = reader.GetString(4),
                AccountDetailCode1 = reader.IsDBNull(5) ? null : reader.GetString(5),
                AccountDetailCode2 = reader.IsDBNull(6) ? null : reader.GetString(6),
                AccountDetailCode3 = reader.IsDBNull(7) ? null : reader.GetString(7),
                AccountDetailCode4 = reader.IsDBNull(8) ? null : reader.GetString(8),
                ItemType = reader.GetString(9),
                Quantity = reader.GetDecimal(10),
                UnitPrice = reader.GetDecimal(11),
                Amount = reader.GetDecimal(12),
                Notes = reader.IsDBNull(13) ? null : reader.GetString(13),
            });
        }
        return result;
    }

    /// <summary>
    /// Nothing is returned, so the caller reads the new key from entity.Id once the call completes.
    /// </summary>
    public async Task AddAsync(int companyId, InventoryBookEntry entity, CancellationToken ct = default)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var command = connection.CreateCommand();

        command.CommandText = """
            INSERT INTO [dbo].[InventoryBookEntries]
                ([CompanyId], [FiscalYear], [RecordDate], [AccountName], [AccountCode],
                 [AccountDetailCode1], [AccountDetailCode2], [AccountDetailCode3], [AccountDetailCode4],
                 [ItemType], [Quantity], [UnitPrice], [Amount], [Notes])
            OUTPUT INSERTED.Id
            VALUES
                (@CompanyId, @FiscalYear, @RecordDate, @AccountName, @AccountCode,
                 @AccountDetailCode1, @AccountDetailCode2, @AccountDetailCode3, @AccountDetailCode4,
                 @ItemType, @Quantity, @UnitPrice, @Amount, @Notes)
            """;

        command.Parameters.AddWithValue("@CompanyId", companyId);
        AddParameters(command, entity);

        entity.Id = (int)(await command.ExecuteScalarAsync(ct))!;
    }

    /// <summary>
    /// Inserts the batch atomically. For an empty list no command runs and an empty transaction is
    /// committed.
    /// </summary>
    public async Task AddRangeAsync(int companyId, IReadOnlyList<InventoryBookEntry> entities, CancellationToken ct = default)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var transaction = connection.BeginTransaction();
        try
        {
            foreach (var entity in entities)
            {
                // A new command for each entity gives each insert a fresh parameter collection, so
                // the same names are never added twice to one command.
                await using var command = connection.CreateCommand();
                // SqlClient rejects a command on a connection with a pending local transaction
                // unless the command is enlisted in it.
                command.Transaction = transaction;
                command.CommandText = """
                    INSERT INTO [dbo].[InventoryBookEntries]
                        ([CompanyId], [FiscalYear], [RecordDate], [AccountName], [AccountCode],
                         [AccountDetailCode1], [AccountDetailCode2], [AccountDetailCode3], [AccountDetailCode4],
                         [ItemType], [Quantity], [UnitPrice], [Amount], [Notes])
                    OUTPUT INSERTED.Id
                    VALUES
                        (@CompanyId, @FiscalYear, @RecordDate, @AccountName, @AccountCode,
                         @AccountDetailCode1, @AccountDetailCode2, @AccountDetailCode3, @AccountDetailCode4,
                         @ItemType, @Quantity, @UnitPrice, @Amount, @Notes)
                    """;

                command.Parameters.AddWithValue("@CompanyId", companyId);
                AddParameters(command, entity);

                // Ids are set as each row is inserted. If a later insert fails, the entities
                // already processed keep Ids of rows that the rollback removes.
                entity.Id = (int)(await command.ExecuteScalarAsync(ct))!;
            }

            transaction.Commit();
        }
        catch
        {
            // Any failure, including cancellation through ct, undoes every row inserted so far.
            // The bare throw then rethrows the original exception with its stack trace.
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Replaces the data columns of the entry matching both entity.Id and companyId. When no row
    /// matches, nothing changes and no error is raised.
    /// </summary>
    public async Task UpdateAsync(int companyId, InventoryBookEntry entity, CancellationToken ct = default)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var command = connection.CreateCommand();

        command.CommandText = """
            UPDATE [dbo].[InventoryBookEntries]
            SET [FiscalYear] = @FiscalYear, [RecordDate] = @RecordDate,
                [AccountName] = @AccountName, [AccountCode] = @AccountCode,
                [AccountDetailCode1] = @AccountDetailCode1, [AccountDetailCode2] = @AccountDetailCode2,
                [AccountDetailCode3] = @AccountDetailCode3, [AccountDetailCode4] = @AccountDetailCode4,
                [ItemType] = @ItemType, [Quantity] = @Quantity, [UnitPrice] = @UnitPrice,
                [Amount] = @Amount, [Notes] = @Notes
            WHERE [Id] = @Id AND [CompanyId] = @CompanyId
            """;

        command.Parameters.AddWithValue("@CompanyId", companyId);
        AddParameters(command, entity);
        command.Parameters.AddWithValue("@Id", entity.Id);

        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Removes the entry only if it belongs to the given company, and an unknown id is silently
    /// ignored.
    /// </summary>
    public async Task DeleteAsync(int companyId, int id, CancellationToken ct = default)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var command = connection.CreateCommand();

        command.CommandText = "DELETE FROM [dbo].[InventoryBookEntries] WHERE [Id] = @Id AND [CompanyId] = @CompanyId";
        command.Parameters.AddWithValue("@Id", id);
        command.Parameters.AddWithValue("@CompanyId", companyId);

        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Binds the thirteen data parameters used by both INSERT and UPDATE, while the callers bind
    /// CompanyId and Id. Amount is stored as supplied and is not computed here from Quantity and
    /// UnitPrice.
    /// </summary>
    private static void AddParameters(SqlCommand command, InventoryBookEntry entity)
    {
        command.Parameters.AddWithValue("@FiscalYear", entity.FiscalYear);
        command.Parameters.AddWithValue("@RecordDate", entity.RecordDate);
        command.Parameters.AddWithValue("@AccountName", entity.AccountName);
        command.Parameters.AddWithValue("@AccountCode", entity.AccountCode);
        // A C# null given to AddWithValue leaves the parameter without a value, and the command
        // fails as missing a parameter. Converting to DBNull.Value stores SQL NULL instead.
        command.Parameters.AddWithValue("@AccountDetailCode1", (object?)entity.AccountDetailCode1 ?? DBNull.Value);
        command.Parameters.AddWithValue("@AccountDetailCode2", (object?)entity.AccountDetailCode2 ?? DBNull.Value);
        command.Parameters.AddWithValue("@AccountDetailCode3", (object?)entity.AccountDetailCode3 ?? DBNull.Value);
        command.Parameters.AddWithValue("@AccountDetailCode4", (object?)entity.AccountDetailCode4 ?? DBNull.Value);
        command.Parameters.AddWithValue("@ItemType", entity.ItemType);
        command.Parameters.AddWithValue("@Quantity", entity.Quantity);
        command.Parameters.AddWithValue("@UnitPrice", entity.UnitPrice);
        command.Parameters.AddWithValue("@Amount", entity.Amount);
        command.Parameters.AddWithValue("@Notes", (object?)entity.Notes ?? DBNull.Value);
    }
}
