/*
 * Tests database provisioning and migration for three providers. It checks the connection strings
 * by reading them back with each provider's own builder, the choice of embedded migration scripts
 * by provider, and that all shipped T-SQL parses. It also creates a database on live PostgreSQL
 * and MySQL-compatible servers. That last test drops its uniquely named database in a finally
 * block, whatever the outcome.
 */
using Calritix.Ded.Domain.Erp;
using Calritix.Ded.Infrastructure.Persistence;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using MySqlConnector;
using Npgsql;

namespace Calritix.Ded.Tests;

public class PersistenceTests
{
    [Fact]
    public void BuildConnectionString_UsesEachProvidersOwnFormat()
    {
        // Each string is read back through the provider's own builder, so the check is on meaning
        // rather than exact text. With these arguments the SQL Server string uses integrated
        // security and has no user ID, even though one is passed. Server and port are joined with
        // a comma.
        var mssql = new SqlConnectionStringBuilder(KestakipDatabaseProvisioner.BuildConnectionString("srv", "1444", "KESTAKIP", "sa", "pw", true, true, false, KestakipDbProvider.MSSQL));
        Assert.Equal(("srv,1444", "KESTAKIP", true, ""), (mssql.DataSource, mssql.InitialCatalog, mssql.IntegratedSecurity, mssql.UserID));

        // A non-numeric port falls back to the MySQL default 3306, and the character set is
        // utf8mb4.
        var mysql = new MySqlConnectionStringBuilder(KestakipDatabaseProvisioner.BuildConnectionString("db", "x", "KESTAKIP", "u", "p", true, true, false, KestakipDbProvider.MySQL));
        Assert.Equal(("db", 3306u, "KESTAKIP", "u", "utf8mb4"), (mysql.Server, mysql.Port, mysql.Database, mysql.UserID, mysql.CharacterSet));

        var pg = new NpgsqlConnectionStringBuilder(KestakipDatabaseProvisioner.BuildConnectionString("db", "5433", "KESTAKIP", "u", "p", true, true, false, KestakipDbProvider.PostgreSQL));
        Assert.Equal(("db", 5433, "KESTAKIP", "u"), (pg.Host, pg.Port, pg.Database, pg.Username));

        // With these flags the ERP string uses SQL login and mandatory encryption.
        var erp = new SqlConnectionStringBuilder(KestakipDatabaseProvisioner.BuildErpConnectionString("erp", "1433", "PER9", "u", "p", false, true, true));
        Assert.Equal(("erp", "PER9", false, "u", SqlConnectionEncryptOption.Mandatory), (erp.DataSource, erp.InitialCatalog, erp.IntegratedSecurity, erp.UserID, erp.Encrypt));
    }

    [Fact]
    public void Migrator_SelectsTheTsqlScriptsOnlyForSqlServer()
    {
        var names = typeof(KestakipDatabaseMigrator).Assembly.GetManifestResourceNames();
        // Exactly two embedded resources qualify for SQL Server, and none of the shipped ones
        // qualify for the other providers.
        var scripts = names.Where(n => KestakipDatabaseMigrator.ScriptFilter(n, KestakipDbProvider.MSSQL)).ToList();

        Assert.Equal(2, scripts.Count);
        Assert.DoesNotContain(names, n => KestakipDatabaseMigrator.ScriptFilter(n, KestakipDbProvider.MySQL));
        Assert.DoesNotContain(names, n => KestakipDatabaseMigrator.ScriptFilter(n, KestakipDbProvider.PostgreSQL));
        // A script under a Migrations segment with an _mysql suffix is picked for MySQL only. A
        // script outside Migrations is not picked for SQL Server.
        Assert.True(KestakipDatabaseMigrator.ScriptFilter("X.Migrations.V9_mysql.sql", KestakipDbProvider.MySQL));
        Assert.False(KestakipDatabaseMigrator.ScriptFilter("X.Migrations.V9_mysql.sql", KestakipDbProvider.MSSQL));
        Assert.False(KestakipDatabaseMigrator.ScriptFilter("X.Other.V9.sql", KestakipDbProvider.MSSQL));

        // SQL Server does not run here: the shipped T-SQL (migrations and ERP queries) must at least parse.
        var assembly = typeof(KestakipDatabaseMigrator).Assembly;
        // The selected migration resources and every .sql file under ErpQueries in the output
        // directory are parsed together. The first tuple item only names the failing script.
        var texts = scripts.Select(n => (n, new StreamReader(assembly.GetManifestResourceStream(n)!).ReadToEnd()))
            .Concat(Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "ErpQueries"), "*.sql", SearchOption.AllDirectories)
                .Select(f => (f, File.ReadAllText(f))));
        foreach (var (name, sql) in texts)
        {
            new TSql160Parser(true).Parse(new StringReader(sql), out var errors);
            // The failure message lists each parse error with its line, so a broken script can be
            // found.
            Assert.True(errors.Count == 0, $"{name}: {string.Join("; ", errors.Select(e => $"{e.Line}: {e.Message}"))}");
        }
    }

    public static TheoryData<KestakipDbProvider> ServerProviders => new() { KestakipDbProvider.PostgreSQL, KestakipDbProvider.MySQL };

    /// <summary>
    /// Needs the PostgreSQL and MariaDB servers .ci/run starts. Settings: DED_TEST_PG_HOST/PORT/USER/PASSWORD
    /// and DED_TEST_MYSQL_HOST/PORT/USER/PASSWORD (defaults: 127.0.0.1, postgres/postgres and root/root).
    /// </summary>
    [Theory]
    [MemberData(nameof(ServerProviders))]
    public async Task EnsureAsync_CreatesTheDatabaseOnce(KestakipDbProvider provider)
    {
        var pg = provider == KestakipDbProvider.PostgreSQL;
        // An environment variable that is unset or empty falls back to the default.
        string Env(string name, string fallback) => Environment.GetEnvironmentVariable($"DED_TEST_{(pg ? "PG" : "MYSQL")}_{name}") is { Length: > 0 } v ? v : fallback;
        // The 14-character prefix plus the first 14 hex digits of a new GUID gives a 28-character
        // name that is unique per run.
        var database = $"kestakip_test_{Guid.NewGuid():N}"[..28];
        var connectionString = KestakipDatabaseProvisioner.BuildConnectionString(
            Env("HOST", "127.0.0.1"), Env("PORT", pg ? "5432" : "3306"), database,
            Env("USER", pg ? "postgres" : "root"), Env("PASSWORD", pg ? "postgres" : "root"), false, true, false, provider);

        // The database does not exist yet, so verifying the connection must fail before
        // EnsureAsync runs.
        await Assert.ThrowsAnyAsync<Exception>(() => KestakipDatabaseProvisioner.VerifyConnectionAsync(connectionString, provider));
        try
        {
            await KestakipDatabaseProvisioner.EnsureAsync(connectionString, database, provider);
            // The second call must find the existing database and not fail.
            await KestakipDatabaseProvisioner.EnsureAsync(connectionString, database, provider);
            await KestakipDatabaseProvisioner.VerifyConnectionAsync(connectionString, provider);
        }
        finally
        {
            if (pg)
            {
                // Cleanup connects to the postgres maintenance database with pooling off. It
                // clears pooled connections that still point at the test database and forces the
                // drop, so leftover sessions cannot block it.
                await using var conn = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(connectionString) { Database = "postgres", Pooling = false }.ConnectionString);
                await conn.OpenAsync();
                NpgsqlConnection.ClearAllPools();
                await new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{database}\" WITH (FORCE)", conn).ExecuteNonQueryAsync();
            }
            else
            {
                // An empty Database connects without selecting a schema, so the test database can
                // be dropped.
                await using var conn = new MySqlConnection(new MySqlConnectionStringBuilder(connectionString) { Database = "" }.ConnectionString);
                await conn.OpenAsync();
                await new MySqlCommand($"DROP DATABASE IF EXISTS `{database}`", conn).ExecuteNonQueryAsync();
            }
        }
    }
}
