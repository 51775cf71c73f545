/*
 * Checks the JSON-lines run history store. Recent items are ordered by start time rather than
 * append order, and a record cut off mid-line is skipped instead of failing the read. Job id
 * search ignores case, and text search matches the run message.
 */
using Calritix.Backup.Application.History;
using Calritix.Backup.Infrastructure.History;
using Calritix.Backup.Shared.Backup;
using Calritix.Backup.Shared.History;

namespace Calritix.Backup.Tests;

public sealed class HistoryStoreTests
{
    [Fact]
    public async Task Recent_is_newest_first_and_skips_a_damaged_line()
    {
        using var temp = new TempDirectory();
        var path = temp.Combine("history.jsonl");
        var store = new BackupRunHistoryFileStore(path);
        var start = new DateTimeOffset(2026, 1, 1, 2, 0, 0, TimeSpan.Zero);
        await store.AppendAsync(new BackupRunHistoryItem("run-1", BackupRunStatus.Succeeded, start, start.AddMinutes(5), "ok", JobId: "job-a"));
        await store.AppendAsync(new BackupRunHistoryItem("run-3", BackupRunStatus.Failed, start.AddDays(2), null, "hata", JobId: "job-b"));
        // Appends half a JSON record ending in its own newline, so the next append starts on a
        // fresh line after the damaged one.
        File.AppendAllText(path, "{\"runId\":\"half\n");
        // An interrupted run is recorded later but started earlier.
        await store.AppendAsync(new BackupRunHistoryItem("run-2", BackupRunStatus.Interrupted, start.AddDays(1), null, "kesildi", JobId: "job-a"));

        // With a limit of 2, run-3 and run-2 have the latest start times, even though run-2 was
        // appended last.
        var recent = await store.GetRecentAsync(2);
        // Searching for "JOB-A" in upper case still finds the runs stored with "job-a".
        var jobA = await store.SearchAsync(new BackupRunHistoryQuery(JobId: "JOB-A"));

        Assert.Equal(["run-3", "run-2"], recent.Select(item => item.RunId));
        Assert.Equal(["run-2", "run-1"], jobA.Select(item => item.RunId));
        // The failed run was appended without target results and must come back with an empty list
        // rather than null.
        Assert.Empty(Assert.Single(await store.SearchAsync(new BackupRunHistoryQuery(Text: "hata"))).TargetResults);
    }
}
