/*
 * Selects the unreachable-platform policy and the FailOpen failure limit.
 */
namespace Calritix.Platform.ActivationClient;

public sealed record KillSwitchOptions
{
    public KillSwitchPolicy Policy { get; init; }
    public int MaxConsecutiveFailuresBeforeStop { get; init; } = 2;
}
