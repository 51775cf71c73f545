/*
 * Describes how configured database sources are compared with the databases their servers hold,
 * and how single databases are listed and backed up. A coverage check gives, for each source, the
 * server's database names and the selected names the server lacks. The warning state keeps
 * missing-database warnings with the jobs they affect, notices of new databases, each source's
 * name snapshot and the time of the check. The resolver picks a provider by its kind, and that
 * provider then lists or backs up databases.
 */
using Calritix.Backup.Shared.Databases;

namespace Calritix.Backup.Application.Databases;

public sealed record DatabaseCoverageCheckResult(
    string SourceId,
    string SourceName,
    IReadOnlyList<string> ServerDatabaseNames,
    IReadOnlyList<string> MissingSelectedDatabaseNames);

public interface IDatabaseCoverageChecker
{
    Task<IReadOnlyList<DatabaseCoverageCheckResult>> CheckAllAsync(CancellationToken cancellationToken = default);
}

public sealed record MissingDatabaseWarning(
    string SourceId,
    string SourceName,
    IReadOnlyList<string> MissingDatabaseNames,
    IReadOnlyList<string> AffectedJobNames);

public sealed record NewDatabaseNotice(string SourceId, string SourceName, IReadOnlyList<string> NewDatabaseNames);

/// <summary>
/// Database names seen on one source's server, stored inside the warning state next to the check
/// time.
/// </summary>
public sealed record DatabaseSourceSnapshot(string SourceId, IReadOnlyList<string> ServerDatabaseNames);

public sealed record DatabaseCoverageWarningState(
    IReadOnlyList<MissingDatabaseWarning> MissingWarnings,
    IReadOnlyList<NewDatabaseNotice> NewDatabaseNotices,
    IReadOnlyList<DatabaseSourceSnapshot> SourceSnapshots,
    DateTimeOffset LastCheckedUtc);

/// <summary>The last coverage check, in a file the service writes and the UI reads.</summary>
public interface IDatabaseCoverageWarningStore
{
    DatabaseCoverageWarningState? TryRead();

    void Save(DatabaseCoverageWarningState state);
}

/// <summary>
/// Read Succeeded before trusting Databases, since an empty list by itself does not show whether
/// the listing worked.
/// </summary>
public sealed record DatabaseListResult(bool Succeeded, IReadOnlyList<string> Databases, string? Message);

public interface IDatabaseBackupProvider
{
    DatabaseProviderKind Kind { get; }

    Task<DatabaseListResult> ListDatabasesAsync(DatabaseSourceOptions source, CancellationToken cancellationToken = default);

    /// <summary>Writes a backup of one database into the working directory and returns the file.</summary>
    Task<Operations.DatabaseBackupResult> BackupAsync(DatabaseSourceOptions source, string databaseName, string workingDirectory, CancellationToken cancellationToken = default);
}

public interface IDatabaseProviderResolver
{
    IDatabaseBackupProvider Resolve(DatabaseProviderKind provider);
}
