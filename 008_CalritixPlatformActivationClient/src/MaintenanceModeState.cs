/*
 * Pairs a maintenance-mode flag with an optional scheduled UTC time.
 */
namespace Calritix.Platform.ActivationClient;

public sealed record MaintenanceModeState(bool IsActive, DateTimeOffset? ScheduledAtUtc);
