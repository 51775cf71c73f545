using Calritix.Backup.Infrastructure.Persistence;
using Calritix.Backup.Shared.Backup;

namespace Calritix.Backup.Infrastructure.Backup;

/// <summary>Last manifest of each job's file source (file-chains.json), the base of its next incremental.</summary>
public sealed class FileBackupChainStateStore
{
    private readonly string filePath;
    /// <summary>
    /// The lock serialises the read-modify-write of the whole file, but only within this instance.
    /// </summary>
    private readonly object sync = new();

    public FileBackupChainStateStore(string filePath)
    {
        this.filePath = filePath;
    }

    public FileBackupChainState? Find(string jobId, string sourceId)
    {
        lock (sync)
        {
            return Read().GetValueOrDefault(Key(jobId, sourceId));
        }
    }

    public void Save(string jobId, string sourceId, FileBackupChainState state)
    {
        lock (sync)
        {
            var states = Read();
            states[Key(jobId, sourceId)] = state;
            JsonFile.Write(filePath, states);
        }
    }

    /// <summary>
    /// Keys compare ignoring case. When TryRead yields nothing, the map starts empty.
    /// </summary>
    private Dictionary<string, FileBackupChainState> Read()
        => JsonFile.TryRead<Dictionary<string, FileBackupChainState>>(filePath) is { } states
            ? new Dictionary<string, FileBackupChainState>(states, StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, FileBackupChainState>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The key is "jobId|sourceId", giving one chain per file source per job.
    /// </summary>
    private static string Key(string jobId, string sourceId) => jobId + "|" + sourceId;
}

/// <summary>IncrementalsSinceFull counts the incrementals written after the chain's full archive.</summary>
public sealed record FileBackupChainState(FileBackupChainManifest LastManifest, int IncrementalsSinceFull);
