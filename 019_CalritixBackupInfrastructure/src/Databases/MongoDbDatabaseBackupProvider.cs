/*
 * Lists MongoDB databases through the driver and backs up one database by running mongodump into a
 * single archive file in the working directory. Listing and backup share the host, the port
 * (default 27017), the TLS choices and credentials checked against the admin database. Listing
 * returns the full server list, which the base class narrows to the configured names.
 */
using Calritix.Backup.Application.Databases.Operations;
using Calritix.Backup.Shared.Databases;
using MongoDB.Driver;

namespace Calritix.Backup.Infrastructure.Databases;

/// <summary>MongoDB: lists with the driver, backs up one database with mongodump --archive; the password goes in its --config file.</summary>
public sealed class MongoDbDatabaseBackupProvider : DatabaseBackupProviderBase
{
    public override DatabaseProviderKind Kind => DatabaseProviderKind.MongoDb;

    protected override async Task<IReadOnlyList<string>> ListServerDatabasesAsync(DatabaseSourceOptions source, CancellationToken cancellationToken)
    {
        var connection = source.Connection;
        // Both timeouts use the clamped connect timeout, so an unreachable server fails within
        // seconds instead of after the driver's own server selection wait.
        var settings = new MongoClientSettings
        {
            Server = new MongoServerAddress(HostOrLocal(source), Port(source)),
            UseTls = connection.EncryptConnection,
            AllowInsecureTls = connection.TrustServerCertificate,
            ConnectTimeout = TimeSpan.FromSeconds(ConnectTimeoutSeconds(source)),
            ServerSelectionTimeout = TimeSpan.FromSeconds(ConnectTimeoutSeconds(source)),
        };
        // Without a user name no credential is set and the connection is unauthenticated.
        if (!string.IsNullOrEmpty(connection.UserName))
        {
            settings.Credential = MongoCredential.CreateCredential("admin", connection.UserName, connection.Password);
        }

        using var client = new MongoClient(settings);
        using var cursor = await client.ListDatabaseNamesAsync(cancellationToken).ConfigureAwait(false);
        return await cursor.ToListAsync(cancellationToken).ConfigureAwait(false);
    }

    public override async Task<DatabaseBackupResult> BackupAsync(DatabaseSourceOptions source, string databaseName, string workingDirectory, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(workingDirectory);
        var connection = source.Connection;
        var path = Path.Combine(workingDirectory, DatabaseToolProcess.BuildFileName(databaseName, ".archive"));
        var arguments = new List<string> { "--host", HostOrLocal(source), "--port", Port(source).ToString(), "--db", databaseName, $"--archive={path}" };
        string? configFile = null;
        if (!string.IsNullOrEmpty(connection.UserName))
        {
            arguments.AddRange(["--username", connection.UserName, "--authenticationDatabase", "admin"]);
            // The password is escaped for a double-quoted YAML string, backslashes first so that
            // added backslashes are not doubled again: the password a"b is written as "a\"b".
            configFile = DatabaseToolProcess.WriteSecretFile(workingDirectory, ".yaml", $"password: \"{connection.Password.Replace("\\", "\\\\").Replace("\"", "\\\"")}\"\n");
            arguments.Add($"--config={configFile}");
        }

        // --tlsInsecure is only added together with --tls, matching UseTls and AllowInsecureTls in
        // the listing settings.
        if (connection.EncryptConnection)
        {
            arguments.Add("--tls");
            if (connection.TrustServerCertificate)
            {
                arguments.Add("--tlsInsecure");
            }
        }

        try
        {
            // No standardOutputPath is given, because --archive makes mongodump write the file
            // itself.
            await DatabaseToolProcess.RunAsync("mongodump", arguments, null, source.BackupCommandTimeoutSeconds, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            DatabaseToolProcess.DeleteQuietly(configFile);
        }

        return DatabaseToolProcess.Result(path, source, databaseName);
    }

    /// <summary>
    /// A missing, zero or negative port falls back to 27017.
    /// </summary>
    private static int Port(DatabaseSourceOptions source) => source.Connection.Port is > 0 ? source.Connection.Port.Value : 27017;
}
