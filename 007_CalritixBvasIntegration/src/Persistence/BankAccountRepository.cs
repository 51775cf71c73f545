/*
 * Reads and writes a company's bank accounts together with the fiscal years attached to each,
 * filtering account rows by the company id passed in. GetAllAsync rebuilds accounts from one
 * joined result set. AddAsync delegates to AddRangeAsync; AddRangeAsync and UpdateAsync share
 * AddParameters for the common columns and InsertFiscalYearsAsync for the year rows. Every write
 * that touches both tables runs in one transaction on a connection opened for that call, and on
 * any exception it rolls back and rethrows. MergeAsync does its lookup, its insert or update, and
 * its year insertion in a single SQL batch.
 */
using Calritix.Bvas.Core.Entities;
using Calritix.Bvas.Core.Interfaces.Persistence;
using Microsoft.Data.SqlClient;

namespace Calritix.Bvas.Integration.Persistence;

/// <summary>
/// Bank accounts per company in <c>dbo.BankAccounts</c>; the fiscal years an account is reported for
/// are kept in <c>dbo.BankAccountFiscalYears</c> (deleted with the account).
/// </summary>
public sealed class BankAccountRepository : IBankAccountRepository
{
    /// <summary>
    /// Produces an already open connection; each method opens its own and disposes it on return, so
    /// no connection or transaction is shared between calls.
    /// </summary>
    private readonly IApplicationDbConnectionFactory _connectionFactory;

    public BankAccountRepository(IApplicationDbConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    public async Task<List<BankAccount>> GetAllAsync(int companyId)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync();
        // The join yields one row per account and year. Sorting by BankName, BranchName and then
        // Id keeps all rows of one account adjacent, and the loop below depends on that. For
        // example, account 7 with years 2023 and 2024 arrives as two consecutive rows.
        await using var command = new SqlCommand("""
            SELECT a.Id, a.BankName, a.BranchName, a.Iban, a.IsActive, y.FiscalYear
            FROM dbo.BankAccounts a
            LEFT JOIN dbo.BankAccountFiscalYears y ON y.BankAccountId = a.Id
            WHERE a.CompanyId = @CompanyId
            ORDER BY a.BankName, a.BranchName, a.Id, y.FiscalYear
            """, connection);
        command.Parameters.AddWithValue("@CompanyId", companyId);

        var result = new List<BankAccount>();
        BankAccount? current = null;
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var id = reader.GetInt32(0);
            // A new entity starts only when the id changes. On the first row current is null, so
            // the comparison is true. If rows of one account were not adjacent, that account would
            // be emitted twice with its years split between the copies.
            if (current?.Id != id)
            {
                current = new BankAccount
                {
                    Id = id,
                    BankName = reader.GetString(1),
                    BranchName = reader.GetString(2),
                    Iban = reader.GetString(3),
                    IsActive = reader.GetBoolean(4),
                    FiscalYears = new List<int>(),
                };
                result.Add(current);
            }

            // The LEFT JOIN returns one row with a NULL year for an account that has no years, so
            // that account keeps an empty list instead of being dropped.
            if (!reader.IsDBNull(5))
            {
                // current is never null here, because the first row always enters the branch
                // above.
                current.FiscalYears!.Add(reader.GetInt32(5));
            }
        }

        return result;
    }

    /// <summary>
    /// Returns the same instance it received, which by now carries the Id generated inside
    /// AddRangeAsync.
    /// </summary>
    public async Task<BankAccount> AddAsync(int companyId, BankAccount account)
    {
        await AddRangeAsync(companyId, [account]);
        return account;
    }

    /// <summary>
    /// All accounts are written in one transaction; each gets its generated Id.
    /// </summary>
    public async Task AddRangeAsync(int companyId, IReadOnlyList<BankAccount> entities, CancellationToken ct = default)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // The cast gives the SqlTransaction type that the SqlCommand constructor needs, so each
        // insert joins the transaction.
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(ct);
        try
        {
            foreach (var account in entities)
            {
                await using var command = new SqlCommand("""
                    INSERT INTO dbo.BankAccounts (CompanyId, BankName, BranchName, Iban, IsActive, CreatedAtUtc)
                    OUTPUT INSERTED.Id
                    VALUES (@CompanyId, @BankName, @BranchName, @Iban, @IsActive, SYSUTCDATETIME())
                    """, connection, transaction);
                command.Parameters.AddWithValue("@CompanyId", companyId);
                AddParameters(command, account);
                // OUTPUT INSERTED.Id returns the identity value generated by the insert. It has to
                // be assigned before the year rows are written, because they reference it.
                account.Id = (int)(await command.ExecuteScalarAsync(ct))!;
                await InsertFiscalYearsAsync(connection, transaction, account.Id, account.FiscalYears, ct);
            }

            await transaction.CommitAsync(ct);
        }
        catch
        {
            // The rollback removes rows inserted in earlier loop iterations too. The Ids already
            // assigned to those in-memory accounts stay set.
            await transaction.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// Replaces the account's fields and its fiscal-year list; an id of another company changes nothing.
    /// </summary>
    public async Task UpdateAsync(int companyId, BankAccount account)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync();
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync();
        try
        {
            await using var command = new SqlCommand("""
                UPDATE dbo.BankAccounts
                SET BankName = @BankName, BranchName = @BranchName, Iban = @Iban, IsActive = @IsActive
                WHERE Id = @Id AND CompanyId = @CompanyId
                """, connection, transaction);
            AddParameters(command, account);
            command.Parameters.AddWithValue("@Id", account.Id);
            command.Parameters.AddWithValue("@CompanyId", companyId);
            // Year rows are replaced only when the update matched a row. Delete-then-insert makes
            // the stored list equal to the distinct values of account.FiscalYears: stored {2022,
            // 2023} with new {2023, 2024} ends as {2023, 2024}, and a null or empty list clears
            // all years.
            if (await command.ExecuteNonQueryAsync() > 0)
            {
                await using var delete = new SqlCommand(
                    "DELETE FROM dbo.BankAccountFiscalYears WHERE BankAccountId = @Id", connection, transaction);
                delete.Parameters.AddWithValue("@Id", account.Id);
                await delete.ExecuteNonQueryAsync();
                await InsertFiscalYearsAsync(connection, transaction, account.Id, account.FiscalYears, default);
            }

            // Commits even when no row matched, in which case nothing was changed.
            await transaction.CommitAsync();
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Deletes only a row whose id and company both match. An unknown id or another company's id
    /// affects no rows, and the affected count is discarded.
    /// </summary>
    public async Task DeleteAsync(int companyId, int id)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync();
        await using var command = new SqlCommand(
            "DELETE FROM dbo.BankAccounts WHERE Id = @Id AND CompanyId = @CompanyId", connection);
        command.Parameters.AddWithValue("@Id", id);
        command.Parameters.AddWithValue("@CompanyId", companyId);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Upsert by IBAN within the company: an existing account takes the new bank and branch names,
    /// a new one is created active; either way the fiscal year is added to its list once.
    /// </summary>
    public async Task MergeAsync(int companyId, string bankName, string branchName, string iban, int fiscalYear)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync();
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync();
        try
        {
            // TOP 1 with ORDER BY Id picks the lowest id when several accounts of the company
            // share the IBAN. SCOPE_IDENTITY returns the id of the insert made in this batch.
            // IsActive and CreatedAtUtc are set only on insert, so an existing inactive account
            // stays inactive. The NOT EXISTS guard makes repeated merges for the same year leave a
            // single year row.
            await using var command = new SqlCommand("""
                DECLARE @Id int = (SELECT TOP 1 Id FROM dbo.BankAccounts WHERE CompanyId = @CompanyId AND Iban = @Iban ORDER BY Id);
                IF @Id IS NULL
                BEGIN
                    INSERT INTO dbo.BankAccounts (CompanyId, BankName, BranchName, Iban, IsActive, CreatedAtUtc)
                    VALUES (@CompanyId, @BankName, @BranchName, @Iban, 1, SYSUTCDATETIME());
                    SET @Id = CAST(SCOPE_IDENTITY() AS int);
                END
                ELSE
                    UPDATE dbo.BankAccounts SET BankName = @BankName, BranchName = @BranchName WHERE Id = @Id;

                IF NOT EXISTS (SELECT 1 FROM dbo.BankAccountFiscalYears WHERE BankAccountId = @Id AND FiscalYear = @FiscalYear)
                    INSERT INTO dbo.BankAccountFiscalYears (BankAccountId, FiscalYear) VALUES (@Id, @FiscalYear);
                """, connection, transaction);
            command.Parameters.AddWithValue("@CompanyId", companyId);
            command.Parameters.AddWithValue("@BankName", bankName);
            command.Parameters.AddWithValue("@BranchName", branchName);
            command.Parameters.AddWithValue("@Iban", iban);
            command.Parameters.AddWithValue("@FiscalYear", fiscalYear);
            await command.ExecuteNonQueryAsync();
            await transaction.CommitAsync();
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
    }

    private static void AddParameters(SqlCommand command, BankAccount account)
    {
        command.Parameters.AddWithValue("@BankName", account.BankName);
        command.Parameters.AddWithValue("@BranchName", account.BranchName);
        command.Parameters.AddWithValue("@Iban", account.Iban);
        command.Parameters.AddWithValue("@IsActive", account.IsActive);
    }

    /// <summary>
    /// A null list is treated as empty, and Distinct turns [2024, 2024] into one insert. Each year
    /// is a separate INSERT on the caller's transaction, so a failure there rolls back together
    /// with the account change.
    /// </summary>
    private static async Task InsertFiscalYearsAsync(SqlConnection connection, SqlTransaction transaction, int accountId, IEnumerable<int>? fiscalYears, CancellationToken ct)
    {
        foreach (var year in (fiscalYears ?? []).Distinct())
        {
            await using var command = new SqlCommand(
                "INSERT INTO dbo.BankAccountFiscalYears (BankAccountId, FiscalYear) VALUES (@Id, @FiscalYear)", connection, transaction);
            command.Parameters.AddWithValue("@Id", accountId);
            command.Parameters.AddWithValue("@FiscalYear", year);
            await command.ExecuteNonQueryAsync(ct);
        }
    }
}
