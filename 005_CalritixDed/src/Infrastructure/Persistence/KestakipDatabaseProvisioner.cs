/*
 * Creates the application's own database when it is missing and then migrates it, or only checks
 * that a connection opens, for SQL Server, MySQL and PostgreSQL. EnsureAsync first connects at
 * server level: to master, to no database, or to the postgres maintenance database. It then
 * creates the target with a fixed Turkish collation if it does not exist, and only after that
 * calls KestakipDatabaseMigrator.Migrate with the original connection string. The Build methods
 * assemble provider-specific connection strings from separate server, port and credential fields,
 * falling back to each provider's default port.
 */
using Calritix.Ded.Domain.Erp;
using Calritix.Ded.Infrastructure.Persistence;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Npgsql;

namespace Calritix.Ded.Infrastructure.Persistence;

/// <summary>
/// Kestakip'in KENDİ veritabanının oluşturulması ve bağlantı doğrulaması.
/// Her şey idempotenttir; hedef DB yoksa oluşturur, varsa dokunmaz.
/// </summary>
public static class KestakipDatabaseProvisioner
{
    /// <summary>
    /// DB (yoksa) oluşturur, ardından migration çalıştırır —
    /// DbUp üzerinden. Tüm idempotent.
    /// </summary>
    public static async Task EnsureAsync(string connectionString, string databaseName, KestakipDbProvider provider, CancellationToken ct = default)
    {
        // Creation has to finish before Migrate, because the migrator connects straight to the
        // target database. databaseName is used only for creation, while Migrate works on the
        // database named inside connectionString.
        switch (provider)
        {
            case KestakipDbProvider.MSSQL:
                await EnsureMssqlDatabaseAsync(connectionString, databaseName, ct);
                break;
            case KestakipDbProvider.MySQL:
                await EnsureMysqlDatabaseAsync(connectionString, databaseName, ct);
                break;
            case KestakipDbProvider.PostgreSQL:
                await EnsurePostgresDatabaseAsync(connectionString, databaseName, ct);
                break;
            default:
                // An unknown provider throws here, before any migration is attempted.
                throw new NotSupportedException($"Desteklenmeyen provider: {provider}");
        }

        KestakipDatabaseMigrator.Migrate(connectionString, provider);
    }

    /// <summary>
    /// Sadece bağlantıyı doğrular: HİÇBİR ŞEY OLUŞTURMAZ;
    /// şema/migration çalıştırmaz. Yalnızca bağlantının açılabildiğini teyit eder.
    /// </summary>
    public static async Task VerifyConnectionAsync(string connectionString, KestakipDbProvider provider, CancellationToken ct = default)
    {
        // Each branch opens against the database named in the connection string, so a missing
        // target database makes the open fail rather than being created.
        switch (provider)
        {
            case KestakipDbProvider.MSSQL:
                // The connection is disposed as soon as the open completes; no command is run.
                await using (var conn = new SqlConnection(connectionString))
                    await conn.OpenAsync(ct);
                break;
            case KestakipDbProvider.MySQL:
                await VerifyMysqlConnectionAsync(connectionString, ct);
                break;
            case KestakipDbProvider.PostgreSQL:
                await VerifyPostgresConnectionAsync(connectionString, ct);
                break;
            default:
                throw new NotSupportedException($"Desteklenmeyen provider: {provider}");
        }
    }

    // ---------------------------------------------------------------------
    // Provider'a özel DB oluşturma (idempotent — IF NOT EXISTS guard)
    // ---------------------------------------------------------------------

    private static async Task EnsureMssqlDatabaseAsync(string connectionString, string databaseName, CancellationToken ct)
    {
        // CREATE DATABASE master üzerinde yapılır; bağlantının Database'i master'a çekilir.
        var builder = new SqlConnectionStringBuilder(connectionString) { InitialCatalog = "master" };
        // The caller's credentials are reused and only the catalog changes, so this login needs
        // permission to create databases on the server.
        await using var conn = new SqlConnection(builder.ConnectionString);
        await conn.OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        // Doubling "]" escapes the name inside the bracketed identifier, for example a]b becomes
        // [a]]b]; a null databaseName stays null.
        var quotedName = databaseName?.Replace("]", "]]");
        // The existence check can use the @name parameter, but the CREATE has to splice the
        // escaped name into the text because identifiers cannot be passed as parameters.
        cmd.CommandText = $"""
            IF NOT EXISTS (SELECT * FROM sys.databases WHERE name = @name)
            BEGIN
                -- 15 Ekim (Kerem) - COLLATE ACIKCA belirtiliyor: onceden sunucunun
                -- varsayilan collation'ina birakiliyordu, bu da sunucudan sunucuya
                -- degisebiliyordu. Bazi migration script'leri (V001/V005/V006) kolon
                -- adini tutarsiz case ile kullaniyor (or. "dos.id" vs gercek kolon
                -- "[ID]") - case-insensitive bir collation'da sorun cikmaz ama
                -- case-sensitive bir sunucuda "Invalid column name 'id'" hatasiyla
                -- migration patlar. Turkish_CI_AS ile veritabaninin collation'i hangi
                -- sunucuda kurulursa kurulsun deterministik ve case-insensitive olur.
                CREATE DATABASE [{quotedName}] COLLATE Turkish_CI_AS
            END
            """;
        cmd.Parameters.AddWithValue("@name", databaseName);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    private static async Task EnsureMysqlDatabaseAsync(string connectionString, string databaseName, CancellationToken ct)
    {
        // Database is cleared so the connection opens at server level, since the target may not
        // exist yet.
        var builder = new MySqlConnectionStringBuilder(connectionString) { Database = "" };
        await using var conn = new MySqlConnection(builder.ConnectionString);
        await conn.OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        // Backticks are doubled to escape the quoted identifier, for example a`b becomes `a``b`.
        var quotedName = databaseName?.Replace("`", "``");
        // IF NOT EXISTS makes this idempotent without a separate lookup. An existing database
        // keeps whatever character set and collation it already has.
        cmd.CommandText = $"CREATE DATABASE IF NOT EXISTS `{quotedName}` CHARACTER SET utf8mb4 COLLATE utf8mb4_turkish_ci";
        await cmd.ExecuteNonQueryAsync(ct);
    }

    private static async Task VerifyMysqlConnectionAsync(string connectionString, CancellationToken ct)
    {
        // Hiçbir şey oluşturmaz; CREATE DATABASE yalnızca EnsureMysqlDatabaseAsync'te yapılır.
        await using var conn = new MySqlConnection(connectionString);
        await conn.OpenAsync(ct);
    }

    private static async Task EnsurePostgresDatabaseAsync(string connectionString, string databaseName, CancellationToken ct)
    {
        // CREATE DATABASE 'postgres' (admin/maintenance) veritabanı üzerinde yapılır.
        var builder = new NpgsqlConnectionStringBuilder(connectionString) { Database = "postgres" };
        await using var conn = new NpgsqlConnection(builder.ConnectionString);
        await conn.OpenAsync(ct);

        // PostgreSQL's CREATE DATABASE has no IF NOT EXISTS form, so existence is checked first;
        // any returned row means the database exists and the method returns without creating it.
        await using (var check = conn.CreateCommand())
        {
            check.CommandText = "SELECT 1 FROM pg_database WHERE datname = @name";
            check.Parameters.AddWithValue("name", databaseName);
            var exists = await check.ExecuteScalarAsync(ct);
            // With no matching row ExecuteScalarAsync yields null. The returned value itself is
            // never inspected.
            if (exists != null) return;
        }

        await using var cmd = conn.CreateCommand();
        // Double quotes are doubled to escape the identifier, for example a"b becomes "a""b".
        var quotedName = databaseName?.Replace("\"", "\"\"");
        // template0 is used because the requested LC_COLLATE and LC_CTYPE can differ from the
        // default template's. The tr_TR.UTF-8 locale must exist on the server, or the statement
        // fails.
        cmd.CommandText = $"""CREATE DATABASE "{quotedName}" ENCODING 'UTF8' LC_COLLATE 'tr_TR.UTF-8' LC_CTYPE 'tr_TR.UTF-8' TEMPLATE template0""";
        await cmd.ExecuteNonQueryAsync(ct);
    }

    private static async Task VerifyPostgresConnectionAsync(string connectionString, CancellationToken ct)
    {
        // Hiçbir şey oluşturmaz; yalnızca hedef veritabanına bağlantıyı açar.
        await using var conn = new NpgsqlConnection(connectionString);
        await conn.OpenAsync(ct);
    }

    /// <summary>MSSQL bağlantı dizesi üretir.</summary>
    public static string BuildErpConnectionString(string server, string port, string database, string username, string password, bool useIntegratedSecurity, bool trustServerCertificate, bool encrypt)
        => BuildMssqlConnectionString(server, port, database, username, password, useIntegratedSecurity, trustServerCertificate, encrypt);

    /// <summary>
    /// Only the MSSQL builder reads the integrated-security, trust and encryption flags; the MySQL
    /// and PostgreSQL builders ignore them.
    /// </summary>
    public static string BuildConnectionString(string server, string port, string database, string username, string password, bool useIntegratedSecurity, bool trustServerCertificate, bool encrypt, KestakipDbProvider provider)
        => provider switch
        {
            KestakipDbProvider.MSSQL => BuildMssqlConnectionString(server, port, database, username, password, useIntegratedSecurity, trustServerCertificate, encrypt),
            KestakipDbProvider.MySQL => BuildMysqlConnectionString(server, port, database, username, password),
            KestakipDbProvider.PostgreSQL => BuildPostgresConnectionString(server, port, database, username, password),
            _ => throw new NotSupportedException($"Desteklenmeyen provider: {provider}"),
        };

    private static string BuildMssqlConnectionString(string server, string port, string database, string username, string password, bool integratedSecurity, bool trustServerCert, bool encrypt)
    {
        // A blank port or 1433 is left out of DataSource: server "srv" with port 1433 gives "srv",
        // and with port 1500 gives "srv,1500". Encryption is either Mandatory or Optional, never
        // Strict.
        var b = new SqlConnectionStringBuilder
        {
            DataSource = string.IsNullOrWhiteSpace(port) || port == "1433"
                ? server
                : $"{server},{port}",
            InitialCatalog = database,
            TrustServerCertificate = trustServerCert,
            Encrypt = encrypt ? SqlConnectionEncryptOption.Mandatory : SqlConnectionEncryptOption.Optional,
        };

        // With integrated security, UserID and Password are left unset, so any username and
        // password passed in are dropped.
        if (integratedSecurity)
        {
            b.IntegratedSecurity = true;
        }
        else
        {
            b.UserID = username;
            b.Password = password;
        }

        return b.ConnectionString;
    }

    private static string BuildMysqlConnectionString(string server, string port, string database, string username, string password)
    {
        // A port that does not parse as an unsigned integer, such as "" or "abc", falls back to
        // 3306. The utf8mb4 character set matches the one used when the database is created.
        var builder = new MySqlConnectionStringBuilder
        {
            Server = server,
            Port = uint.TryParse(port, out var p) ? p : 3306,
            Database = database,
            UserID = username,
            Password = password,
            CharacterSet = "utf8mb4",
        };
        return builder.ConnectionString;
    }

    private static string BuildPostgresConnectionString(string server, string port, string database, string username, string password)
    {
        // A port that does not parse falls back to 5432, for example "" gives 5432 and "6543"
        // gives 6543.
        var builder = new NpgsqlConnectionStringBuilder
        {
            Host = server,
            Port = int.TryParse(port, out var p) ? p : 5432,
            Database = database,
            Username = username,
            Password = password,
        };
        return builder.ConnectionString;
    }
}
