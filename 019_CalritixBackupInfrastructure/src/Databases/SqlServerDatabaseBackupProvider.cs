/*
 * Backs up a SQL Server database by having the server write a .bak file itself and then collecting
 * that file into the working directory; listing reads user databases from sys.databases. Both
 * paths connect to master through BuildConnectionString. The backup connection is closed before
 * the file is moved.
 */
using Calritix.Backup.Application.Databases.Operations;
using Calritix.Backup.Shared.Databases;
using Microsoft.Data.SqlClient;

namespace Calritix.Backup.Infrastructure.Databases;

/// <summary>
/// SQL Server writes the backup itself (BACKUP DATABASE ... TO DISK) into the source's shared
/// backup folder; the service then takes the file from there into the run.
/// </summary>
public sealed class SqlServerDatabaseBackupProvider : DatabaseBackupProviderBase
{
    public override DatabaseProviderKind Kind => DatabaseProviderKind.SqlServer;

    /// <summary>
    /// False here because the names come from sys.databases rather than from the configured
    /// DatabaseNames.
    /// </summary>
    protected override bool ListsProbedDatabasesOnly => false;

    protected override async Task<IReadOnlyList<string>> ListServerDatabasesAsync(DatabaseSourceOptions source, CancellationToken cancellationToken)
    {
        await using var connection = new SqlConnection(BuildConnectionString(source));
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        // database_id above 4 leaves out the four system databases, and state 0 keeps only ONLINE
        // ones.
        await using var command = new SqlCommand("SELECT name FROM sys.databases WHERE database_id > 4 AND state = 0 ORDER BY name", connection);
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
        // The SQL Server service writes to this path, so it must be valid on the server; without a
        // shared folder the working directory is used as is.
        var folder = string.IsNullOrWhiteSpace(source.SharedBackupPath) ? workingDirectory : source.SharedBackupPath.Trim();
        // A folder containing any backslash is joined with one; otherwise a forward slash is used.
        var separator = folder.Contains('\\') ? "\\" : "/";
        var serverPath = folder.TrimEnd('\\', '/') + separator + DatabaseToolProcess.BuildFileName(databaseName, ".bak");

        await using (var connection = new SqlConnection(BuildConnectionString(source)))
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            // COPY_ONLY keeps this backup out of the server's own backup sequence, so differential
            // and log backups taken elsewhere still chain to their usual base; INIT overwrites any
            // backup sets already in the file.
            await using var command = new SqlCommand("BACKUP DATABASE @database TO DISK = @path WITH COPY_ONLY, INIT", connection)
            {
                CommandTimeout = source.BackupCommandTimeoutSeconds <= 0 ? 3600 : source.BackupCommandTimeoutSeconds,
            };
            // Both values are bound as parameters, so the database name and path are never spliced
            // into the SQL text.
            command.Parameters.AddWithValue("@database", databaseName);
            command.Parameters.AddWithValue("@path", serverPath);
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // Runs after the using block, so the connection is already closed when the file is moved.
        return DatabaseToolProcess.Result(DatabaseToolProcess.MoveInto(serverPath, workingDirectory), source, databaseName);
    }

    private static string BuildConnectionString(DatabaseSourceOptions source)
    {
        var connection = source.Connection;
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = connection.Port is > 0 ? $"{HostOrLocal(source)},{connection.Port}" : HostOrLocal(source),
            InitialCatalog = "master",
            IntegratedSecurity = connection.UseIntegratedSecurity,
            Encrypt = connection.EncryptConnection ? SqlConnectionEncryptOption.Mandatory : SqlConnectionEncryptOption.Optional,
            TrustServerCertificate = connection.TrustServerCertificate,
            ConnectTimeout = ConnectTimeoutSeconds(source),
            ApplicationName = "Chrono Backup",
        };
        // User name and password are set only for SQL authentication; with integrated security
        // they are left out.
        if (!connection.UseIntegratedSecurity)
        {
            builder.UserID = connection.UserName;
            builder.Password = connection.Password;
        }

        return builder.ConnectionString;
    }
}
