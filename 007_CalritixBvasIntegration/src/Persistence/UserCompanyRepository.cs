/*
 * Reads and writes the many-to-many link between users and companies held in dbo.UserCompanies.
 * Each call gets its own open connection from the injected factory. Lookups return ordered id
 * lists, or full Company rows joined through the link table and mapped by position in MapCompany.
 * Writes do one of three things: rebuild a user's whole set inside one transaction, add a single
 * link only when it is absent, or give one company to every user that has no link yet. Calls share
 * no state apart from the connection factory.
 */
using System.Data.Common;
using Calritix.Bvas.Core.Entities;
using Calritix.Bvas.Core.Interfaces.Persistence;
using Microsoft.Data.SqlClient;

namespace Calritix.Bvas.Integration.Persistence;

/// <summary>
/// Kullanıcı↔firma ilişkisini yönetir. Firma yetkileri
/// <c>dbo.UserCompanies</c> tablosunda tutulur.
/// </summary>
public sealed class UserCompanyRepository : IUserCompanyRepository
{
    /// <summary>
    /// Supplies an already-open connection for each method, which disposes it through await using
    /// when the method finishes.
    /// </summary>
    private readonly IApplicationDbConnectionFactory _connectionFactory;

    // Kolonlar açıkça listelenir; sıra MapCompany içindeki indekslerle aynıdır.
    private const string CompanySelectColumns = @"
        c.Id, c.CompanyName, c.InstitutionCode, c.AccountingUnitName, c.AccountingUnitCode,
        c.OfficerFullName, c.OfficerTitle, c.OfficerEmail, c.TaxId, c.DetsisNo, c.KepAddress,
        c.IsActive, c.CreatedAtUtc";

    public UserCompanyRepository(IApplicationDbConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// Returns the user's company ids in ascending order. An unknown user, or one with no links,
    /// yields an empty list rather than null.
    /// </summary>
    public async Task<IReadOnlyList<int>> GetCompanyIdsForUserAsync(int userId, CancellationToken ct = default)
    {
        var result = new List<int>();
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var command = new SqlCommand(
            "SELECT CompanyId FROM dbo.UserCompanies WHERE UserId = @UserId ORDER BY CompanyId", connection);
        command.Parameters.AddWithValue("@UserId", userId);
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            result.Add(reader.GetInt32(0));
        }

        return result;
    }

    /// <summary>
    /// The inner join returns only companies that have a link row for this user, sorted by name.
    /// Inactive companies are included, because IsActive is not filtered.
    /// </summary>
    public async Task<IReadOnlyList<Company>> GetCompaniesForUserAsync(int userId, CancellationToken ct = default)
    {
        var result = new List<Company>();
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // Only the column list is spliced into the SQL text, and it is a constant. The user id
        // travels as a parameter.
        var sql = $"""
            SELECT {CompanySelectColumns}
            FROM dbo.Companies c
            INNER JOIN dbo.UserCompanies uc ON uc.CompanyId = c.Id
            WHERE uc.UserId = @UserId
            ORDER BY c.CompanyName
            """;
        await using var command = new SqlCommand(sql, connection);
        command.Parameters.AddWithValue("@UserId", userId);
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            result.Add(MapCompany(reader));
        }

        return result;
    }

    /// <summary>
    /// Mirrors GetCompanyIdsForUserAsync from the company side, ordered by user id.
    /// </summary>
    public async Task<IReadOnlyList<int>> GetUserIdsForCompanyAsync(int companyId, CancellationToken ct = default)
    {
        var result = new List<int>();
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var command = new SqlCommand(
            "SELECT UserId FROM dbo.UserCompanies WHERE CompanyId = @CompanyId ORDER BY UserId", connection);
        command.Parameters.AddWithValue("@CompanyId", companyId);
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            result.Add(reader.GetInt32(0));
        }

        return result;
    }

    /// <summary>
    /// Replaces rather than merges: every existing link of the user is deleted, then each given id
    /// is inserted. An empty list therefore leaves the user with no companies.
    /// </summary>
    public async Task ReplaceForUserAsync(
        int userId, IReadOnlyList<int> companyIds, CancellationToken ct = default)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // The cast is needed because SqlCommand takes a SqlTransaction. The delete and all inserts
        // commit together, so a failed insert leaves the earlier links in place.
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(ct);

        try
        {
            await using (var deleteCommand = new SqlCommand(
                "DELETE FROM dbo.UserCompanies WHERE UserId = @UserId", connection, transaction))
            {
                deleteCommand.Parameters.AddWithValue("@UserId", userId);
                await deleteCommand.ExecuteNonQueryAsync(ct);
            }

            // Distinct drops repeated ids, so [3, 3, 5] inserts two rows and the same pair is
            // never inserted twice in one call.
            foreach (var companyId in companyIds.Distinct())
            {
                await using var insertCommand = new SqlCommand(
                    "INSERT INTO dbo.UserCompanies (UserId, CompanyId) VALUES (@UserId, @CompanyId)",
                    connection, transaction);
                insertCommand.Parameters.AddWithValue("@UserId", userId);
                insertCommand.Parameters.AddWithValue("@CompanyId", companyId);
                await insertCommand.ExecuteNonQueryAsync(ct);
            }

            await transaction.CommitAsync(ct);
        }
        catch
        {
            // After undoing the partial work, the original exception is rethrown unchanged so the
            // caller sees the real failure.
            await transaction.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// Runs as a single INSERT…SELECT with no explicit transaction. A user left with zero links,
    /// for example after ReplaceForUserAsync with an empty list, also receives this company.
    /// </summary>
    public async Task LinkUnassignedUsersAsync(int companyId, CancellationToken ct = default)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(ct);

        // Henüz firma bağlantısı olmayan kullanıcılara bu firmayı atar.
        // Sadece "atama yapılmamış" kullanıcılara dokunur; zaten bağlantısı
        // olanlar olduğu gibi kalır.
        await using var command = new SqlCommand("""
            INSERT INTO dbo.UserCompanies (UserId, CompanyId)
            SELECT u.Id, @CompanyId
            FROM dbo.Users u
            WHERE NOT EXISTS (SELECT 1 FROM dbo.UserCompanies uc WHERE uc.UserId = u.Id)
            """, connection);
        command.Parameters.AddWithValue("@CompanyId", companyId);
        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// The NOT EXISTS guard makes a repeat call with the same pair insert nothing.
    /// </summary>
    public async Task GrantCompanyToUserAsync(int userId, int companyId, CancellationToken ct = default)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var command = new SqlCommand("""
            INSERT INTO dbo.UserCompanies (UserId, CompanyId)
            SELECT @UserId, @CompanyId
            WHERE NOT EXISTS (
                SELECT 1 FROM dbo.UserCompanies WHERE UserId = @UserId AND CompanyId = @CompanyId)
            """, connection);
        command.Parameters.AddWithValue("@UserId", userId);
        command.Parameters.AddWithValue("@CompanyId", companyId);
        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Reads columns by position, so it depends on the order in CompanySelectColumns. GetString
    /// throws on a database NULL, so every string column read here must hold a value.
    /// </summary>
    private static Company MapCompany(SqlDataReader reader)
    {
        return new Company
        {
            Id = reader.GetInt32(0),
            CompanyName = reader.GetString(1),
            InstitutionCode = reader.GetString(2),
            AccountingUnitName = reader.GetString(3),
            AccountingUnitCode = reader.GetString(4),
            OfficerFullName = reader.GetString(5),
            OfficerTitle = reader.GetString(6),
            OfficerEmail = reader.GetString(7),
            TaxId = reader.GetString(8),
            DetsisNo = reader.GetString(9),
            KepAddress = reader.GetString(10),
            IsActive = reader.GetBoolean(11),
            CreatedAtUtc = reader.GetDateTime(12)
        };
    }
}
