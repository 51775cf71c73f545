/*
 * Decides whether job scheduling must wait for a cloud recovery decision, and afterwards keeps the
 * settings and history snapshots on platform storage current. A TaskCompletionSource acts as the
 * gate. It completes in the constructor when the configuration file exists, and otherwise when the
 * first check finds no offer, when a check fails with no offer pending, or when ApplyAsync runs.
 * UsePlatformStorageAsync is called after each licence check with the storage access derived from
 * it: before resolution it computes the pending offer, after resolution it uploads snapshots.
 * GetOfferAsync and ApplyAsync are driven from the command channel, and one lock guards the
 * storage access and the pending offer.
 */
using Calritix.Backup.Application.Configuration;
using Calritix.Backup.Application.History;
using Calritix.Backup.Application.Recovery;
using Calritix.Backup.Application.ServiceControl;
using Calritix.Backup.Infrastructure;
using Calritix.Backup.Shared.Configuration;
using Calritix.Backup.Shared.History;
using Calritix.Platform.Common.Activation;
using Calritix.Platform.Common.Backup;

namespace Calritix.Backup.Service;

/// <summary>
/// Cloud recovery of this installation: the settings snapshot and the run history kept on the
/// platform storage (009 ApplicationConfigCloudBackupService). A service started without local
/// settings holds back job scheduling until the licence check has told which platform storage it
/// may use; when that storage has something to offer, the gate waits for the UI to apply or decline
/// it. Once resolved, every later check keeps the cloud copies up to date.
/// </summary>
public sealed class CloudRecoveryCoordinator : ICloudRecoveryGate
{
    /// <summary>
    /// Segment names under which the two snapshots are stored; upload, download and existence
    /// checks all use this same pair.
    /// </summary>
    private const string SettingsSegment = "chrono-backup";
    private const string HistorySegment = "chrono-backup-history";

    private readonly IBackupConfigurationStore configurationStore;
    private readonly IBackupRunHistoryStore historyStore;
    private readonly ApplicationConfigCloudBackupService cloudBackupService;
    private readonly string configurationFilePath;
    /// <summary>
    /// Fixed at construction; FindOfferAsync relies on it rather than on whether the file exists
    /// later.
    /// </summary>
    private readonly bool settingsMissingAtStart;
    private readonly ILogger<CloudRecoveryCoordinator> logger;
    /// <summary>
    /// Completed at most once and never reset. RunContinuationsAsynchronously keeps awaiting code
    /// from running inline inside Resolve or the constructor.
    /// </summary>
    private readonly TaskCompletionSource resolution = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Completes after the first offer computation or a failed check, so GetOfferAsync callers are
    /// not held until the user decides.
    /// </summary>
    private readonly TaskCompletionSource offerKnown = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly object sync = new();
    private ActivationLicenseClaims? storageClaims;
    private string? clientApiKey;
    /// <summary>
    /// Starts empty and is set back to empty whenever the gate resolves.
    /// </summary>
    private CloudRecoveryOffer pendingOffer = new(false, false);

    public CloudRecoveryCoordinator(
        BackupInfrastructureOptions options,
        IBackupConfigurationStore configurationStore,
        IBackupRunHistoryStore historyStore,
        ApplicationConfigCloudBackupService cloudBackupService,
        ILogger<CloudRecoveryCoordinator> logger)
    {
        this.configurationStore = configurationStore;
        this.historyStore = historyStore;
        this.cloudBackupService = cloudBackupService;
        this.configurationFilePath = options.ConfigurationFilePath;
        this.logger = logger;

        // Settings already on this machine: there is nothing to recover at start.
        this.settingsMissingAtStart = !File.Exists(this.configurationFilePath);
        // With settings present the gate is open from the start, so every check only uploads
        // snapshots.
        if (!this.settingsMissingAtStart)
        {
            this.resolution.TrySetResult();
        }
    }

    public bool IsResolved => this.resolution.Task.IsCompleted;

    public Task WaitForResolutionAsync(CancellationToken cancellationToken)
        => this.resolution.Task.WaitAsync(cancellationToken);

    public async Task UsePlatformStorageAsync(ActivationLicenseClaims? storageClaims, string? clientApiKey, CancellationToken cancellationToken)
    {
        lock (this.sync)
        {
            // Storage counts as usable only with eligible claims and a non-blank key. Otherwise
            // both are cleared, so a later check without storage withdraws access granted earlier.
            var usable = ApplicationConfigCloudBackupService.IsEligible(storageClaims) && !string.IsNullOrWhiteSpace(clientApiKey);
            this.storageClaims = usable ? storageClaims : null;
            this.clientApiKey = usable ? clientApiKey : null;
        }

        try
        {
            // Until resolution nothing is uploaded. An upload would overwrite the very snapshots
            // being offered with this installation's fresh state.
            if (!this.IsResolved)
            {
                var offer = await this.FindOfferAsync(onlyMissingLocally: true, cancellationToken).ConfigureAwait(false);
                lock (this.sync)
                {
                    this.pendingOffer = offer;
                }

                // TrySetResult makes repeated checks harmless; only the first one releases waiting
                // GetOfferAsync callers.
                this.offerKnown.TrySetResult();

                // With an offer such as (settings true, history false) the gate stays closed until
                // ApplyAsync; with none it opens now.
                if (!offer.HasAnyOffer)
                {
                    this.Resolve("Bulutta geri yüklenecek ayar ya da geçmiş yok.");
                }
                else
                {
                    this.logger.LogInformation(
                        "Bulut kurtarma teklifi var (ayarlar: {Settings}, geçmiş: {History}); işler kullanıcının kararına kadar zamanlanmıyor.",
                        offer.HasSettingsOffer,
                        offer.HasHistoryOffer);
                }

                // Returns even when Resolve just ran, so uploads start with the next check.
                return;
            }

            await this.UploadSnapshotsAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            this.logger.LogWarning(exception, "Bulut kurtarma kontrolü yapılamadı.");
            // A failure opens the gate only when no offer is pending, so an offer found by an
            // earlier check keeps waiting for the user.
            if (!this.IsResolved && !this.pendingOffer.HasAnyOffer)
            {
                this.Resolve("Bulut kurtarma kontrolü yapılamadı; yerel ayarlarla devam ediliyor.");
            }

            this.offerKnown.TrySetResult();
        }
    }

    /// <summary>
    /// The offer waiting at start (known once the first licence check is through); a forced check
    /// asks the platform storage again for whatever it holds.
    /// </summary>
    public async Task<CloudRecoveryOffer> GetOfferAsync(bool forceCheck, CancellationToken cancellationToken)
    {
        if (forceCheck)
        {
            // A forced check ignores the gate and passes onlyMissingLocally false, so it reports
            // any snapshot present even when local settings and history exist.
            return await this.FindOfferAsync(onlyMissingLocally: false, cancellationToken).ConfigureAwait(false);
        }

        // Waits until the gate opens or the first offer is known; once resolved, the answer is
        // always an empty offer.
        await Task.WhenAny(this.resolution.Task, this.offerKnown.Task).WaitAsync(cancellationToken).ConfigureAwait(false);

        lock (this.sync)
        {
            return this.IsResolved ? new CloudRecoveryOffer(false, false) : this.pendingOffer;
        }
    }

    /// <summary>Restores the chosen parts; applying or declining (nothing chosen) opens the gate either way.</summary>
    public async Task<BackupServiceCommandResult> ApplyAsync(bool applySettings, bool applyHistory, CancellationToken cancellationToken)
    {
        try
        {
            // Declining is answered Accepted, and the finally block still opens the gate.
            if (!applySettings && !applyHistory)
            {
                return new BackupServiceCommandResult(true, "Bulut geri yüklemesi yapılmadı.", ResultCode: BackupServiceCommandStatus.Accepted);
            }

            var (claims, apiKey) = this.GetStorageAccess();
            // Missing access yields Failed, yet the gate still opens through finally.
            if (claims is null || apiKey is null)
            {
                return new BackupServiceCommandResult(false, "Platform depolamasına erişim yok; bulut yedeği alınamadı.", ResultCode: BackupServiceCommandStatus.Failed);
            }

            var restored = new List<string>();
            if (applySettings)
            {
                var configuration = await this.cloudBackupService.DownloadAsync<BackupConfiguration>(claims, SettingsSegment, apiKey, cancellationToken).ConfigureAwait(false);
                if (configuration is null)
                {
                    return new BackupServiceCommandResult(false, "Buluttaki ayarlar indirilemedi.", ResultCode: BackupServiceCommandStatus.Failed);
                }

                // Settings are saved before history is downloaded. If the history download then
                // fails, the restored settings remain even though the result is Failed.
                await this.configurationStore.SaveAsync(configuration, cancellationToken).ConfigureAwait(false);
                restored.Add("ayarlar");
            }

            if (applyHistory)
            {
                var items = await this.cloudBackupService.DownloadAsync<List<BackupRunHistoryItem>>(claims, HistorySegment, apiKey, cancellationToken).ConfigureAwait(false);
                if (items is null)
                {
                    return new BackupServiceCommandResult(false, "Buluttaki yedekleme geçmişi indirilemedi.", ResultCode: BackupServiceCommandStatus.Failed);
                }

                // Only runs whose RunId is not already local, compared case-insensitively, are
                // appended, in StartedAt order. Example: local run A and cloud runs a, B and C
                // append only B and C, earlier start first.
                var known = (await this.historyStore.GetRecentAsync(int.MaxValue, cancellationToken).ConfigureAwait(false))
                    .Select(item => item.RunId)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                foreach (var item in items.Where(item => !known.Contains(item.RunId)).OrderBy(item => item.StartedAt))
                {
                    await this.historyStore.AppendAsync(item, cancellationToken).ConfigureAwait(false);
                }

                restored.Add("yedekleme geçmişi");
            }

            return new BackupServiceCommandResult(true, "Buluttan geri yüklendi: " + string.Join(", ", restored) + ".", ResultCode: BackupServiceCommandStatus.Accepted);
        }
        finally
        {
            // Every exit resolves the gate, including failures and exceptions, so a failed restore
            // never keeps scheduling blocked.
            this.Resolve("Bulut kurtarma kararı verildi.");
        }
    }

    private async Task<CloudRecoveryOffer> FindOfferAsync(bool onlyMissingLocally, CancellationToken cancellationToken)
    {
        // Existence checks need only the claims; the key is used just for download and upload.
        var (claims, _) = this.GetStorageAccess();
        if (claims is null)
        {
            return new CloudRecoveryOffer(false, false);
        }

        // The licence check may already have written the "Platform Depolama" target into a new
        // settings file, so what counts is whether settings were there when the service started.
        var settingsWanted = !onlyMissingLocally || this.settingsMissingAtStart;
        // GetRecentAsync(1) returning no items means no local history. Example: settings missing
        // at start and one local run give an offer for settings only.
        var historyWanted = !onlyMissingLocally
            || (await this.historyStore.GetRecentAsync(1, cancellationToken).ConfigureAwait(false)).Count == 0;
        // `&&` short-circuits, so storage is queried only for the parts wanted.
        return new CloudRecoveryOffer(
            settingsWanted && await this.cloudBackupService.HasSnapshotAsync(claims, SettingsSegment, cancellationToken).ConfigureAwait(false),
            historyWanted && await this.cloudBackupService.HasSnapshotAsync(claims, HistorySegment, cancellationToken).ConfigureAwait(false));
    }

    private async Task UploadSnapshotsAsync(CancellationToken cancellationToken)
    {
        var (claims, apiKey) = this.GetStorageAccess();
        // Without access or a local settings file there is nothing to upload.
        if (claims is null || apiKey is null || !File.Exists(this.configurationFilePath))
        {
            return;
        }

        var configuration = await this.configurationStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        // Both uploads are attempted; a failed settings upload does not skip the history upload.
        var settingsResult = await this.cloudBackupService.UploadAsync(claims, SettingsSegment, apiKey, configuration, cancellationToken).ConfigureAwait(false);
        var history = await this.historyStore.GetRecentAsync(int.MaxValue, cancellationToken).ConfigureAwait(false);
        var historyResult = await this.cloudBackupService.UploadAsync(claims, HistorySegment, apiKey, history, cancellationToken).ConfigureAwait(false);
        if (!settingsResult.Succeeded || !historyResult.Succeeded)
        {
            this.logger.LogWarning("Bulut yedeği güncellenemedi: {Message}", settingsResult.Message ?? historyResult.Message);
        }
    }

    /// <summary>
    /// Read under the lock so the claims and key always come from the same UsePlatformStorageAsync
    /// call.
    /// </summary>
    private (ActivationLicenseClaims? Claims, string? ClientApiKey) GetStorageAccess()
    {
        lock (this.sync)
        {
            return (this.storageClaims, this.clientApiKey);
        }
    }

    private void Resolve(string reason)
    {
        lock (this.sync)
        {
            // Clearing the offer makes the failure path in UsePlatformStorageAsync, and any later
            // reader, see nothing pending.
            this.pendingOffer = new CloudRecoveryOffer(false, false);
        }

        // TrySetResult returns true only for the call that completes the gate, so the reason is
        // logged once.
        if (this.resolution.TrySetResult())
        {
            this.logger.LogInformation("Bulut kurtarma kapısı açıldı: {Reason}", reason);
        }
    }
}
