/*
 * Backs up Firebird databases. Listing only confirms that each configured database opens with the
 * source's credentials. Backup runs gbak against host/port:database and writes a .fbk file into
 * the working directory. User and password reach gbak through environment variables, not
 * arguments.
 */
using Calritix.Backup.Application.Databases.Operations;
using Calritix.Backup.Shared.Databases;
using FirebirdSql.Data.FirebirdClient;

namespace Calritix.Backup.Infrastructure.Databases;

/// <summary>Firebird: the database name is the server's path or alias; gbak -b streams the backup here, the password in ISC_PASSWORD.</summary>
public sealed class FirebirdDatabaseBackupProvider : DatabaseBackupProviderBase
{
    public override DatabaseProviderKind Kind => DatabaseProviderKind.Firebird;

    /// <summary>
    /// Each configured name is confirmed by opening a connection. The first failure throws, and the
    /// base class then reports the whole source as unsuccessful with no names.
    /// </summary>
    protected override async Task<IReadOnlyList<string>> ListServerDatabasesAsync(DatabaseSourceOptions source, CancellationToken cancellationToken)
    {
        var names = new List<string>();
        foreach (var database in source.Connection.DatabaseNames)
        {
            // Pooling is off, so each probe makes a real connection and leaves no pooled
            // connection open afterwards.
            var builder = new FbConnectionStringBuilder
            {
                DataSource = HostOrLocal(source),
                Port = Port(source),
                Database = database,
                UserID = source.Connection.UserName,
                Password = source.Connection.Password,
                ConnectionTimeout = ConnectTimeoutSeconds(source),
                Pooling = false,
            };
            await using var connection = new FbConnection(builder.ConnectionString);
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            names.Add(database);
        }

        return names;
    }

    public override async Task<DatabaseBackupResult> BackupAsync(DatabaseSourceOptions source, string databaseName, string workingDirectory, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(workingDirectory);
        // Only the file name without directory or extension is kept: /data/shop.fdb gives
        // shop_<stamp>.fbk.
        var path = Path.Combine(workingDirectory, DatabaseToolProcess.BuildFileName(Path.GetFileNameWithoutExtension(databaseName), ".fbk"));
        var environment = new Dictionary<string, string?>
        {
            ["ISC_USER"] = source.Connection.UserName,
            ["ISC_PASSWORD"] = source.Connection.Password,
        };
        // -b means backup and -g skips garbage collection during the backup. The server address
        // uses Firebird's host/port:database form.
        await DatabaseToolProcess.RunAsync(
            "gbak",
            ["-b", "-g", $"{HostOrLocal(source)}/{Port(source)}:{databaseName}", path],
            environment,
            source.BackupCommandTimeoutSeconds,
            cancellationToken).ConfigureAwait(false);
        return DatabaseToolProcess.Result(path, source, databaseName);
    }

    /// <summary>
    /// A missing, zero or negative port falls back to Firebird's default, 3050.
    /// </summary>
    private static int Port(DatabaseSourceOptions source) => source.Connection.Port is > 0 ? source.Connection.Port.Value : 3050;
}
