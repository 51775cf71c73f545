using System.Reflection;
using Calritix.Bvas.Core.Enums;
using Calritix.Bvas.Core.Interfaces.Persistence;
using Calritix.Bvas.Core.Settings;
using Calritix.Bvas.Integration.Persistence;
using DbUp;
using DbUp.Engine;
using Microsoft.Data.SqlClient;

namespace Calritix.Bvas.Integration;

/// <summary>
/// Creates, checks and migrates the application's own SQL Server database. The schema ships as
/// T-SQL scripts embedded under Migrations and is applied with DbUp (journal dbo.SchemaVersions).
/// </summary>
public sealed class ApplicationDatabaseProvisioner : IApplicationDatabaseProvisioner
{
    /// <summary>SQL Server error number for a rejected login.</summary>
    private const int LoginFailed = 18456;

    /// <summary>
    /// Connects to master first, so an unreachable server, a rejected login and a missing database
    /// are told apart; nothing is created here.
    /// </summary>
    public async Task<DatabaseConnectionTestResult> VerifyConnectionAsync(DatabaseConnectionSettings settings, CancellationToken ct = default)
    {
        if (settings.Provider != DatabaseProvider.SqlServer)
        {
            return new DatabaseConnectionTestResult(false, false, false, false, false,
                $"Uygulama veritabanı için yalnızca MS SQL Server desteklenir (seçili: {settings.Provider}).");
        }

        bool databaseExists;
        try
        {
            await using var master = new SqlConnection(ApplicationDbConnectionFactory.BuildConnectionString(settings, "master"));
            await master.OpenAsync(ct);
            await using var command = new SqlCommand("SELECT CASE WHEN DB_ID(@Name) IS NULL THEN 0 ELSE 1 END", master);
            command.Parameters.AddWithValue("@Name", settings.DatabaseName);
            databaseExists = (int)(await command.ExecuteScalarAsync(ct))! == 1;
        }
        catch (SqlException ex) when (ex.Number == LoginFailed)
        {
            // The database was not found missing (it could not be looked up), so callers do not
            // offer to create it over a rejected login.
            return new DatabaseConnectionTestResult(false, true, true, false, false,
                $"Sunucuya ulaşıldı ancak oturum açılamadı: {ex.Message}");
        }
        catch (SqlException ex)
        {
            return new DatabaseConnectionTestResult(false, false, false, false, false,
                $"Sunucuya bağlanılamadı ({settings.ServerName}): {ex.Message}");
        }

        if (!databaseExists)
        {
            return new DatabaseConnectionTestResult(false, true, false, true, false,
                $"'{settings.DatabaseName}' veritabanı sunucuda bulunamadı.");
        }

        try
        {
            var connectionString = BuildConnectionString(settings);
            await using (var connection = new SqlConnection(connectionString))
            {
                await connection.OpenAsync(ct);
            }

            var upToDate = !BuildUpgrader(connectionString).IsUpgradeRequired();
            return new DatabaseConnectionTestResult(true, true, true, true, upToDate,
                upToDate ? "Bağlantı başarılı, veritabanı şeması güncel." : "Bağlantı başarılı, bekleyen migration'lar var.");
        }
        catch (SqlException ex)
        {
            return new DatabaseConnectionTestResult(false, true, true, false, false,
                $"'{settings.DatabaseName}' veritabanına erişilemedi: {ex.Message}");
        }
    }

    /// <summary>
    /// Creates the database on the server when it does not exist yet; an existing one is left as is.
    /// </summary>
    public async Task CreateDatabaseAsync(DatabaseConnectionSettings settings, CancellationToken ct = default)
    {
        await using var master = new SqlConnection(ApplicationDbConnectionFactory.BuildConnectionString(settings, "master"));
        await master.OpenAsync(ct);
        await using var command = master.CreateCommand();
        // A database name cannot be a parameter in CREATE DATABASE, so it is bracket-quoted with
        // every "]" doubled; the existence check uses a parameter.
        command.CommandText = $"IF DB_ID(@Name) IS NULL CREATE DATABASE [{settings.DatabaseName.Replace("]", "]]")}]";
        command.Parameters.AddWithValue("@Name", settings.DatabaseName);
        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Applies the embedded scripts not yet in the journal; already applied scripts are skipped.
    /// </summary>
    public Task MigrateAsync(DatabaseConnectionSettings settings, CancellationToken ct = default)
    {
        var connectionString = BuildConnectionString(settings);
        return Task.Run(() =>
        {
            var result = BuildUpgrader(connectionString).PerformUpgrade();
            if (!result.Successful)
            {
                var script = result.ErrorScript?.Name is { } name ? $" (script: {name})" : string.Empty;
                throw new InvalidOperationException($"BVAS veritabanı migration hatası{script}: {result.Error?.Message}", result.Error);
            }
        }, ct);
    }

    /// <summary>
    /// Creates the database when missing (only if the settings allow it), then migrates it.
    /// </summary>
    public async Task EnsureAsync(DatabaseConnectionSettings settings, CancellationToken ct = default)
    {
        var check = await VerifyConnectionAsync(settings, ct);
        if (!check.Success)
        {
            var creatable = check.ServerReachable && check.CredentialsValid && !check.DatabaseExisted;
            if (!creatable || !settings.CreateDatabaseIfNotExists)
            {
                throw new InvalidOperationException(check.Message);
            }

            await CreateDatabaseAsync(settings, ct);
        }

        await MigrateAsync(settings, ct);
    }

    public string BuildConnectionString(DatabaseConnectionSettings settings) =>
        ApplicationDbConnectionFactory.BuildConnectionString(settings);

    private static UpgradeEngine BuildUpgrader(string connectionString) =>
        DeployChanges.To
            .SqlDatabase(connectionString)
            .WithScriptsEmbeddedInAssembly(Assembly.GetExecutingAssembly(),
                name => name.Contains(".Migrations.", StringComparison.Ordinal) && name.EndsWith(".sql", StringComparison.OrdinalIgnoreCase))
            .WithTransactionPerScript()
            .JournalToSqlTable("dbo", "SchemaVersions")
            .LogToNowhere()
            .Build();
}
