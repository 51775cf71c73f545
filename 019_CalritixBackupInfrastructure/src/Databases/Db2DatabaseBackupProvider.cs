using Calritix.Backup.Application.Databases.Operations;
using Calritix.Backup.Shared.Databases;

namespace Calritix.Backup.Infrastructure.Databases;

/// <summary>
/// IBM Db2 through its command line processor (db2; exit codes 1 and 2 are warnings), as the IBM .NET package does not load on
/// every processor: the database name is the alias catalogued on this machine's Db2 client. The
/// statements, with the password, go in a script file run with "db2 -tf". BACKUP DATABASE ...
/// ONLINE writes the image into the shared backup folder (or the run's folder for a local server).
/// </summary>
public sealed class Db2DatabaseBackupProvider : DatabaseBackupProviderBase
{
    public override DatabaseProviderKind Kind => DatabaseProviderKind.Db2;

    protected override async Task<IReadOnlyList<string>> ListServerDatabasesAsync(DatabaseSourceOptions source, CancellationToken cancellationToken)
    {
        var names = new List<string>();
        foreach (var database in source.Connection.DatabaseNames)
        {
            await RunScriptAsync(Path.GetTempPath(), $"CONNECT TO {database} USER {source.Connection.UserName} USING {Quote(source.Connection.Password)};\nCONNECT RESET;\n", ConnectTimeoutSeconds(source) * 2, cancellationToken).ConfigureAwait(false);
            names.Add(database);
        }

        return names;
    }

    public override async Task<DatabaseBackupResult> BackupAsync(DatabaseSourceOptions source, string databaseName, string workingDirectory, CancellationToken cancellationToken = default)
    {
        var folder = string.IsNullOrWhiteSpace(source.SharedBackupPath) ? workingDirectory : source.SharedBackupPath.Trim();
        Directory.CreateDirectory(workingDirectory);
        var startedUtc = DateTime.UtcNow.AddSeconds(-1);
        await RunScriptAsync(
            workingDirectory,
            $"BACKUP DATABASE {databaseName} USER {source.Connection.UserName} USING {Quote(source.Connection.Password)} ONLINE TO \"{folder}\" COMPRESS WITHOUT PROMPTING;\n",
            source.BackupCommandTimeoutSeconds,
            cancellationToken).ConfigureAwait(false);

        // The image is named <ALIAS>.0.<instance>.DBPART000.<timestamp>.001 by the server.
        var image = new DirectoryInfo(folder).EnumerateFiles(databaseName.ToUpperInvariant() + ".*")
            .Where(file => file.LastWriteTimeUtc >= startedUtc)
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .FirstOrDefault()
            ?? throw new FileNotFoundException("Db2 yedek imajı paylaşılan yedek klasöründe bulunamadı.", folder);
        return DatabaseToolProcess.Result(DatabaseToolProcess.MoveInto(image.FullName, workingDirectory), source, databaseName);
    }

    /// <summary>The CLP takes a password with special characters in single quotes.</summary>
    private static string Quote(string password) => "'" + password.Replace("'", "''") + "'";

    private static async Task RunScriptAsync(string directory, string script, int timeoutSeconds, CancellationToken cancellationToken)
    {
        var scriptFile = DatabaseToolProcess.WriteSecretFile(directory, ".db2", script);
        try
        {
            await DatabaseToolProcess.RunAsync("db2", ["-tf", scriptFile], null, timeoutSeconds, cancellationToken, highestSuccessExitCode: 2).ConfigureAwait(false);
        }
        finally
        {
            DatabaseToolProcess.DeleteQuietly(scriptFile);
        }
    }
}
