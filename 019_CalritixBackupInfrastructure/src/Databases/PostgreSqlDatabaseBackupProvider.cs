/*
 * Lists PostgreSQL databases by querying the server catalogue and backs one up by running pg_dump
 * into the working directory. Both paths take their settings from the same source options: the
 * port defaults to 5432 when unset or not positive. SslMode turns the encryption flags into one
 * libpq mode string, which the listing maps to an Npgsql enum and the backup passes through
 * PGSSLMODE.
 */
using Calritix.Backup.Application.Databases.Operations;
using Calritix.Backup.Shared.Databases;
using Npgsql;

namespace Calritix.Backup.Infrastructure.Databases;

/// <summary>Lists with Npgsql; backs up with pg_dump (plain SQL), the password in PGPASSWORD.</summary>
public sealed class PostgreSqlDatabaseBackupProvider : DatabaseBackupProviderBase
{
    public override DatabaseProviderKind Kind => DatabaseProviderKind.PostgreSql;

    /// <summary>
    /// False here because, unlike the Oracle and Redis providers, the names come from pg_database
    /// rather than from the configured DatabaseNames.
    /// </summary>
    protected override bool ListsProbedDatabasesOnly => false;

    protected override async Task<IReadOnlyList<string>> ListServerDatabasesAsync(DatabaseSourceOptions source, CancellationToken cancellationToken)
    {
        var connection = source.Connection;
        var builder = new NpgsqlConnectionStringBuilder
        {
            Host = HostOrLocal(source),
            Port = connection.Port is > 0 ? connection.Port.Value : 5432,
            Username = connection.UserName,
            Password = connection.Password,
            Database = "postgres",
            SslMode = SslMode(source) switch { "verify-full" => Npgsql.SslMode.VerifyFull, "require" => Npgsql.SslMode.Require, _ => Npgsql.SslMode.Prefer },
            Timeout = ConnectTimeoutSeconds(source),
            Pooling = false,
        };
        await using var dataSource = NpgsqlDataSource.Create(builder.ConnectionString);
        // Template databases and databases with connections disabled are left out; the rest come
        // back sorted by name.
        await using var command = dataSource.CreateCommand("SELECT datname FROM pg_database WHERE NOT datistemplate AND datallowconn ORDER BY datname");
        var names = new List<string>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            names.Add(reader.GetString(0));
        }

        return names;
    }

    public override async Task<DatabaseBackupResult> BackupAsync(DatabaseSourceOptions source, string databaseName, string workingDirectory, CancellationToken cancellationToken = default)
    {
        // pg_dump writes straight to the --file path, so its folder is made to exist first.
        Directory.CreateDirectory(workingDirectory);
        var path = Path.Combine(workingDirectory, DatabaseToolProcess.BuildFileName(databaseName, ".sql"));
        var connection = source.Connection;
        string[] arguments =
        [
            "--host", HostOrLocal(source),
            "--port", (connection.Port is > 0 ? connection.Port.Value : 5432).ToString(),
            "--username", connection.UserName,
            "--no-password",
            "--format=plain",
            "--file", path,
            "--dbname", databaseName,
        ];
        var environment = new Dictionary<string, string?>
        {
            ["PGPASSWORD"] = connection.Password,
            ["PGSSLMODE"] = SslMode(source),
            ["PGCONNECT_TIMEOUT"] = ConnectTimeoutSeconds(source).ToString(),
        };
        await DatabaseToolProcess.RunAsync("pg_dump", arguments, environment, source.BackupCommandTimeoutSeconds, cancellationToken).ConfigureAwait(false);
        return DatabaseToolProcess.Result(path, source, databaseName);
    }

    /// <summary>
    /// Maps the two flags to a libpq mode: encryption off gives prefer, encryption with a trusted
    /// certificate gives require, and encryption without that trust gives verify-full, which also
    /// checks the certificate and host name.
    /// </summary>
    private static string SslMode(DatabaseSourceOptions source)
        => !source.Connection.EncryptConnection ? "prefer" : source.Connection.TrustServerCertificate ? "require" : "verify-full";
}
