/*
 * Maps company records between the Company entity and one table. Reads share one column list and
 * one positional mapper; writes share one parameter helper. GetAllAsync lists every row ordered by
 * name, GetByIdAsync returns one row or null, AddAsync stamps the creation time and takes the
 * generated id, and UpdateAsync rewrites the editable columns. Each call opens and disposes its
 * own connection.
 */
using Calritix.Bvas.Core.Entities;
using Calritix.Bvas.Core.Interfaces.Persistence;
using Microsoft.Data.SqlClient;

namespace Calritix.Bvas.Integration.Persistence;

/// <summary>
/// Companies (institutions) in <c>dbo.Companies</c>; a deleted company is only deactivated by its
/// callers, so every row is listed, active or not.
/// </summary>
public sealed class CompanyRepository : ICompanyRepository
{
    /// <summary>
    /// The column order must match the ordinals read in Map, 0 through 12. Inserting a column in
    /// the middle shifts every later index.
    /// </summary>
    private const string SelectColumns = """
        Id, CompanyName, InstitutionCode, AccountingUnitName, AccountingUnitCode,
        OfficerFullName, OfficerTitle, OfficerEmail, TaxId, DetsisNo, KepAddress, IsActive, CreatedAtUtc
        """;

    private readonly IApplicationDbConnectionFactory _connectionFactory;

    public CompanyRepository(IApplicationDbConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    public async Task<IReadOnlyList<Company>> GetAllAsync(CancellationToken ct = default)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // Only the constant column list is interpolated; no caller input enters the SQL text.
        await using var command = new SqlCommand($"SELECT {SelectColumns} FROM dbo.Companies ORDER BY CompanyName", connection);
        var result = new List<Company>();
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            result.Add(Map(reader));
        }

        return result;
    }

    public async Task<Company?> GetByIdAsync(int id, CancellationToken ct = default)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var command = new SqlCommand($"SELECT {SelectColumns} FROM dbo.Companies WHERE Id = @Id", connection);
        command.Parameters.AddWithValue("@Id", id);
        await using var reader = await command.ExecuteReaderAsync(ct);
        // Map runs only after a successful Read. An unknown id gives null.
        return await reader.ReadAsync(ct) ? Map(reader) : null;
    }

    /// <summary>
    /// Sets Id and CreatedAtUtc on the passed instance and returns it.
    /// </summary>
    public async Task<Company> AddAsync(Company company, CancellationToken ct = default)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var command = new SqlCommand("""
            INSERT INTO dbo.Companies
                (CompanyName, InstitutionCode, AccountingUnitName, AccountingUnitCode, OfficerFullName, OfficerTitle,
                 OfficerEmail, TaxId, DetsisNo, KepAddress, IsActive, CreatedAtUtc)
            OUTPUT INSERTED.Id
            VALUES
                (@CompanyName, @InstitutionCode, @AccountingUnitName, @AccountingUnitCode, @OfficerFullName, @OfficerTitle,
                 @OfficerEmail, @TaxId, @DetsisNo, @KepAddress, @IsActive, @CreatedAtUtc)
            """, connection);
        // The timestamp is set before the insert, so the database row and the returned instance
        // hold the same value.
        company.CreatedAtUtc = DateTime.UtcNow;
        // AddParameters supplies every column except CreatedAtUtc, which is added next, and Id,
        // which the database generates.
        AddParameters(command, company);
        command.Parameters.AddWithValue("@CreatedAtUtc", company.CreatedAtUtc);
        company.Id = (int)(await command.ExecuteScalarAsync(ct))!;
        return company;
    }

    /// <summary>
    /// CreatedAtUtc is not updated, so edit dialogs that do not carry it lose nothing.
    /// </summary>
    public async Task UpdateAsync(Company company, CancellationToken ct = default)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var command = new SqlCommand("""
            UPDATE dbo.Companies
            SET CompanyName = @CompanyName, InstitutionCode = @InstitutionCode, AccountingUnitName = @AccountingUnitName,
                AccountingUnitCode = @AccountingUnitCode, OfficerFullName = @OfficerFullName, OfficerTitle = @OfficerTitle,
                OfficerEmail = @OfficerEmail, TaxId = @TaxId, DetsisNo = @DetsisNo, KepAddress = @KepAddress, IsActive = @IsActive
            WHERE Id = @Id
            """, connection);
        // The affected-row count is ignored, so an unknown Id updates nothing without error.
        AddParameters(command, company);
        command.Parameters.AddWithValue("@Id", company.Id);
        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Adds the eleven columns shared by insert and update; Id and CreatedAtUtc are left to the
    /// callers.
    /// </summary>
    private static void AddParameters(SqlCommand command, Company company)
    {
        command.Parameters.AddWithValue("@CompanyName", company.CompanyName);
        command.Parameters.AddWithValue("@InstitutionCode", company.InstitutionCode);
        command.Parameters.AddWithValue("@AccountingUnitName", company.AccountingUnitName);
        command.Parameters.AddWithValue("@AccountingUnitCode", company.AccountingUnitCode);
        command.Parameters.AddWithValue("@OfficerFullName", company.OfficerFullName);
        command.Parameters.AddWithValue("@OfficerTitle", company.OfficerTitle);
        command.Parameters.AddWithValue("@OfficerEmail", company.OfficerEmail);
        command.Parameters.AddWithValue("@TaxId", company.TaxId);
        command.Parameters.AddWithValue("@DetsisNo", company.DetsisNo);
        command.Parameters.AddWithValue("@KepAddress", company.KepAddress);
        command.Parameters.AddWithValue("@IsActive", company.IsActive);
    }

    /// <summary>
    /// Reads by ordinal in SelectColumns order. Every text column is read with GetString, so a NULL
    /// in any of them throws instead of mapping to null.
    /// </summary>
    private static Company Map(SqlDataReader reader) => new()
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
        CreatedAtUtc = reader.GetDateTime(12),
    };
}
