/*
 * Stores and reads a company's running accounts in the dbo.RunningAccounts SQL Server table
 * through plain ADO.NET commands. Each public method opens its own connection from the injected
 * factory and runs parameterised SQL. It disposes the connection, command and reader before
 * returning, so no connection state carries over between calls. Reads share one column list and a
 * mapper that reads by position, so SelectColumns and Map must change together. ReplaceAllAsync
 * swaps a company's whole set of rows inside one transaction, and GetLookupByAccountCodeAsync
 * indexes the ordered result of GetAllAsync.
 */
using Calritix.Bvas.Core.Entities;
using Calritix.Bvas.Core.Interfaces.Persistence;
using Microsoft.Data.SqlClient;
using System.Data;

namespace Calritix.Bvas.Integration.Persistence;

public sealed class RunningAccountRepository : IRunningAccountRepository
{
    private readonly IApplicationDbConnectionFactory _connectionFactory;

    /// <summary>
    /// Map reads these columns by position, Id at 0 through CreatedAtUtc at 9, so adding or
    /// reordering a column here shifts every later ordinal there.
    /// </summary>
    private const string SelectColumns = @"
        Id, CompanyId, AccountCode, FullName, TaxId,
        BankBranchName, Iban, TaxOffice, IsActive, CreatedAtUtc";

    public RunningAccountRepository(IApplicationDbConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    public async Task<IReadOnlyList<RunningAccount>> GetAllAsync(int companyId, CancellationToken ct = default)
    {
        var result = new List<RunningAccount>();
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // Ordering by AccountCode fixes which row wins when GetLookupByAccountCodeAsync meets
        // duplicate codes.
        const string sql = $"SELECT {SelectColumns} FROM dbo.RunningAccounts WHERE CompanyId = @CompanyId ORDER BY AccountCode";
        await using var command = new SqlCommand(sql, connection);
        command.Parameters.AddWithValue("@CompanyId", companyId);
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            result.Add(Map(reader));
        }

        return result;
    }

    public async Task<RunningAccount?> GetByIdAsync(int id, CancellationToken ct = default)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(ct);
        const string sql = $"SELECT {SelectColumns} FROM dbo.RunningAccounts WHERE Id = @Id";
        await using var command = new SqlCommand(sql, connection);
        command.Parameters.AddWithValue("@Id", id);
        await using var reader = await command.ExecuteReaderAsync(ct);
        // Yields null when no row has this Id; otherwise only the first row is mapped.
        return await reader.ReadAsync(ct) ? Map(reader) : null;
    }

    public async Task<RunningAccount> AddAsync(RunningAccount runningAccount, CancellationToken ct = default)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var command = new SqlCommand(@"
            INSERT INTO dbo.RunningAccounts
                (CompanyId, AccountCode, FullName, TaxId, BankBranchName, Iban, TaxOffice, IsActive, CreatedAtUtc)
            OUTPUT INSERTED.Id
            VALUES
                (@CompanyId, @AccountCode, @FullName, @TaxId, @BankBranchName, @Iban, @TaxOffice, @IsActive, @CreatedAtUtc)", connection);
        AddParameters(command, runningAccount);
        // The creation time comes from the application's clock at insert time, not from the
        // entity, and the entity's CreatedAtUtc property is left as it was.
        command.Parameters.AddWithValue("@CreatedAtUtc", DateTime.UtcNow);
        // OUTPUT INSERTED.Id returns the new identity as a one-row scalar, which is cast to int
        // and written back into the same instance that is returned.
        runningAccount.Id = (int)(await command.ExecuteScalarAsync(ct)!);
        return runningAccount;
    }

    public async Task UpdateAsync(RunningAccount runningAccount, CancellationToken ct = default)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var command = new SqlCommand(@"
            UPDATE dbo.RunningAccounts
            SET AccountCode = @AccountCode, FullName = @FullName, TaxId = @TaxId,
                BankBranchName = @BankBranchName, Iban = @Iban, TaxOffice = @TaxOffice, IsActive = @IsActive
            WHERE Id = @Id", connection);
        // The SET list leaves out CompanyId and CreatedAtUtc, so an update never moves a row to
        // another company or changes its creation time.
        AddParameters(command, runningAccount);
        command.Parameters.AddWithValue("@Id", runningAccount.Id);
        // The affected-row count is discarded, so an Id that matches no row ends without an error.
        await command.ExecuteNonQueryAsync(ct);
    }

    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var command = new SqlCommand("DELETE FROM dbo.RunningAccounts WHERE Id = @Id", connection);
        command.Parameters.AddWithValue("@Id", id);
        // Deleting an Id that does not exist changes nothing and raises no error.
        await command.ExecuteNonQueryAsync(ct);
    }

    public async Task ReplaceAllAsync(int companyId, IReadOnlyList<RunningAccount> items, CancellationToken ct = default)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // SqlCommand's constructor takes a SqlTransaction, while BeginTransactionAsync is typed as
        // the general DbTransaction, hence the cast.
        await using var transaction = await connection.BeginTransactionAsync(ct) as SqlTransaction;
        try
        {
            await using (var deleteCommand = new SqlCommand(
                "DELETE FROM dbo.RunningAccounts WHERE CompanyId = @CompanyId", connection, transaction!))
            {
                deleteCommand.Parameters.AddWithValue("@CompanyId", companyId);
                await deleteCommand.ExecuteNonQueryAsync(ct);
            }

            // An empty list leaves the company with no rows. Each item gets a fresh identity, so
            // its Id and CreatedAtUtc are ignored and it is always stored as active.
            foreach (var item in items)
            {
                await using var insertCommand = new SqlCommand(@"
                INSERT INTO dbo.RunningAccounts
                    (CompanyId, AccountCode, FullName, TaxId, BankBranchName, Iban, TaxOffice, IsActive, CreatedAtUtc)
                VALUES
                    (@CompanyId, @AccountCode, @FullName, @TaxId, @BankBranchName, @Iban, @TaxOffice, @IsActive, @CreatedAtUtc)",
                    connection, transaction!);
                insertCommand.Parameters.AddWithValue("@CompanyId", companyId);
                insertCommand.Parameters.AddWithValue("@AccountCode", item.AccountCode);
                insertCommand.Parameters.AddWithValue("@FullName", item.FullName);
                insertCommand.Parameters.AddWithValue("@TaxId", item.TaxId);
                insertCommand.Parameters.AddWithValue("@BankBranchName", item.BankBranchName);
                insertCommand.Parameters.AddWithValue("@Iban", item.Iban);
                insertCommand.Parameters.AddWithValue("@TaxOffice", item.TaxOffice);
                insertCommand.Parameters.AddWithValue("@IsActive", true);
                insertCommand.Parameters.AddWithValue("@CreatedAtUtc", DateTime.UtcNow);
                await insertCommand.ExecuteNonQueryAsync(ct);
            }

            // The delete and all inserts become visible together only at commit.
            await transaction!.CommitAsync(ct);
        }
        catch
        {
            // Any failing insert rolls back the earlier delete too, so the company keeps its
            // previous rows, and the exception is rethrown to the caller.
            await transaction!.RollbackAsync(ct);
            throw;
        }
    }

    public async Task<IReadOnlyDictionary<string, RunningAccount>> GetLookupByAccountCodeAsync(int companyId, CancellationToken ct = default)
    {
        var all = await GetAllAsync(companyId, ct);
        // Keys are trimmed and compared ignoring case. For example, "A01" and " a01 " map to the
        // same key, and only the first of them in AccountCode order is kept. Codes that are empty
        // after trimming are skipped.
        var dictionary = new Dictionary<string, RunningAccount>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in all)
        {
            var key = item.AccountCode.Trim();
            if (key.Length > 0 && !dictionary.ContainsKey(key))
            {
                dictionary[key] = item;
            }
        }

        return dictionary;
    }

    private static void AddParameters(SqlCommand command, RunningAccount runningAccount)
    {
        command.Parameters.AddWithValue("@CompanyId", runningAccount.CompanyId);
        command.Parameters.AddWithValue("@AccountCode", runningAccount.AccountCode);
        command.Parameters.AddWithValue("@FullName", runningAccount.FullName);
        command.Parameters.AddWithValue("@TaxId", runningAccount.TaxId);
        command.Parameters.AddWithValue("@BankBranchName", runningAccount.BankBranchName);
        command.Parameters.AddWithValue("@Iban", runningAccount.Iban);
        command.Parameters.AddWithValue("@TaxOffice", runningAccount.TaxOffice);
        command.Parameters.AddWithValue("@IsActive", runningAccount.IsActive);
    }

    private static RunningAccount Map(SqlDataReader reader)
    {
        // Each column is read without a DBNull check, so a NULL stored in any of them makes the
        // typed getter throw.
        return new RunningAccount
        {
            Id = reader.GetInt32(0),
            CompanyId = reader.GetInt32(1),
            AccountCode = reader.GetString(2),
            FullName = reader.GetString(3),
            TaxId = reader.GetString(4),
            BankBranchName = reader.GetString(5),
            Iban = reader.GetString(6),
            TaxOffice = reader.GetString(7),
            IsActive = reader.GetBoolean(8),
            CreatedAtUtc = reader.GetDateTime(9)
        };
    }
}
