/*
 * Exercises the configuration command and query services against a real encrypted file store in a
 * temporary directory. Commands write sources, targets and jobs, and the query service reads them
 * back as summaries and details. xUnit builds a new class instance for each test, and Dispose
 * removes the directory, so ids and names never carry over from one test to the next. The Job and
 * LocalTarget helpers fill fixed defaults so each test only varies the fields it checks.
 */
using Calritix.Backup.Application.Configuration;
using Calritix.Backup.Infrastructure.Configuration;
using Calritix.Backup.Shared.Configuration;
using Calritix.Backup.Shared.Databases;
using Calritix.Backup.Shared.Scheduling;
using Calritix.Backup.Shared.Storage;

namespace Calritix.Backup.Tests;

public sealed class ConfigurationCommandServiceTests : IDisposable
{
    private readonly TempDirectory temp = new();
    private readonly BackupConfigurationFileStore store;
    private readonly BackupConfigurationCommandService commands;
    private readonly BackupConfigurationQueryService queries;

    public ConfigurationCommandServiceTests()
    {
        // The settings file and the keys directory both sit under the temp directory, so Dispose
        // cleans up both. The command and query services share this one store, so a query sees
        // each save at once.
        store = new BackupConfigurationFileStore(temp.Combine("backup-settings.enc"), temp.Combine("keys"));
        commands = new BackupConfigurationCommandService(store);
        queries = new BackupConfigurationQueryService(store);
    }

    public void Dispose() => temp.Dispose();

    [Fact]
    public async Task Job_summary_follows_its_sources_and_a_used_source_cannot_be_deleted()
    {
        // The include path is given twice, once with a trailing space. The single path asserted
        // below shows that saving trims and de-duplicates include paths.
        var fileSourceId = await commands.SaveFileSourceAsync(new SaveFileSourceRequest(null, "Belgeler", true, ["/srv/docs", "/srv/docs "], ["*.tmp"], false, true, true, false));
        // Host and port are passed separately here and come back joined as "db.local:5432" in the
        // snapshot's Server field.
        var databaseId = await commands.SaveDatabaseSourceAsync(new SaveDatabaseSourceRequest(null, "Muhasebe", true, DatabaseProviderKind.PostgreSql, "db.local", 5432, ["erp"], "postgres", "pw", false, false, false, 0, null, true, false));
        var targetId = await commands.SaveStorageTargetAsync(LocalTarget(null, "Disk"));
        var jobId = await commands.SaveBackupJobAsync(Job(null, "Gece", [databaseId], [fileSourceId], [targetId]));

        var summary = Assert.Single((await queries.GetSnapshotAsync()).Jobs);
        // One tuple compare checks six summary fields. Each count is 1 because the job names one
        // database, one file source and one target, and CanRun is true while all of them are
        // enabled.
        Assert.Equal((jobId, 1, 1, 1, true, false), (summary.Id, summary.DatabaseSourceCount, summary.FileSourceCount, summary.StorageTargetCount, summary.CanRun, summary.HasInactiveSource));
        Assert.Single((await queries.GetFileSourceAsync(fileSourceId))!.IncludePaths);
        Assert.Equal("db.local:5432", Assert.Single((await queries.GetSnapshotAsync()).DatabaseSources).Server);

        // Disabling both sources makes the job report an inactive source and refuse to run, even
        // though the job itself stays enabled.
        await commands.SetFileSourceEnabledAsync(fileSourceId, false);
        await commands.SetDatabaseSourceEnabledAsync(databaseId, false);
        summary = Assert.Single((await queries.GetSnapshotAsync()).Jobs);
        Assert.True(summary.HasInactiveSource);
        Assert.False(summary.CanRun);

        // Deleting a source that a job still names fails, and the message names that job. Deleting
        // the job first frees the source.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => commands.DeleteFileSourceAsync(fileSourceId));
        Assert.Contains("Gece", error.Message);
        await commands.DeleteBackupJobAsync(jobId);
        await commands.DeleteFileSourceAsync(fileSourceId);
        Assert.Empty((await queries.GetSnapshotAsync()).FileSources);
    }

    [Fact]
    public async Task Names_must_be_unique_and_jobs_may_only_name_existing_items()
    {
        var targetId = await commands.SaveStorageTargetAsync(LocalTarget(null, "Disk"));

        // " disk " clashes with the existing "Disk", so names are compared after trimming and
        // without regard to case.
        await Assert.ThrowsAsync<InvalidOperationException>(() => commands.SaveStorageTargetAsync(LocalTarget(null, " disk ")));
        // A job naming an unknown file source id is rejected, as is a job whose cron expression is
        // blank even when every other field is valid.
        await Assert.ThrowsAsync<InvalidOperationException>(() => commands.SaveBackupJobAsync(Job(null, "İş", [], ["missing"], [targetId])));
        await Assert.ThrowsAsync<InvalidOperationException>(() => commands.SaveBackupJobAsync(Job(null, "İş", [], [], [targetId]) with { CronExpression = " " }));
        await Assert.ThrowsAsync<InvalidOperationException>(() => commands.SetBackupJobEnabledAsync("missing", true));
        // Re-saving a target under its own id and unchanged name counts as an update, not a
        // duplicate, and returns the same id.
        Assert.Equal(targetId, await commands.SaveStorageTargetAsync(LocalTarget(targetId, "Disk")));
    }

    [Fact]
    public async Task Target_save_keeps_stored_secrets_and_platform_target_cannot_be_deleted()
    {
        // The first save supplies the client secret, refresh token and expiry. The second save of
        // the same id passes them blank or null through LocalTarget, and the detail read back must
        // still hold the first values.
        var targetId = await commands.SaveStorageTargetAsync(LocalTarget(null, "Drive") with
        {
            Provider = StorageProviderKind.GoogleDrive,
            CloudClientSecret = "secret",
            CloudRefreshToken = "refresh-1",
            CloudTokenExpiresAtUtc = DateTimeOffset.UnixEpoch,
        });
        await commands.SaveStorageTargetAsync(LocalTarget(targetId, "Drive") with { Provider = StorageProviderKind.GoogleDrive });

        var detail = await queries.GetStorageTargetAsync(targetId);
        Assert.Equal(("secret", "refresh-1", DateTimeOffset.UnixEpoch), (detail!.CloudClientSecret, detail.CloudRefreshToken, detail.CloudTokenExpiresAtUtc));

        // The platform-managed target is written straight through the store rather than through
        // the command service. Deleting it is refused, while disabling it is allowed.
        var configuration = await store.LoadAsync();
        configuration.StorageTargets.Add(new StorageTargetOptions { Id = "platform", Name = "Platform Depolama", IsPlatformManaged = true });
        await store.SaveAsync(configuration);
        await Assert.ThrowsAsync<InvalidOperationException>(() => commands.DeleteStorageTargetAsync("platform"));
        await commands.SetStorageTargetEnabledAsync("platform", false);
        Assert.False((await queries.GetStorageTargetAsync("platform"))!.IsEnabled);
    }

    /// <summary>
    /// Builds an enabled, cron-scheduled job in UTC with full file backups. Callers supply only the
    /// id, the name and the three id lists, and an empty list means that kind of item is not used.
    /// </summary>
    private static SaveBackupJobRequest Job(string? id, string name, IReadOnlyList<string> databaseIds, IReadOnlyList<string> fileIds, IReadOnlyList<string> targetIds)
        => new(id, name, true, BackupScheduleKind.Cron, "0 0 2 ? * *", TimeZoneInfo.Utc.Id, 1, 4, null, 30, databaseIds, fileIds, targetIds, null, FileBackupMode.Full, 7);

    /// <summary>
    /// Builds an enabled local-filesystem target rooted at /backups with every cloud credential
    /// blank or null. This lets a re-save test whether stored secrets survive a request that omits
    /// them.
    /// </summary>
    private static SaveStorageTargetRequest LocalTarget(string? id, string name)
        => new(id, name, true, StorageProviderKind.LocalFileSystem, "/backups", "", "", "", "", "", "", "", "", "", "", true, false, 4,
            StorageImmutabilityMode.None, null, "", null, "", "", "", "", null, null, null, null, null, null, true, 8, 3, 2, 300, true,
            "{yyyy}/{MM}/{dd}/{runId}", false, "", "");
}
