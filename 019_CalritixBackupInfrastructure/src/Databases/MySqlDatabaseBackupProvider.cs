/*
 * Backs up MySQL-family servers. MySqlDatabaseBackupProvider lists over a direct MySqlConnector
 * connection and dumps with mysqldump, passing connection details and credentials in a temporary
 * option file. MyCnfDatabaseBackupProvider reuses that dump path and overrides DefaultsOption,
 * BuildOptionFile and ListServerDatabasesAsync, so both the backup and listing read its own option
 * file. Each option file is written with WriteSecretFile and deleted in a finally block after the
 * tool exits. The base provider lists every non-system schema, while the MyCnf provider restores
 * the base class's narrowing to configured names.
 */
using System.Text;
using Calritix.Backup.Application.Databases.Operations;
using Calritix.Backup.Shared.Databases;
using MySqlConnector;

namespace Calritix.Backup.Infrastructure.Databases;

/// <summary>
/// MySQL / MariaDB: lists with MySqlConnector, backs up with mysqldump. The credentials go in an
/// option file of the run (--defaults-file), so no other option file changes the connection.
/// </summary>
public class MySqlDatabaseBackupProvider : DatabaseBackupProviderBase
{
    /// <summary>
    /// System schemas hidden from the listing; they are matched ignoring case.
    /// </summary>
    private static readonly string[] VirtualSchemas = ["information_schema", "performance_schema", "sys"];

    public override DatabaseProviderKind Kind => DatabaseProviderKind.MySql;

    /// <summary>
    /// Turned off so listing shows every user database on the server, not just the configured ones.
    /// </summary>
    protected override bool ListsProbedDatabasesOnly => false;

    /// <summary>The mysqldump/mysql option that reads the option file of the run.</summary>
    protected virtual string DefaultsOption => "--defaults-file";

    protected override async Task<IReadOnlyList<string>> ListServerDatabasesAsync(DatabaseSourceOptions source, CancellationToken cancellationToken)
    {
        var connection = source.Connection;
        // SSL mapping: no encryption gives Preferred (TLS if the server offers it), encryption
        // with a trusted certificate gives Required, and otherwise VerifyFull checks both
        // certificate and host name.
        var builder = new MySqlConnectionStringBuilder
        {
            Server = HostOrLocal(source),
            Port = (uint)(connection.Port is > 0 ? connection.Port.Value : 3306),
            UserID = connection.UserName,
            Password = connection.Password,
            SslMode = !connection.EncryptConnection ? MySqlSslMode.Preferred : connection.TrustServerCertificate ? MySqlSslMode.Required : MySqlSslMode.VerifyFull,
            ConnectionTimeout = (uint)ConnectTimeoutSeconds(source),
            Pooling = false,
        };
        await using var mySqlConnection = new MySqlConnection(builder.ConnectionString);
        await mySqlConnection.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = new MySqlCommand("SHOW DATABASES", mySqlConnection);
        var names = new List<string>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            names.Add(reader.GetString(0));
        }

        return names.Where(name => !VirtualSchemas.Contains(name, StringComparer.OrdinalIgnoreCase)).ToList();
    }

    public override async Task<DatabaseBackupResult> BackupAsync(DatabaseSourceOptions source, string databaseName, string workingDirectory, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(workingDirectory);
        var path = Path.Combine(workingDirectory, DatabaseToolProcess.BuildFileName(databaseName, ".sql"));
        var optionFile = DatabaseToolProcess.WriteSecretFile(workingDirectory, ".cnf", BuildOptionFile(source));
        try
        {
            // mysqldump requires the defaults option to come first. --single-transaction dumps
            // transactional tables from one consistent snapshot, --routines and --events add
            // stored procedures and scheduled events, and --result-file writes the dump directly.
            string[] arguments =
            [
                $"{DefaultsOption}={optionFile}",
                "--single-transaction",
                "--routines",
                "--events",
                $"--result-file={path}",
                databaseName,
            ];
            await DatabaseToolProcess.RunAsync("mysqldump", arguments, null, source.BackupCommandTimeoutSeconds, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            DatabaseToolProcess.DeleteQuietly(optionFile);
        }

        return DatabaseToolProcess.Result(path, source, databaseName);
    }

    /// <summary>The [client] group of the run's option file; the ssl lines are "loose-" so MySQL and MariaDB clients both accept them.</summary>
    protected virtual string BuildOptionFile(DatabaseSourceOptions source)
    {
        var connection = source.Connection;
        var builder = new StringBuilder("[client]\n");
        builder.Append("host=").Append(HostOrLocal(source)).Append('\n');
        builder.Append("port=").Append(connection.Port is > 0 ? connection.Port.Value : 3306).Append('\n');
        // protocol=tcp prevents a host of localhost from being taken as a local socket connection.
        builder.Append("protocol=tcp\n");
        AppendCredentialsAndSsl(builder, source);
        return builder.ToString();
    }

    protected static void AppendCredentialsAndSsl(StringBuilder builder, DatabaseSourceOptions source)
    {
        var connection = source.Connection;
        // Empty user names and passwords are left out, so the client's defaults, or for MyCnf the
        // included file, supply them.
        if (!string.IsNullOrEmpty(connection.UserName))
        {
            builder.Append("user=").Append(Quote(connection.UserName)).Append('\n');
        }

        if (!string.IsNullOrEmpty(connection.Password))
        {
            builder.Append("password=").Append(Quote(connection.Password)).Append('\n');
        }

        if (connection.EncryptConnection)
        {
            var verify = !connection.TrustServerCertificate;
            // Example: encryption on with TrustServerCertificate false writes VERIFY_IDENTITY and
            // verify-server-cert=1; with true it writes REQUIRED and 0.
            builder.Append("loose-ssl=1\n");
            builder.Append("loose-ssl-mode=").Append(verify ? "VERIFY_IDENTITY" : "REQUIRED").Append('\n');
            builder.Append("loose-ssl-verify-server-cert=").Append(verify ? '1' : '0').Append('\n');
        }
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped, so the value ab"c is written as "ab\"c".
    /// </summary>
    private static string Quote(string value) => "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
}

/// <summary>
/// MySQL with option files: the source's host field names its option file (my.cnf) when it is a
/// file, and the client's usual option files are read as well (--defaults-extra-file); the user
/// name and password entered in the source, where given, override those of the file. Listing
/// goes through the mysql client so it reads the same files.
/// </summary>
public sealed class MyCnfDatabaseBackupProvider : MySqlDatabaseBackupProvider
{
    public override DatabaseProviderKind Kind => DatabaseProviderKind.MyCnf;

    /// <summary>
    /// Turned back on, so listing keeps only the configured names that the server reports.
    /// </summary>
    protected override bool ListsProbedDatabasesOnly => true;

    protected override string DefaultsOption => "--defaults-extra-file";

    protected override async Task<IReadOnlyList<string>> ListServerDatabasesAsync(DatabaseSourceOptions source, CancellationToken cancellationToken)
    {
        // Written to the temp folder because listing has no run working directory.
        var optionFile = DatabaseToolProcess.WriteSecretFile(Path.GetTempPath(), ".cnf", BuildOptionFile(source));
        try
        {
            // Twice the clamped connect timeout, so between 10 and 60 seconds.
            var output = await DatabaseToolProcess.RunAsync(
                "mysql",
                [$"{DefaultsOption}={optionFile}", "--batch", "--skip-column-names", "--execute", "SHOW DATABASES"],
                null,
                ConnectTimeoutSeconds(source) * 2,
                cancellationToken).ConfigureAwait(false);
            // --batch with --skip-column-names prints one name per line, and trimming also removes
            // any trailing \r. System schemas are not removed here, but the base filter drops them
            // once names are configured.
            return output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }
        finally
        {
            DatabaseToolProcess.DeleteQuietly(optionFile);
        }
    }

    protected override string BuildOptionFile(DatabaseSourceOptions source)
    {
        var connection = source.Connection;
        var host = connection.Host?.Trim() ?? string.Empty;
        var builder = new StringBuilder();
        // If the host field names an existing file, that file is included by absolute path and no
        // host= line is written, so the host comes from the file.
        var hostIsOptionFile = host.Length > 0 && File.Exists(host);
        if (hostIsOptionFile)
        {
            builder.Append("!include ").Append(Path.GetFullPath(host)).Append('\n');
        }

        // [client] comes after the !include, so the lines below are read after the included file
        // and their user and password take effect over it.
        builder.Append("[client]\n");
        if (!hostIsOptionFile && host.Length > 0)
        {
            builder.Append("host=").Append(host).Append('\n');
        }

        // Port and protocol=tcp are written only for a positive port; otherwise the included or
        // standard option files decide.
        if (connection.Port is > 0)
        {
            builder.Append("port=").Append(connection.Port.Value).Append('\n').Append("protocol=tcp\n");
        }

        AppendCredentialsAndSsl(builder, source);
        return builder.ToString();
    }
}
