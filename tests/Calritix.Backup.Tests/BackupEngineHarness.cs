/*
 * Composes the production infrastructure in a new service container whose data and secret-key
 * folders sit under a temporary directory, so each test gets its own storage. CreateJobAsync saves
 * a file source over SourceDirectory, a local target at TargetDirectory and a manual job through
 * the configuration command service. RunAsync starts that job and waits for its result. Dispose
 * releases the container before it deletes the folders.
 */
using Calritix.Backup.Application.Backup;
using Calritix.Backup.Application.Configuration;
using Calritix.Backup.Application.Explorer;
using Calritix.Backup.Application.History;
using Calritix.Backup.Application.ServiceControl;
using Calritix.Backup.Infrastructure;
using Calritix.Backup.Shared.Configuration;
using Calritix.Backup.Shared.Scheduling;
using Calritix.Backup.Shared.Storage;
using Microsoft.Extensions.DependencyInjection;

namespace Calritix.Backup.Tests;

/// <summary>The infrastructure as AddCalritixBackupInfrastructure composes it, on temporary folders.</summary>
internal sealed class BackupEngineHarness : IDisposable
{
    private readonly TempDirectory temp = new();
    private readonly ServiceProvider provider;

    /// <summary>
    /// Registrations from before go in ahead of the infrastructure's and those from after go in
    /// behind them. Resolving a single service takes the last registration, so after can replace an
    /// infrastructure service, while a before registration holds only where the infrastructure adds
    /// none of its own.
    /// </summary>
    public BackupEngineHarness(Action<IServiceCollection>? before = null, Action<IServiceCollection>? after = null)
    {
        var services = new ServiceCollection();
        before?.Invoke(services);
        services.AddCalritixBackupInfrastructure(options =>
        {
            options.DataRoot = temp.Combine("data");
            options.SecretKeyDirectory = temp.Combine("keys");
        });
        after?.Invoke(services);
        // ValidateOnBuild makes building throw when a registered service cannot be constructed, so
        // a broken composition fails here rather than at first use.
        provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true });
        // The tests expect archive entries under docs/, which is the name of this folder.
        SourceDirectory = Directory.CreateDirectory(temp.Combine("source", "docs")).FullName;
        TargetDirectory = temp.Combine("target");
    }

    public string SourceDirectory { get; }

    public string TargetDirectory { get; }

    public T Get<T>() where T : notnull => provider.GetRequiredService<T>();

    public IBackupRunOrchestrator Orchestrator => Get<IBackupRunOrchestrator>();

    public IBackupRunHistoryStore History => Get<IBackupRunHistoryStore>();

    public IBackupExplorerService Explorer => Get<IBackupExplorerService>();

    /// <summary>
    /// This method hides System.IO.Path inside the class, which is why WriteSource spells out the
    /// namespace.
    /// </summary>
    public string Path(params string[] parts) => temp.Combine(parts);

    public void WriteSource(string relativePath, string content)
    {
        var path = System.IO.Path.Combine(SourceDirectory, relativePath);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
    }

    /// <summary>One file source over SourceDirectory, one local target, one manual job; returns the job id.</summary>
    public async Task<string> CreateJobAsync(FileBackupMode mode = FileBackupMode.Full, bool encrypt = false, int retentionDays = 30, int fullEvery = 7)
    {
        var commands = Get<IBackupConfigurationCommandService>();
        var sourceId = await commands.SaveFileSourceAsync(new SaveFileSourceRequest(null, "Belgeler", true, [SourceDirectory], ["*.tmp", "cache/"], false, true, true, encrypt));
        var targetId = await commands.SaveStorageTargetAsync(new SaveStorageTargetRequest(null, "Disk", true, StorageProviderKind.LocalFileSystem, TargetDirectory,
            "", "", "", "", "", "", "", "", "", "", true, false, 2, StorageImmutabilityMode.None, null, "", null, "", "", "", "", null, null, null, null, null, null,
            true, 8, 3, 2, 300, true, "{yyyy}/{MM}/{runId}", false, "", "backup"));
        return await commands.SaveBackupJobAsync(new SaveBackupJobRequest(null, "Gece", true, BackupScheduleKind.Manual, null, TimeZoneInfo.Utc.Id, 1, 2, null, retentionDays,
            [], [sourceId], [targetId], null, mode, fullEvery));
    }

    public async Task<BackupRunResult> RunAsync(string jobId)
    {
        var started = await Orchestrator.RunNowAsync(new BackupServiceRunNowCommand(jobId, "test", false, false));
        Assert.True(started.Accepted, started.Message);
        return (await Orchestrator.WaitForRunAsync(started.RunId!))!;
    }

    /// <summary>
    /// The container goes first so that the disposable services it built are released before their
    /// folders are removed.
    /// </summary>
    public void Dispose()
    {
        provider.Dispose();
        temp.Dispose();
    }
}
