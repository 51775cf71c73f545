/*
 * Asks the Defender exclusion coordinator once, when the hosted service starts, and then ends; it
 * never repeats.
 */
using Calritix.Backup.Application.Security;

namespace Calritix.Backup.Service;

/// <summary>
/// Servis açıldığında Windows Defender istisna karşılığını en güncel haliyle dener.
/// </summary>
public sealed class DefenderExclusionStartupService : BackgroundService
{
	private readonly IWindowsDefenderExclusionCoordinator coordinator;
	private readonly ILogger<DefenderExclusionStartupService> logger;


	public DefenderExclusionStartupService(
		IWindowsDefenderExclusionCoordinator coordinator,
		ILogger<DefenderExclusionStartupService> logger)
	{
		this.coordinator = coordinator;
		this.logger = logger;
	}


	protected override async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		// Cancellation during shutdown is ignored silently. Any other failure is logged as an
		// error and kept from escaping ExecuteAsync, so the service simply completes.
		try
		{
			await this.coordinator.EnsureExclusionsAsync(cancellationToken: stoppingToken).ConfigureAwait(false);
		}
		catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
		{
		}
		catch (Exception exception)
		{
			this.logger.LogError(exception, "Windows Defender istisna denemesi servis başlangıcında başarısız oldu.");
		}
	}
}
