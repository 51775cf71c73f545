/*
 * Immutable record pairing a flag that blocks new backups with a reason string.
 */
namespace Calritix.Platform.ActivationClient;

public sealed record SubscriptionAccessState(
    bool IsNewBackupBlocked,
    string Reason);
