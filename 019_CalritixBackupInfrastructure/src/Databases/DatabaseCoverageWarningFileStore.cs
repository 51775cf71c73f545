/*
 * Keeps the coverage warning state in one JSON file whose path is fixed at construction, and
 * leaves reading and writing to JsonFile. TryRead passes on JsonFile.TryRead's nullable result,
 * and Save rejects a null state before writing.
 */
using Calritix.Backup.Application.Databases;
using Calritix.Backup.Infrastructure.Persistence;

namespace Calritix.Backup.Infrastructure.Databases;

/// <summary>database-coverage.json: written by the service's daily check, read by the UI dashboard.</summary>
public sealed class DatabaseCoverageWarningFileStore : IDatabaseCoverageWarningStore
{
    private readonly string filePath;

    public DatabaseCoverageWarningFileStore(string filePath)
    {
        this.filePath = filePath;
    }

    public DatabaseCoverageWarningState? TryRead() => JsonFile.TryRead<DatabaseCoverageWarningState>(filePath);

    public void Save(DatabaseCoverageWarningState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        JsonFile.Write(filePath, state);
    }
}
