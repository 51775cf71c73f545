/*
 * Stores and loads per-company, per-fiscal-year ERP connection settings in the
 * dbo.FiscalYearErpSettings table with hand-written ADO.NET commands. Each public method opens its
 * own connection from the injected factory, runs one parameterized statement, and disposes the
 * connection, command and reader before returning. Reads go through the shared column list and
 * Map, whose ordinals must stay aligned. Writes go through AddParameters, and the calling method
 * binds the company id and the row id itself. Every statement filters or stamps CompanyId, so each
 * call touches rows of one company only.
 */
using Calritix.Bvas.Core.Entities;
using Calritix.Bvas.Core.Enums;
using Calritix.Bvas.Core.Interfaces.Persistence;
using Microsoft.Data.SqlClient;

namespace Calritix.Bvas.Integration.Persistence;

public sealed class FiscalYearErpSettingRepository : IFiscalYearErpSettingRepository
{
    /// <summary>
    /// Each call asks this factory for a freshly opened connection and disposes it, so no
    /// connection is held between calls.
    /// </summary>
    private readonly IApplicationDbConnectionFactory _connectionFactory;

    /// <summary>
    /// Map reads by position in this list, so Id is 0, ErpType is 3 and WebServiceScope is 21.
    /// Adding or reordering a column here without shifting every ordinal in Map makes it read the
    /// wrong field or fail on a type mismatch.
    /// </summary>
    private const string SelectColumns = """
        Id, FiscalYear, IsActive, ErpType, ErpConnectionMode, DatabaseProvider,
        ServerName, Port, DatabaseName, UseIntegratedSecurity, UserName, Password,
        TrustServerCertificate, Encrypt,
        WebServiceBaseUrl, WebServiceCompanyCode, WebServiceUserName, WebServicePassword,
        WebServiceApiKey, WebServiceApiSecret, WebServiceTokenUrl, WebServiceScope
        """;

    public FiscalYearErpSettingRepository(IApplicationDbConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// Returns the company's rows newest fiscal year first, for example 2025, 2024, 2023. It
    /// returns an empty list, not null, when the company has none.
    /// </summary>
    public async Task<List<FiscalYearErpSetting>> GetAllAsync(int companyId, CancellationToken ct = default)
    {
        var result = new List<FiscalYearErpSetting>();
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync();
        var sql = $"SELECT {SelectColumns} FROM dbo.FiscalYearErpSettings WHERE CompanyId = @CompanyId ORDER BY FiscalYear DESC";
        await using var command = new SqlCommand(sql, connection);
        command.Parameters.AddWithValue("@CompanyId", companyId);

        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            result.Add(Map(reader));

        return result;
    }

    /// <summary>
    /// Returns null when no row exists for the company and year. Only the first row read is mapped,
    /// so if the pair were ever duplicated, the row returned would depend on the server's row
    /// order.
    /// </summary>
    public async Task<FiscalYearErpSetting?> GetByFiscalYearAsync(int companyId, int fiscalYear, CancellationToken ct = default)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync();
        var sql = $"SELECT {SelectColumns} FROM dbo.FiscalYearErpSettings WHERE CompanyId = @CompanyId AND FiscalYear = @FiscalYear";
        await using var command = new SqlCommand(sql, connection);
        command.Parameters.AddWithValue("@CompanyId", companyId);
        command.Parameters.AddWithValue("@FiscalYear", fiscalYear);

        await using var reader = await command.ExecuteReaderAsync(ct);
        return await reader.ReadAsync(ct) ? Map(reader) : null;
    }

    /// <summary>
    /// Writes the generated key into the passed object and returns that same instance.
    /// </summary>
    public async Task<FiscalYearErpSetting> AddAsync(int companyId, FiscalYearErpSetting setting, CancellationToken ct = default)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync();
        await using var command = new SqlCommand(
            """
            INSERT INTO dbo.FiscalYearErpSettings
                (CompanyId, FiscalYear, IsActive, ErpType, ErpConnectionMode, DatabaseProvider,
                 ServerName, Port, DatabaseName, UseIntegratedSecurity, UserName, Password,
                 TrustServerCertificate, Encrypt,
                 WebServiceBaseUrl, WebServiceCompanyCode, WebServiceUserName, WebServicePassword,
                 WebServiceApiKey, WebServiceApiSecret, WebServiceTokenUrl, WebServiceScope)
            OUTPUT INSERTED.Id
            VALUES
                (@CompanyId, @FiscalYear, @IsActive, @ErpType, @ErpConnectionMode, @DatabaseProvider,
                 @ServerName, @Port, @DatabaseName, @UseIntegratedSecurity, @UserName, @Password,
                 @TrustServerCertificate, @Encrypt,
                 @WebServiceBaseUrl, @WebServiceCompanyCode, @WebServiceUserName, @WebServicePassword,
                 @WebServiceApiKey, @WebServiceApiSecret, @WebServiceTokenUrl, @WebServiceScope)
            """, connection);

        command.Parameters.AddWithValue("@CompanyId", companyId);
        AddParameters(command, setting);

        // OUTPUT INSERTED.Id makes the insert return the new identity as a scalar. The cast
        // assumes an int column, and the result overwrites any Id the caller had set.
        setting.Id = (int)(await command.ExecuteScalarAsync(ct))!;
        return setting;
    }

    /// <summary>
    /// Overwrites every data column of the row matching both setting.Id and companyId. The
    /// affected-row count is discarded, so a missing row, or one belonging to another company,
    /// leaves the table unchanged without raising an error.
    /// </summary>
    public async Task UpdateAsync(int companyId, FiscalYearErpSetting setting, CancellationToken ct = default)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync();
        await using var command = new SqlCommand(
            """
            UPDATE dbo.FiscalYearErpSettings
            SET FiscalYear = @FiscalYear, IsActive = @IsActive,
                ErpType = @ErpType, ErpConnectionMode = @ErpConnectionMode, DatabaseProvider = @DatabaseProvider,
                ServerName = @ServerName, Port = @Port, DatabaseName = @DatabaseName,
                UseIntegratedSecurity = @UseIntegratedSecurity, UserName = @UserName, Password = @Password,
                TrustServerCertificate = @TrustServerCertificate, Encrypt = @Encrypt,
                WebServiceBaseUrl = @WebServiceBaseUrl, WebServiceCompanyCode = @WebServiceCompanyCode,
                WebServiceUserName = @WebServiceUserName, WebServicePassword = @WebServicePassword,
                WebServiceApiKey = @WebServiceApiKey, WebServiceApiSecret = @WebServiceApiSecret,
                WebServiceTokenUrl = @WebServiceTokenUrl, WebServiceScope = @WebServiceScope
            WHERE Id = @Id AND CompanyId = @CompanyId
            """, connection);

        AddParameters(command, setting);
        // The shared helper does not bind @Id or @CompanyId. SqlClient binds by name, so adding
        // them after the helper works.
        command.Parameters.AddWithValue("@Id", setting.Id);
        command.Parameters.AddWithValue("@CompanyId", companyId);

        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Deletes only within the given company, and it reports nothing when zero rows match.
    /// </summary>
    public async Task DeleteAsync(int companyId, int id, CancellationToken ct = default)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync();
        await using var command = new SqlCommand(
            "DELETE FROM dbo.FiscalYearErpSettings WHERE Id = @Id AND CompanyId = @CompanyId", connection);
        command.Parameters.AddWithValue("@Id", id);
        command.Parameters.AddWithValue("@CompanyId", companyId);

        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Binds the data parameters shared by the INSERT and UPDATE statements, so each name must
    /// match a placeholder in both.
    /// </summary>
    private static void AddParameters(SqlCommand command, FiscalYearErpSetting setting)
    {
        command.Parameters.AddWithValue("@FiscalYear", setting.FiscalYear);
        command.Parameters.AddWithValue("@IsActive", setting.IsActive);
        // Enums are stored as their member names and parsed back by name in Map, so renaming a
        // member stops existing rows from loading.
        command.Parameters.AddWithValue("@ErpType", setting.ErpType.ToString());
        command.Parameters.AddWithValue("@ErpConnectionMode", setting.ErpConnectionMode.ToString());
        command.Parameters.AddWithValue("@DatabaseProvider", setting.DatabaseProvider.ToString());
        command.Parameters.AddWithValue("@ServerName", setting.ServerName);
        command.Parameters.AddWithValue("@Port", setting.Port);
        command.Parameters.AddWithValue("@DatabaseName", setting.DatabaseName);
        command.Parameters.AddWithValue("@UseIntegratedSecurity", setting.UseIntegratedSecurity);
        command.Parameters.AddWithValue("@UserName", setting.UserName);
        command.Parameters.AddWithValue("@Password", setting.Password);
        command.Parameters.AddWithValue("@TrustServerCertificate", setting.TrustServerCertificate);
        command.Parameters.AddWithValue("@Encrypt", setting.Encrypt);
        command.Parameters.AddWithValue("@WebServiceBaseUrl", setting.WebServiceBaseUrl);
        command.Parameters.AddWithValue("@WebServiceCompanyCode", setting.WebServiceCompanyCode);
        command.Parameters.AddWithValue("@WebServiceUserName", setting.WebServiceUserName);
        command.Parameters.AddWithValue("@WebServicePassword", setting.WebServicePassword);
        command.Parameters.AddWithValue("@WebServiceApiKey", setting.WebServiceApiKey);
        command.Parameters.AddWithValue("@WebServiceApiSecret", setting.WebServiceApiSecret);
        command.Parameters.AddWithValue("@WebServiceTokenUrl", setting.WebServiceTokenUrl);
        command.Parameters.AddWithValue("@WebServiceScope", setting.WebServiceScope);
    }

    /// <summary>
    /// Builds an entity from the current row by ordinal. Enum.Parse throws on text that matches no
    /// member, and GetString and GetBoolean throw on NULL, so any NULL in these columns makes the
    /// whole read fail.
    /// </summary>
    private static FiscalYearErpSetting Map(SqlDataReader reader) => new()
    {
        Id = reader.GetInt32(0),
        FiscalYear = reader.GetInt32(1),
        IsActive = reader.GetBoolean(2),
        ErpType = Enum.Parse<ErpType>(reader.GetString(3)),
        ErpConnectionMode = Enum.Parse<ErpConnectionMode>(reader.GetString(4)),
        DatabaseProvider = Enum.Parse<DatabaseProvider>(reader.GetString(5)),
        ServerName = reader.GetString(6),
        Port = reader.GetString(7),
        DatabaseName = reader.GetString(8),
        UseIntegratedSecurity = reader.GetBoolean(9),
        UserName = reader.GetString(10),
        Password = reader.GetString(11),
        TrustServerCertificate = reader.GetBoolean(12),
        Encrypt = reader.GetBoolean(13),
        WebServiceBaseUrl = reader.GetString(14),
        WebServiceCompanyCode = reader.GetString(15),
        WebServiceUserName = reader.GetString(16),
        WebServicePassword = reader.GetString(17),
        WebServiceApiKey = reader.GetString(18),
        WebServiceApiSecret = reader.GetString(19),
        WebServiceTokenUrl = reader.GetString(20),
        WebServiceScope = reader.GetString(21),
    };
}
