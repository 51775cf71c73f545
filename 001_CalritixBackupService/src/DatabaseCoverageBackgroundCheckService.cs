/*
 * Runs a database coverage check once at startup and then every 24 hours until the service stops.
 * Each run combines the checker's per-source results with the saved state from the previous run
 * and the backup configuration. For each source it collects selected databases that are missing,
 * databases newly seen on the server, and a fresh snapshot of server names. It then sends
 * notifications covering only what changed since the last saved state, and saves the new state as
 * the baseline for the next run.
 */
using Calritix.Backup.Application.Configuration;
using Calritix.Backup.Application.Databases;
using Calritix.Backup.Application.Notifications;
using Calritix.Backup.Shared.Configuration;

namespace Calritix.Backup.Service;

public sealed class DatabaseCoverageBackgroundCheckService : BackgroundService
{
	/// <summary>
	/// Only the gap between runs; the first run does not wait for it.
	/// </summary>
	private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(24);
	private readonly IDatabaseCoverageChecker coverageChecker;
	private readonly IDatabaseCoverageWarningStore warningStore;
	private readonly IBackupConfigurationStore configurationStore;
	private readonly IBackupNotificationService notificationService;
	private readonly ILogger<DatabaseCoverageBackgroundCheckService> logger;


	public DatabaseCoverageBackgroundCheckService(
		IDatabaseCoverageChecker coverageChecker,
		IDatabaseCoverageWarningStore warningStore,
		IBackupConfigurationStore configurationStore,
		IBackupNotificationService notificationService,
		ILogger<DatabaseCoverageBackgroundCheckService> logger)
	{
		this.coverageChecker = coverageChecker;
		this.warningStore = warningStore;
		this.configurationStore = configurationStore;
		this.notificationService = notificationService;
		this.logger = logger;
	}


	protected override async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		// The first check runs immediately, so a fresh start does not wait a full day for results.
		await this.RunCheckAsync(stoppingToken).ConfigureAwait(false);
		using var timer = new PeriodicTimer(CheckInterval);

		// Cancelling stoppingToken makes WaitForNextTickAsync throw OperationCanceledException,
		// which ends the loop and the service.
		while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
			await this.RunCheckAsync(stoppingToken).ConfigureAwait(false);
	}


	/// <summary>
	/// Any exception, cancellation included, is logged and swallowed so the loop keeps running.
	/// When that happens the state is not saved, and the next run compares against the older state.
	/// </summary>
	private async Task RunCheckAsync(CancellationToken cancellationToken)
	{
		try
		{
			IReadOnlyList<DatabaseCoverageCheckResult> results = await this.coverageChecker.CheckAllAsync(cancellationToken).ConfigureAwait(false);
			// Null when nothing was saved yet; then no source yields a new-database notice, since
			// there is no earlier list to compare with.
			DatabaseCoverageWarningState? previousState = this.warningStore.TryRead();
			BackupConfiguration configuration = await this.configurationStore.LoadAsync(cancellationToken).ConfigureAwait(false);

			var missingWarnings = new List<MissingDatabaseWarning>();
			var newNotices = new List<NewDatabaseNotice>();
			var snapshots = new List<DatabaseSourceSnapshot>();

			foreach (DatabaseCoverageCheckResult result in results)
			{
				// Job names that reference this source by id, ignoring case, so the notification
				// can list which jobs are affected.
				IReadOnlyList<string> affectedJobs = configuration.Jobs
					.Where(job => job.DatabaseSourceIds.Contains(result.SourceId, StringComparer.OrdinalIgnoreCase))
					.Select(job => job.Name)
					.ToList();

				if (result.MissingSelectedDatabaseNames.Count > 0)
					missingWarnings.Add(new MissingDatabaseWarning(result.SourceId, result.SourceName, result.MissingSelectedDatabaseNames, affectedJobs));

				// A source with no earlier snapshot produces no notice, so its whole database list
				// is never reported as new.
				DatabaseSourceSnapshot? previousSnapshot = previousState?.SourceSnapshots.FirstOrDefault(snapshot =>
					string.Equals(snapshot.SourceId, result.SourceId, StringComparison.OrdinalIgnoreCase));

				if (previousSnapshot is not null)
				{
					// Example: previous snapshot {A, B}, server now {a, B, C}; the comparison
					// ignores case, so only C is new.
					IReadOnlyList<string> newDatabases = result.ServerDatabaseNames
						.Where(name => !previousSnapshot.ServerDatabaseNames.Contains(name, StringComparer.OrdinalIgnoreCase))
						.ToList();

					if (newDatabases.Count > 0)
						newNotices.Add(new NewDatabaseNotice(result.SourceId, result.SourceName, newDatabases));
				}

				// Every source gets a snapshot, warned or not, so each one has a baseline next
				// time.
				snapshots.Add(new DatabaseSourceSnapshot(result.SourceId, result.ServerDatabaseNames));
			}

			// Send failures are caught per source inside this call, so the state is still saved.
			// Changes whose notification failed are therefore not resent on later runs.
			await this.NotifyChangesAsync(configuration, missingWarnings, newNotices, previousState, cancellationToken).ConfigureAwait(false);

			this.warningStore.Save(new DatabaseCoverageWarningState(
				missingWarnings,
				newNotices,
				snapshots,
				DateTimeOffset.UtcNow));
		}
		catch (Exception exception)
		{
			this.logger.LogWarning(exception, "Veritabanı kapsam kontrolü başarısız oldu.");
		}
	}


	/// <summary>
	/// Sends at most one notification per source, combining new databases and newly missing ones.
	/// </summary>
	private async Task NotifyChangesAsync(
		BackupConfiguration configuration,
		IReadOnlyList<MissingDatabaseWarning> missingWarnings,
		IReadOnlyList<NewDatabaseNotice> newNotices,
		DatabaseCoverageWarningState? previousState,
		CancellationToken cancellationToken)
	{
		IEnumerable<string> sourceIds = missingWarnings
			.Select(warning => warning.SourceId)
			.Concat(newNotices.Select(notice => notice.SourceId))
			.Distinct(StringComparer.OrdinalIgnoreCase);

		foreach (string sourceId in sourceIds)
		{
			MissingDatabaseWarning? current = missingWarnings.FirstOrDefault(warning => string.Equals(warning.SourceId, sourceId, StringComparison.OrdinalIgnoreCase));
			NewDatabaseNotice? newNotice = newNotices.FirstOrDefault(item => string.Equals(item.SourceId, sourceId, StringComparison.OrdinalIgnoreCase));

			string sourceName = current?.SourceName ?? newNotice?.SourceName ?? sourceId;
			// Names already recorded as missing are subtracted. Example: previously {X}, now {X,
			// Y}, so only Y is reported.
			IReadOnlyList<string> previousMissingNames = previousState?.MissingWarnings
				.FirstOrDefault(item => string.Equals(item.SourceId, sourceId, StringComparison.OrdinalIgnoreCase))
				?.MissingDatabaseNames ?? [];
			List<string> newlyMissing = current is null
				? []
				: current.MissingDatabaseNames.Where(name => !previousMissingNames.Contains(name, StringComparer.OrdinalIgnoreCase)).ToList();
			IReadOnlyList<string> newDatabaseNames = newNotice?.NewDatabaseNames ?? [];

			// Skips sources whose missing names were all reported before and that have no new
			// databases.
			if (newlyMissing.Count == 0 && newDatabaseNames.Count == 0)
				continue;

			try
			{
				// Each send is guarded separately, so one failure does not stop the other sources.
				await this.notificationService.NotifyDatabaseListChangedAsync(configuration, sourceName, newDatabaseNames, newlyMissing, current?.AffectedJobNames ?? [], cancellationToken).ConfigureAwait(false);
			}
			catch (Exception exception)
			{
				this.logger.LogWarning(exception, "Veritabanı listesi değişikliği bildirimi gönderilemedi (\"{SourceName}\").", sourceName);
			}
		}
	}
}
