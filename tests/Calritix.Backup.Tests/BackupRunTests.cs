/*
 * Runs the backup engine end to end through BackupEngineHarness. Each test writes source files,
 * creates a job and runs it through the orchestrator, then checks run history, the explorer, the
 * zip artefacts on the local target, or the download, retention and resume services. Two tests add
 * BlockingStorageProvider so that a run stays in its upload until it is cancelled. The retention
 * test replaces TimeProvider with ManualTimeProvider so that time can be moved forward by hand.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Calritix.Backup.Application.Backup;
using Calritix.Backup.Application.Configuration;
using Calritix.Backup.Application.Explorer;
using Calritix.Backup.Application.ServiceControl;
using Calritix.Backup.Application.Storage;
using Calritix.Backup.Shared.Backup;
using Calritix.Backup.Shared.Configuration;
using Calritix.Backup.Shared.Storage;
using Microsoft.Extensions.DependencyInjection;

namespace Calritix.Backup.Tests;

public sealed class BackupRunTests
{
    /// <summary>
    /// skip.tmp and cache/c.txt match the exclusion patterns the harness gives the source, so the
    /// archive holds only a.txt, sub/b.txt and the empty folder, which is kept as a docs/empty/
    /// directory entry.
    /// </summary>
    [Fact]
    public async Task File_job_to_local_target_stores_a_checksummed_artefact_and_records_it()
    {
        using var harness = new BackupEngineHarness();
        harness.WriteSource("a.txt", "birinci");
        harness.WriteSource("sub/b.txt", "ikinci");
        harness.WriteSource("skip.tmp", "geçici");
        harness.WriteSource("cache/c.txt", "önbellek");
        Directory.CreateDirectory(Path.Combine(harness.SourceDirectory, "empty"));
        var jobId = await harness.CreateJobAsync();

        var result = await harness.RunAsync(jobId);

        Assert.Equal(BackupRunStatus.Succeeded, result.Status);
        var history = Assert.Single(await harness.History.GetRecentAsync(10));
        var artefact = Assert.Single(history.TargetResults);
        Assert.Equal((BackupRunStatus.Succeeded, BackupTargetStatus.Succeeded, jobId), (history.Status, artefact.Status, history.JobId));
        Assert.StartsWith("backup/", artefact.ObjectKey);
        var stored = Path.Combine(harness.TargetDirectory, artefact.ObjectKey!);
        // The recorded checksum must equal the lowercase hex SHA-256 of the bytes as they are
        // stored on the target.
        Assert.Equal(artefact.Sha256Checksum, Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(stored))));
        using var zip = ZipFile.OpenRead(stored);
        // Entries starting with .chrono are left out of the comparison, and the names are sorted
        // so that the archive's own entry order does not matter.
        Assert.Equal(["docs/a.txt", "docs/empty/", "docs/sub/b.txt"], zip.Entries.Select(entry => entry.FullName).Where(name => !name.StartsWith(".chrono")).Order());
        // Once WaitForRunAsync has returned, the status store must no longer report a run in
        // progress.
        Assert.Null(harness.Get<IBackupServiceStatusStore>().Current.CurrentRun);
    }

    /// <summary>
    /// The first run of the chain is full. The second run must store only change.txt and new.txt,
    /// leave keep.txt out, and list gone.txt as deleted in the chain manifest inside the archive.
    /// </summary>
    [Fact]
    public async Task Incremental_run_stores_only_changes_lists_deletions_and_chains_to_its_full()
    {
        using var harness = new BackupEngineHarness();
        harness.WriteSource("keep.txt", "aynı");
        harness.WriteSource("change.txt", "eski");
        harness.WriteSource("gone.txt", "silinecek");
        var jobId = await harness.CreateJobAsync(FileBackupMode.Incremental, fullEvery: 3);
        await harness.RunAsync(jobId);
        harness.WriteSource("change.txt", "yeni içerik");
        // This gives change.txt a last-write time that surely differs from the one the first run
        // saw.
        File.SetLastWriteTimeUtc(Path.Combine(harness.SourceDirectory, "change.txt"), DateTime.UtcNow.AddMinutes(1));
        File.Delete(Path.Combine(harness.SourceDirectory, "gone.txt"));
        harness.WriteSource("new.txt", "eklendi");

        var second = await harness.RunAsync(jobId);

        var item = (await harness.Explorer.SearchAsync(new BackupExplorerQuery(second.RunId, null))).Single();
        Assert.Equal(FileBackupArtifactKind.Incremental, item.ArtifactKind);
        using (var zip = ZipFile.OpenRead(Path.Combine(harness.TargetDirectory, item.ObjectKey!)))
        {
            Assert.Equal(["docs/change.txt", "docs/new.txt"], zip.Entries.Select(entry => entry.FullName).Where(name => !name.StartsWith(".chrono")).Order());
            using var manifestStream = zip.GetEntry(FileBackupChainManifest.RelativePath)!.Open();
            var manifest = JsonSerializer.Deserialize<FileBackupChainManifest>(manifestStream, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
            Assert.Equal(["docs/gone.txt"], manifest.DeletedRelativePaths);
        }

        // The chain is resolved from the incremental item's parent run. It must lead from the full
        // artefact to this incremental and end at the second run.
        var chain = await harness.Explorer.ResolveRestoreChainAsync(new BackupRestoreChainQuery(item.TargetId, item.SourceName, item.StartedAt, item.ArtifactKind, item.ParentRunId!));
        Assert.Equal([FileBackupArtifactKind.Full, FileBackupArtifactKind.Incremental], chain.Select(link => link.ArtifactKind));
        Assert.Equal(second.RunId, chain.Last().RunId);

        // The third run of a "full every 3" chain is incremental again, the fourth starts a new full.
        await harness.RunAsync(jobId);
        var fourth = await harness.RunAsync(jobId);
        Assert.Equal(FileBackupArtifactKind.Full, (await harness.Explorer.SearchAsync(new BackupExplorerQuery(fourth.RunId, null))).Single().ArtifactKind);
    }

    /// <summary>
    /// The artefact is encrypted under eski-parola, and then the configured password becomes
    /// yeni-parola. A download with no password and one with a wrong password must both come back
    /// PasswordRequired, while keeping the file encrypted or giving the old password must be
    /// accepted.
    /// </summary>
    [Fact]
    public async Task Encrypted_artefact_downloads_with_the_right_password_or_kept_encrypted()
    {
        using var harness = new BackupEngineHarness();
        harness.WriteSource("gizli.txt", "çok gizli");
        var store = harness.Get<IBackupConfigurationStore>();
        var configuration = await store.LoadAsync();
        configuration.Encryption.Password = "eski-parola";
        await store.SaveAsync(configuration);
        var jobId = await harness.CreateJobAsync(encrypt: true);
        var run = await harness.RunAsync(jobId);
        var item = (await harness.Explorer.SearchAsync(new BackupExplorerQuery(run.RunId, null))).Single();
        Assert.EndsWith(".zip.cbenc", item.ObjectKey);
        configuration = await store.LoadAsync();
        configuration.Encryption.Password = "yeni-parola";
        await store.SaveAsync(configuration);
        var downloads = harness.Get<IBackupDownloadService>();
        var destination = harness.Path("indirilen", Path.GetFileName(item.ObjectKey!));
        // ExpectedSha256Checksum passes on the checksum recorded for the artefact when it was
        // stored.
        var command = new BackupServiceDownloadCommand(item.TargetId, item.ObjectKey!, destination, Overwrite: true, ExpectedSha256Checksum: item.Sha256Checksum);

        var first = await downloads.DownloadAsync(command);
        var wrong = await downloads.DownloadAsync(command with { ReuseDownloadedFile = true, DecryptionPassword = "yanlış" });
        var kept = await downloads.DownloadAsync(command with { ReuseDownloadedFile = true, KeepEncrypted = true });
        // Keeping the encrypted copy comes before decrypting it, because after the decrypting call
        // the test expects no file at destination.
        var opened = await downloads.DownloadAsync(command with { ReuseDownloadedFile = true, DecryptionPassword = "eski-parola" });

        Assert.Equal([BackupServiceCommandStatus.PasswordRequired, BackupServiceCommandStatus.PasswordRequired, BackupServiceCommandStatus.Accepted, BackupServiceCommandStatus.Accepted],
            new[] { first, wrong, kept, opened }.Select(result => result.Status));
        Assert.Equal(destination, kept.ResultFilePath);
        // Slicing off the suffix turns indirilen/x.zip.cbenc into indirilen/x.zip, the path the
        // decrypted archive must have.
        Assert.Equal(destination[..^".cbenc".Length], opened.ResultFilePath);
        using var zip = ZipFile.OpenRead(opened.ResultFilePath!);
        Assert.NotNull(zip.GetEntry("docs/gizli.txt"));
        Assert.False(File.Exists(destination));
    }

    /// <summary>
    /// Retention is 5 days. A pass at day 6 must take the artefact out of search and hold it with a
    /// purge time set, and a pass at day 14 must purge it. So the hold outlasts the first pass and
    /// has ended by day 14.
    /// </summary>
    [Fact]
    public async Task Retention_holds_expired_artefacts_and_purges_them_after_the_hold()
    {
        // The clock is registered before the infrastructure, and the test relies on the services
        // using it, so changing Now changes their time.
        var clock = new ManualTimeProvider(DateTimeOffset.UtcNow);
        using var harness = new BackupEngineHarness(before: services => services.AddSingleton<TimeProvider>(clock));
        harness.WriteSource("a.txt", "veri");
        var jobId = await harness.CreateJobAsync(retentionDays: 5);
        var run = await harness.RunAsync(jobId);
        var item = (await harness.Explorer.SearchAsync(new BackupExplorerQuery(run.RunId, null))).Single();
        var stored = Path.Combine(harness.TargetDirectory, item.ObjectKey!);
        var retention = harness.Get<Calritix.Backup.Infrastructure.Backup.BackupRetentionService>();
        var job = (await harness.Get<IBackupConfigurationStore>().LoadAsync()).Jobs.Single();

        clock.Now = clock.Now.AddDays(6);
        await retention.ApplyAsync(job);
        Assert.Empty(await harness.Explorer.SearchAsync(new BackupExplorerQuery(null, null)));
        Assert.NotNull(Assert.Single(await harness.Explorer.ListHeldAsync()).PurgeAfterUtc);

        clock.Now = clock.Now.AddDays(8);
        // The second pass must return 1, since only one artefact is held, and must delete the
        // stored file.
        Assert.Equal(1, await retention.ApplyAsync(job));
        Assert.Empty(await harness.Explorer.ListHeldAsync());
        Assert.False(File.Exists(stored));
    }

    /// <summary>
    /// Holding twice returns false the second time, and unholding puts the item back into search
    /// results. The purger then removes both the record and the stored file of an item that is no
    /// longer held.
    /// </summary>
    [Fact]
    public async Task Hold_unhold_and_purge_from_the_explorer()
    {
        using var harness = new BackupEngineHarness();
        harness.WriteSource("a.txt", "veri");
        var jobId = await harness.CreateJobAsync(retentionDays: 1);
        var run = await harness.RunAsync(jobId);
        var item = (await harness.Explorer.SearchAsync(new BackupExplorerQuery(run.RunId, null))).Single();

        Assert.True(await harness.Explorer.HoldAsync(item.RunId, item.TargetId, item.ObjectKey!));
        Assert.False(await harness.Explorer.HoldAsync(item.RunId, item.TargetId, item.ObjectKey!));
        Assert.True(await harness.Explorer.UnholdAsync(item.RunId, item.TargetId, item.ObjectKey!));
        Assert.Single(await harness.Explorer.SearchAsync(new BackupExplorerQuery(null, null)));
        Assert.True(await harness.Get<IBackupRetentionHoldPurger>().PurgeAsync(item.RunId, item.TargetId, item.ObjectKey!));
        Assert.Empty(await harness.Explorer.SearchAsync(new BackupExplorerQuery(null, null)));
        Assert.False(File.Exists(Path.Combine(harness.TargetDirectory, item.ObjectKey!)));
    }

    /// <summary>
    /// The added source points at a folder that does not exist yet, so the first run ends Partial
    /// with a resumable checkpoint. Once the folder exists, the resumed run must back up only that
    /// source and clear the checkpoint when it succeeds.
    /// </summary>
    [Fact]
    public async Task Unfinished_run_leaves_a_checkpoint_and_resume_does_only_the_rest()
    {
        using var harness = new BackupEngineHarness();
        harness.WriteSource("a.txt", "veri");
        var jobId = await harness.CreateJobAsync();
        var commands = harness.Get<IBackupConfigurationCommandService>();
        var missing = harness.Path("later");
        var secondSource = await commands.SaveFileSourceAsync(new SaveFileSourceRequest(null, "Sonra", true, [missing], [], false, true, true, false));
        var job = (await harness.Get<IBackupConfigurationQueryService>().GetBackupJobAsync(jobId))!;
        // Saving with the existing job's id puts both sources on the same job, whereas
        // CreateJobAsync passed null there.
        await commands.SaveBackupJobAsync(new SaveBackupJobRequest(job.Id, job.Name, true, job.ScheduleKind, null, job.TimeZoneId, 1, 1, null, 30,
            [], [.. job.FileSystemSourceIds, secondSource], job.StorageTargetIds, null, job.FileBackupMode, 7));

        var first = await harness.RunAsync(jobId);
        Directory.CreateDirectory(missing);
        File.WriteAllText(Path.Combine(missing, "b.txt"), "sonra geldi");
        var resumed = await harness.Orchestrator.RunNowAsync(new BackupServiceRunNowCommand(jobId, "test", false, Resume: true));
        var second = await harness.Orchestrator.WaitForRunAsync(resumed.RunId!);

        Assert.Equal(BackupRunStatus.Partial, first.Status);
        Assert.True((await harness.History.GetRecentAsync(10)).Single(item => item.RunId == first.RunId).HasResumableCheckpoint);
        Assert.Equal(BackupRunStatus.Succeeded, second!.Status);
        Assert.Equal("Sonra", Assert.Single((await harness.History.GetRecentAsync(10)).Single(item => item.RunId == second.RunId).TargetResults).SourceName);
        Assert.Null(await harness.Get<IResumableRunStateStore>().FindAsync(jobId));
    }

    /// <summary>
    /// BlockingStorageProvider is added after the infrastructure, and the test relies on its upload
    /// being the one used, so the run stays in progress until it is cancelled.
    /// </summary>
    [Fact]
    public async Task Cancelled_run_is_recorded_as_cancelled()
    {
        var blocking = new BlockingStorageProvider();
        using var harness = new BackupEngineHarness(after: services => services.AddSingleton<IStorageProvider>(blocking));
        harness.WriteSource("a.txt", "veri");
        var jobId = await harness.CreateJobAsync();
        var started = await harness.Orchestrator.RunNowAsync(new BackupServiceRunNowCommand(jobId, "test", false, false));
        await blocking.UploadStarted.Task.WaitAsync(TimeSpan.FromSeconds(30));

        // This second start request passes the job's name, Gece, rather than its id, and must not
        // be accepted while the first run is in progress.
        var busy = await harness.Orchestrator.RunNowAsync(new BackupServiceRunNowCommand("Gece", "test", false, false));
        var cancel = await harness.Orchestrator.CancelAsync(new BackupServiceCancelCommand(started.RunId!, "test"));
        var result = await harness.Orchestrator.WaitForRunAsync(started.RunId!);

        Assert.False(busy.Accepted);
        Assert.True(cancel.Accepted);
        Assert.Equal(BackupRunStatus.Cancelled, result!.Status);
        Assert.Equal(BackupRunStatus.Cancelled, Assert.Single(await harness.History.GetRecentAsync(5)).Status);
    }

    /// <summary>
    /// Twelve text files are backed up once. Each is then overwritten with 4096 random bytes and
    /// given a later last-write time. The next run must fail, be flagged suspicious with exactly
    /// two reasons, and upload nothing.
    /// </summary>
    [Fact]
    public async Task Source_rewritten_with_random_content_is_blocked_as_suspicious()
    {
        using var harness = new BackupEngineHarness();
        for (var index = 0; index < 12; index++)
        {
            harness.WriteSource($"doc{index}.txt", string.Concat(Enumerable.Repeat("Sıradan metin içeriği. ", 200)));
        }

        var jobId = await harness.CreateJobAsync(FileBackupMode.Incremental);
        await harness.RunAsync(jobId);
        foreach (var file in Directory.GetFiles(harness.SourceDirectory))
        {
            File.WriteAllBytes(file, RandomNumberGenerator.GetBytes(4096));
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(1));
        }

        var second = await harness.RunAsync(jobId);

        var history = (await harness.History.GetRecentAsync(1)).Single();
        Assert.Equal(BackupRunStatus.Failed, second.Status);
        Assert.True(history.IsSuspicious);
        Assert.Equal(2, history.SuspiciousReasons!.Count);
        Assert.Empty(history.TargetResults);
    }

    /// <summary>
    /// The general transfer defaults are saved after the job and its target exist, yet the target
    /// options handed to the upload carry 64 and 9, so the defaults are read when the run uploads.
    /// Cancelling the run then frees the blocked upload.
    /// </summary>
    [Fact]
    public async Task Target_using_the_general_transfer_settings_uploads_with_their_current_values()
    {
        var blocking = new BlockingStorageProvider();
        using var harness = new BackupEngineHarness(after: services => services.AddSingleton<IStorageProvider>(blocking));
        harness.WriteSource("a.txt", "veri");
        var jobId = await harness.CreateJobAsync();
        var store = harness.Get<IBackupConfigurationStore>();
        var configuration = await store.LoadAsync();
        configuration.StorageTargetDefaults.Transfer = new TransferOptions { MultipartSizeMegabytes = 64, RetryCount = 9 };
        await store.SaveAsync(configuration);

        var started = await harness.Orchestrator.RunNowAsync(new BackupServiceRunNowCommand(jobId, "test", false, false));
        var transfer = (await blocking.UploadStarted.Task.WaitAsync(TimeSpan.FromSeconds(30))).Transfer;
        await harness.Orchestrator.CancelAsync(new BackupServiceCancelCommand(started.RunId!, "test"));
        await harness.Orchestrator.WaitForRunAsync(started.RunId!);

        Assert.Equal((64, 9), (transfer.MultipartSizeMegabytes, transfer.RetryCount));
    }

    /// <summary>
    /// Only GetUtcNow is overridden, and timestamps, timers and the local time zone still come from
    /// the system, so setting Now moves dates but fires no timer.
    /// </summary>
    private sealed class ManualTimeProvider(DateTimeOffset now) : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = now;

        public override DateTimeOffset GetUtcNow() => Now;
    }
}

/// <summary>A storage target whose upload hands on the target it was given and waits until the run is cancelled.</summary>
internal sealed class BlockingStorageProvider : IStorageProvider
{
    /// <summary>
    /// RunContinuationsAsynchronously keeps the test's awaiting continuation from running inline
    /// inside TrySetResult, on the upload's own call.
    /// </summary>
    public TaskCompletionSource<StorageTargetOptions> UploadStarted { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public IReadOnlyCollection<StorageProviderKind> SupportedKinds { get; } = [StorageProviderKind.LocalFileSystem];

    public async Task UploadAsync(StorageTargetOptions target, string objectKey, string sourceFilePath, CancellationToken cancellationToken = default)
    {
        // TrySetResult is used rather than SetResult, so a later upload on the same provider does
        // not throw.
        UploadStarted.TrySetResult(target);
        // This completes only through the cancellation token, by throwing TaskCanceledException,
        // so the run sits in its upload until it is cancelled.
        await Task.Delay(Timeout.Infinite, cancellationToken);
    }

    public Task TestAsync(StorageTargetOptions target, CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task DownloadAsync(StorageTargetOptions target, string objectKey, string destinationFilePath, CancellationToken cancellationToken = default) => throw new NotSupportedException();

    public Task DeleteAsync(StorageTargetOptions target, string objectKey, CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task<bool> ExistsAsync(StorageTargetOptions target, string objectKey, CancellationToken cancellationToken = default) => Task.FromResult(false);
}
