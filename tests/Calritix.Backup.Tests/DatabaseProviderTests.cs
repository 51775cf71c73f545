/*
 * Runs the database and storage providers, resolved from a BackupEngineHarness, against live
 * PostgreSQL and MariaDB servers on the local machine. Each test creates throwaway databases with
 * random names over the admin connection strings, acts on them, and drops them in a finally block,
 * so a failed assertion leaves nothing behind. The tests cover listing and dumping a database,
 * reading connection details from a MySQL option file, passing the server's own login error
 * through, comparing selected databases with what a server holds, provider resolution for every
 * enum value, and object key building.
 */
using Calritix.Backup.Application.Configuration;
using Calritix.Backup.Application.Databases;
using Calritix.Backup.Application.Storage;
using Calritix.Backup.Infrastructure.Storage;
using Calritix.Backup.Shared.Configuration;
using Calritix.Backup.Shared.Databases;
using Calritix.Backup.Shared.Storage;
using MySqlConnector;
using Npgsql;

namespace Calritix.Backup.Tests;

/// <summary>Against the PostgreSQL (postgres/postgres) and MariaDB (root/root) servers that .ci/run starts on this machine.</summary>
public sealed class DatabaseProviderTests
{
    /// <summary>
    /// Pooling=false makes each disposed connection close at once instead of returning to a pool,
    /// so no idle admin session stays on a test database.
    /// </summary>
    private const string PostgresAdmin = "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres;Database=postgres;Pooling=false";
    private const string MariaDbAdmin = "Server=127.0.0.1;Port=3306;User ID=root;Password=root;Pooling=false";

    [Theory]
    [InlineData(DatabaseProviderKind.PostgreSql)]
    [InlineData(DatabaseProviderKind.MySql)]
    public async Task Source_is_listed_and_backed_up_with_its_rows(DatabaseProviderKind kind)
    {
        using var harness = new BackupEngineHarness();
        var database = NewName();
        // withRows adds the customers table with two rows, which the dump checks below look for.
        await CreateDatabaseAsync(kind, database, withRows: true);
        try
        {
            var provider = harness.Get<IDatabaseProviderResolver>().Resolve(kind);
            var source = Source(kind, database);

            var list = await provider.ListDatabasesAsync(source);
            Assert.True(list.Succeeded, list.Message);
            Assert.Contains(database, list.Databases);

            // The dump goes into the harness work folder. The checks then expect the table name
            // and a row value in the text, a reported size equal to the file length, and no
            // leftover .chrono-* files in the folder.
            var result = await provider.BackupAsync(source, database, harness.Path("work"));
            var dump = await File.ReadAllTextAsync(result.FilePath);
            Assert.Equal(database, result.DatabaseName);
            Assert.Equal(new FileInfo(result.FilePath).Length, result.SizeBytes);
            Assert.Contains("customers", dump);
            Assert.Contains("Ayşe Yılmaz", dump);
            Assert.Empty(Directory.GetFiles(harness.Path("work"), ".chrono-*"));
        }
        finally
        {
            await DropDatabaseAsync(kind, database);
        }
    }

    [Fact]
    public async Task MyCnf_source_takes_its_connection_from_the_option_file()
    {
        using var harness = new BackupEngineHarness();
        var database = NewName();
        await CreateDatabaseAsync(DatabaseProviderKind.MySql, database, withRows: true);
        try
        {
            // For MyCnf, the Host field carries the path of this option file rather than a server
            // name. The file supplies host, port, protocol and credentials.
            var optionFile = harness.Path("client.cnf");
            await File.WriteAllTextAsync(optionFile, "[client]\nhost=127.0.0.1\nport=3306\nprotocol=tcp\nuser=root\npassword=root\n");
            var source = new DatabaseSourceOptions
            {
                Name = "cnf",
                Provider = DatabaseProviderKind.MyCnf,
                Connection = { Host = optionFile, DatabaseNames = [database] },
            };
            var provider = harness.Get<IDatabaseProviderResolver>().Resolve(DatabaseProviderKind.MyCnf);

            var list = await provider.ListDatabasesAsync(source);
            Assert.True(list.Succeeded, list.Message);
            // Although root can see every database, the list must equal exactly the one selected
            // database.
            Assert.Equal([database], list.Databases);

            var result = await provider.BackupAsync(source, database, harness.Path("work"));
            Assert.Contains("Ayşe Yılmaz", await File.ReadAllTextAsync(result.FilePath));
        }
        finally
        {
            await DropDatabaseAsync(DatabaseProviderKind.MySql, database);
        }
    }

    [Theory]
    [InlineData(DatabaseProviderKind.PostgreSql, "password authentication failed")]
    [InlineData(DatabaseProviderKind.MySql, "Access denied")]
    public async Task Wrong_password_fails_with_the_servers_message(DatabaseProviderKind kind, string expected)
    {
        using var harness = new BackupEngineHarness();
        // The wrong password makes the login fail before any database is used. The test expects
        // the server's own error text to come back in Message.
        var source = Source(kind, "postgres");
        source.Connection.Password = "yanlis-sifre";

        var result = await harness.Get<IDatabaseProviderResolver>().Resolve(kind).ListDatabasesAsync(source);

        Assert.False(result.Succeeded);
        Assert.Contains(expected, result.Message);
    }

    [Fact]
    public async Task Coverage_check_reports_dropped_selected_database_and_lists_new_one()
    {
        using var harness = new BackupEngineHarness();
        string kept = NewName(), dropped = NewName(), added = NewName();
        await CreateDatabaseAsync(DatabaseProviderKind.PostgreSql, kept, withRows: false);
        await CreateDatabaseAsync(DatabaseProviderKind.PostgreSql, dropped, withRows: false);
        try
        {
            var commands = harness.Get<IBackupConfigurationCommandService>();
            // PG selects both kept and dropped. The second source points at port 1, where nothing
            // listens.
            var sourceId = await commands.SaveDatabaseSourceAsync(new SaveDatabaseSourceRequest(
                null, "PG", true, DatabaseProviderKind.PostgreSql, "127.0.0.1", 5432, [kept, dropped], "postgres", "postgres", false, false, false, 60, null, true, false));
            // An unreachable server is left out rather than reported as missing every database.
            await commands.SaveDatabaseSourceAsync(new SaveDatabaseSourceRequest(
                null, "Kapalı", true, DatabaseProviderKind.PostgreSql, "127.0.0.1", 1, [kept], "postgres", "postgres", false, false, false, 60, null, true, false));
            // Changing the server only after both sources are saved means the check must read live
            // server state rather than the saved configuration.
            await DropDatabaseAsync(DatabaseProviderKind.PostgreSql, dropped);
            await CreateDatabaseAsync(DatabaseProviderKind.PostgreSql, added, withRows: false);

            var results = await harness.Get<IDatabaseCoverageChecker>().CheckAllAsync();

            // Only the reachable source yields a result. It lists the dropped database as missing
            // and shows both the kept and the newly created database among the server's names.
            var result = Assert.Single(results);
            Assert.Equal(sourceId, result.SourceId);
            Assert.Equal([dropped], result.MissingSelectedDatabaseNames);
            Assert.Contains(added, result.ServerDatabaseNames);
            Assert.Contains(kept, result.ServerDatabaseNames);
        }
        finally
        {
            foreach (var name in new[] { kept, dropped, added })
            {
                await DropDatabaseAsync(DatabaseProviderKind.PostgreSql, name);
            }
        }
    }

    [Fact]
    public void Resolvers_give_each_kind_its_provider()
    {
        using var harness = new BackupEngineHarness();
        var databases = harness.Get<IDatabaseProviderResolver>();
        var storage = harness.Get<IStorageProviderResolver>();

        // Every enum value must resolve. A database provider reports exactly its own kind, while a
        // storage provider may serve several kinds, so only membership is checked.
        Assert.All(Enum.GetValues<DatabaseProviderKind>(), kind => Assert.Equal(kind, databases.Resolve(kind).Kind));
        Assert.All(Enum.GetValues<StorageProviderKind>(), kind => Assert.Contains(kind, storage.Resolve(kind).SupportedKinds));
        // The two cloud-drive kinds must resolve to providers that also implement interactive
        // sign-in.
        Assert.IsAssignableFrom<IInteractiveStorageAuthenticator>(storage.Resolve(StorageProviderKind.GoogleDrive));
        Assert.IsAssignableFrom<IInteractiveStorageAuthenticator>(storage.Resolve(StorageProviderKind.OneDriveBusiness));
    }

    [Fact]
    public void Object_key_of_a_remote_target_follows_its_template()
    {
        var target = new StorageTargetOptions
        {
            Provider = StorageProviderKind.GenericS3Compatible,
            S3Compatible = { BucketName = "yedek", Prefix = "musteri" },
            ObjectKey = { Template = "{yyyy}/{MM}/{dd}/{runId}", UseTenantPartition = true, TenantId = "t-42", ApplicationSegment = "chrono" },
        };

        // Worked example: UseTenantPartition with TenantId t-42 adds tenants/t-42, and
        // ApplicationSegment adds chrono. The template then fills year, month, day and run-7 from
        // a UTC timestamp, so the day is not shifted, and the file name goes last. The bucket
        // prefix musteri does not appear in the key.
        var key = ObjectKeyBuilder.Build(target, "run-7", new DateTimeOffset(2026, 3, 5, 23, 30, 0, TimeSpan.Zero), "satis.sql");

        Assert.Equal("tenants/t-42/chrono/2026/03/05/run-7/satis.sql", key);
    }

    /// <summary>
    /// Ten hex characters of a GUID keep names unique across runs. Because they hold only lowercase
    /// letters and digits after the prefix, they can be spliced unquoted into the CREATE and DROP
    /// statements.
    /// </summary>
    private static string NewName() => "chrono_t_" + Guid.NewGuid().ToString("N")[..10];

    /// <summary>
    /// Any kind other than PostgreSql gets the MariaDB port and credentials, which is how the MySql
    /// cases reach that server.
    /// </summary>
    private static DatabaseSourceOptions Source(DatabaseProviderKind kind, string database) => new()
    {
        Name = kind.ToString(),
        Provider = kind,
        BackupCommandTimeoutSeconds = 120,
        Connection = kind == DatabaseProviderKind.PostgreSql
            ? new DatabaseConnectionOptions { Host = "127.0.0.1", Port = 5432, UserName = "postgres", Password = "postgres", DatabaseNames = [database] }
            : new DatabaseConnectionOptions { Host = "127.0.0.1", Port = 3306, UserName = "root", Password = "root", DatabaseNames = [database] },
    };

    private static async Task CreateDatabaseAsync(DatabaseProviderKind kind, string name, bool withRows)
    {
        // The same SQL runs on both servers. The non-ASCII row value lets the dump checks show
        // that UTF-8 text survives.
        const string table = "CREATE TABLE customers (id INT PRIMARY KEY, name VARCHAR(100)); INSERT INTO customers VALUES (1, 'Ayşe Yılmaz'), (2, 'Mehmet Demir');";
        if (kind == DatabaseProviderKind.PostgreSql)
        {
            // A PostgreSQL connection cannot switch databases, so the table goes in through a
            // second connection string with Database swapped to the new name.
            await ExecutePostgresAsync(PostgresAdmin, $"CREATE DATABASE {name}");
            if (withRows)
            {
                await ExecutePostgresAsync(PostgresAdmin.Replace("Database=postgres", "Database=" + name), table);
            }
        }
        else
        {
            await using var connection = new MySqlConnection(MariaDbAdmin);
            await connection.OpenAsync();
            // MariaDB runs the whole batch on one connection, so USE switches to the new database
            // before the table script. utf8mb4 keeps the non-ASCII row values intact.
            await using var command = new MySqlCommand($"CREATE DATABASE {name} CHARACTER SET utf8mb4;" + (withRows ? $" USE {name}; {table}" : string.Empty), connection);
            await command.ExecuteNonQueryAsync();
        }
    }

    private static async Task DropDatabaseAsync(DatabaseProviderKind kind, string name)
    {
        if (kind == DatabaseProviderKind.PostgreSql)
        {
            // WITH (FORCE) ends any sessions still attached to the database, so the drop does not
            // fail on a database in use. IF EXISTS lets cleanup run for names that were already
            // dropped.
            await ExecutePostgresAsync(PostgresAdmin, $"DROP DATABASE IF EXISTS {name} WITH (FORCE)");
            return;
        }

        await using var connection = new MySqlConnection(MariaDbAdmin);
        await connection.OpenAsync();
        await using var command = new MySqlCommand($"DROP DATABASE IF EXISTS {name}", connection);
        await command.ExecuteNonQueryAsync();
    }

    private static async Task ExecutePostgresAsync(string connectionString, string sql)
    {
        await using var connection = new NpgsqlConnection(connectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        await command.ExecuteNonQueryAsync();
    }
}
