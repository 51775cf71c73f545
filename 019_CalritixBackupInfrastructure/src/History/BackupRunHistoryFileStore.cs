/*
 * Keeps the backup run history in a JSON Lines file: one serialized run per line, added at the end
 * and read back in full on every query. A single semaphore serializes appends, replacements and
 * reads within this instance. Queries read everything, sort it newest first and then filter.
 * ReplaceAsync is the only path that rewrites the file, and it rewrites all of it.
 */
using System.Text;
using System.Text.Json;
using Calritix.Backup.Application.History;
using Calritix.Backup.Infrastructure.Persistence;
using Calritix.Backup.Shared.History;

namespace Calritix.Backup.Infrastructure.History;

/// <summary>
/// Run history as one JSON object per line (history.jsonl); appending never rewrites earlier
/// entries, and a damaged line is skipped on reading.
/// </summary>
public sealed class BackupRunHistoryFileStore : IBackupRunHistoryStore
{
    /// <summary>
    /// Turning indentation off is what keeps each item on one line; every other setting is copied
    /// from JsonFile.Options.
    /// </summary>
    private static readonly JsonSerializerOptions LineOptions = new(JsonFile.Options) { WriteIndented = false };
    private readonly string filePath;
    /// <summary>
    /// Guards only this instance; another store object or process using the same file is not
    /// coordinated.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    public BackupRunHistoryFileStore(string filePath)
    {
        this.filePath = filePath;
    }

    public async Task AppendAsync(BackupRunHistoryItem item, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Serialized before taking the gate, so the lock covers only the file write.
        var line = JsonSerializer.Serialize(item, LineOptions) + "\n";
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The folder is created on every append, so a missing directory is not an error.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath))!);
            await File.AppendAllTextAsync(filePath, line, Encoding.UTF8, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// A negative count returns nothing.
    /// </summary>
    public async Task<IReadOnlyList<BackupRunHistoryItem>> GetRecentAsync(int count, CancellationToken cancellationToken = default)
        => (await ReadNewestFirstAsync(cancellationToken).ConfigureAwait(false)).Take(Math.Max(0, count)).ToList();

    /// <summary>
    /// Filters run after the newest-first sort and combine with AND; Text is trimmed and matched
    /// ignoring case against job name, message, database name, run id and each target's target and
    /// source names.
    /// </summary>
    public async Task<IReadOnlyList<BackupRunHistoryItem>> SearchAsync(BackupRunHistoryQuery query, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        var items = await ReadNewestFirstAsync(cancellationToken).ConfigureAwait(false);
        return items
            .Where(item => query.JobId is null || string.Equals(item.JobId, query.JobId, StringComparison.OrdinalIgnoreCase))
            .Where(item => query.Status is null || item.Status == query.Status)
            .Where(item => query.StartedAfter is null || item.StartedAt >= query.StartedAfter)
            .Where(item => query.StartedBefore is null || item.StartedAt <= query.StartedBefore)
            .Where(item => string.IsNullOrWhiteSpace(query.Text) || Matches(item, query.Text.Trim()))
            .Take(Math.Max(0, query.Take))
            .ToList();
    }

    public async Task<bool> ReplaceAsync(BackupRunHistoryItem item, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(item);
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Read under the same gate as the write, so no append can land between reading and
            // rewriting.
            var items = await ReadAllAsync(cancellationToken).ConfigureAwait(false);
            // Only the first run with that id is replaced; false means nothing was written.
            var index = items.FindIndex(existing => string.Equals(existing.RunId, item.RunId, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                return false;
            }

            items[index] = item;
            // The whole file is rebuilt from the parsed items, so lines that failed to parse are
            // not written back.
            var text = string.Concat(items.Select(existing => JsonSerializer.Serialize(existing, LineOptions) + "\n"));
            JsonFile.WriteAllBytes(filePath, Encoding.UTF8.GetBytes(text));
            return true;
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task<List<BackupRunHistoryItem>> ReadNewestFirstAsync(CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var items = await ReadAllAsync(cancellationToken).ConfigureAwait(false);
            // Reversed first so that, among equal start times, the later append comes first.
            items.Reverse();
            // OrderByDescending is stable, so runs A then B appended with the same StartedAt come
            // out B, A.
            return items.OrderByDescending(item => item.StartedAt).ToList();
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task<List<BackupRunHistoryItem>> ReadAllAsync(CancellationToken cancellationToken)
    {
        var items = new List<BackupRunHistoryItem>();
        // A missing file reads as an empty history rather than an error.
        if (!File.Exists(filePath))
        {
            return items;
        }

        foreach (var line in await File.ReadAllLinesAsync(filePath, cancellationToken).ConfigureAwait(false))
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            try
            {
                // A line holding the JSON literal null deserializes to null and is skipped.
                if (JsonSerializer.Deserialize<BackupRunHistoryItem>(line, LineOptions) is { } item)
                {
                    items.Add(item);
                }
            }
            catch (JsonException)
            {
                // A half-written last line (power loss) must not hide the rest of the history.
            }
        }

        return items;
    }

    private static bool Matches(BackupRunHistoryItem item, string text)
        => Contains(item.JobName, text)
           || Contains(item.Message, text)
           || Contains(item.DatabaseName, text)
           || Contains(item.RunId, text)
           || item.TargetResults.Any(target => Contains(target.TargetName, text) || Contains(target.SourceName, text));

    /// <summary>
    /// A null field never matches.
    /// </summary>
    private static bool Contains(string? value, string text) => value?.Contains(text, StringComparison.OrdinalIgnoreCase) == true;
}
