using Calritix.Backup.Application.Backup;
using Calritix.Backup.Infrastructure.Persistence;

namespace Calritix.Backup.Infrastructure.Backup;

/// <summary>One checkpoint per job in resumable-runs.json.</summary>
public sealed class ResumableRunStateFileStore : IResumableRunStateStore
{
    private readonly string filePath;
    private readonly SemaphoreSlim gate = new(1, 1);

    public ResumableRunStateFileStore(string filePath)
    {
        this.filePath = filePath;
    }

    public async Task<ResumableRunState?> FindAsync(string jobId, CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return Read().FirstOrDefault(state => SameJob(state, jobId));
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task SaveAsync(ResumableRunState state, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(state);
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var states = Read();
            states.RemoveAll(existing => SameJob(existing, state.JobId));
            states.Add(state);
            JsonFile.Write(filePath, states);
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task RemoveAsync(string jobId, CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var states = Read();
            if (states.RemoveAll(existing => SameJob(existing, jobId)) > 0)
            {
                JsonFile.Write(filePath, states);
            }
        }
        finally
        {
            gate.Release();
        }
    }

    private List<ResumableRunState> Read() => JsonFile.TryRead<List<ResumableRunState>>(filePath) ?? [];

    private static bool SameJob(ResumableRunState state, string jobId) => string.Equals(state.JobId, jobId, StringComparison.OrdinalIgnoreCase);
}
