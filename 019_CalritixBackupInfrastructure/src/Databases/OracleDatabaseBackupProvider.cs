/*
 * Backs up an Oracle service by running a full Data Pump export and then collecting the dump file.
 * Listing only probes the configured service names: each one is opened in turn and kept if the
 * connection succeeds, so one unreachable service makes the whole listing throw. BackupAsync first
 * settles the folder the dump will be read from. It then writes a parameter file with the
 * credentials, runs expdp against it, removes that file, and passes the dump's path in that folder
 * to MoveInto and Result. Both paths reach the server through the same EasyConnect descriptor.
 */
using Calritix.Backup.Application.Databases.Operations;
using Calritix.Backup.Shared.Databases;
using Oracle.ManagedDataAccess.Client;

namespace Calritix.Backup.Infrastructure.Databases;

/// <summary>
/// Oracle: the database name is the service name. Data Pump (expdp, full export) writes the dump
/// into the server's DATA_PUMP_DIR; the service reads it from the source's shared backup folder
/// (or from that directory's own path when the server is on this machine). The credentials go in
/// the parameter file.
/// </summary>
public sealed class OracleDatabaseBackupProvider : DatabaseBackupProviderBase
{
    public override DatabaseProviderKind Kind => DatabaseProviderKind.Oracle;

    protected override async Task<IReadOnlyList<string>> ListServerDatabasesAsync(DatabaseSourceOptions source, CancellationToken cancellationToken)
    {
        var names = new List<string>();
        foreach (var service in source.Connection.DatabaseNames)
        {
            await using var connection = new OracleConnection(BuildConnectionString(source, service));
            // Opening the connection is the whole check; no query runs, and the name is added
            // exactly as configured.
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            names.Add(service);
        }

        return names;
    }

    public override async Task<DatabaseBackupResult> BackupAsync(DatabaseSourceOptions source, string databaseName, string workingDirectory, CancellationToken cancellationToken = default)
    {
        var folder = source.SharedBackupPath?.Trim();
        // With no shared folder configured, the dump location is read from the server's own
        // DATA_PUMP_DIR row in all_directories; a missing row yields null and the throw below
        // fires.
        if (string.IsNullOrEmpty(folder))
        {
            await using var connection = new OracleConnection(BuildConnectionString(source, databaseName));
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var command = new OracleCommand("SELECT directory_path FROM all_directories WHERE directory_name = :name", connection);
            command.Parameters.Add(new OracleParameter("name", "DATA_PUMP_DIR"));
            folder = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) as string
                     ?? throw new InvalidOperationException("DATA_PUMP_DIR dizini bulunamadı; kaynağa paylaşılan yedek klasörünü girin.");
        }

        var fileName = DatabaseToolProcess.BuildFileName(databaseName, ".dmp");
        var credentials = source.Connection;
        var parameters =
            $"userid='{credentials.UserName}/\"{credentials.Password}\"@{EasyConnect(source, databaseName)}'\n" +
            $"full=y\ndirectory=DATA_PUMP_DIR\ndumpfile={fileName}\nlogfile={Path.ChangeExtension(fileName, ".log")}\n";
        var parameterFile = DatabaseToolProcess.WriteSecretFile(workingDirectory, ".par", parameters);
        try
        {
            await DatabaseToolProcess.RunAsync("expdp", [$"parfile={parameterFile}"], null, source.BackupCommandTimeoutSeconds, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Runs in finally so the parameter file, which holds the password, is removed whether
            // expdp succeeds, fails or is cancelled.
            DatabaseToolProcess.DeleteQuietly(parameterFile);
        }

        // A folder containing any backslash is joined with one, so D:\dpdump\ is trimmed to
        // D:\dpdump and joined with a backslash, while /u01/dpdump is joined with a forward slash.
        var separator = folder.Contains('\\') ? "\\" : "/";
        return DatabaseToolProcess.Result(DatabaseToolProcess.MoveInto(folder.TrimEnd('\\', '/') + separator + fileName, workingDirectory), source, databaseName);
    }

    /// <summary>
    /// Builds an EZConnect descriptor whose port falls back to 1521 when unset or not positive, so
    /// host db1, no port and service ORCLPDB give //db1:1521/ORCLPDB.
    /// </summary>
    private static string EasyConnect(DatabaseSourceOptions source, string service)
        => $"//{HostOrLocal(source)}:{(source.Connection.Port is > 0 ? source.Connection.Port.Value : 1521)}/{service}";

    /// <summary>
    /// Pooling is off, so each probe or directory query opens and closes its own session.
    /// </summary>
    private static string BuildConnectionString(DatabaseSourceOptions source, string service) => new OracleConnectionStringBuilder
    {
        UserID = source.Connection.UserName,
        Password = source.Connection.Password,
        DataSource = EasyConnect(source, service),
        ConnectionTimeout = ConnectTimeoutSeconds(source),
        Pooling = false,
    }.ConnectionString;
}
