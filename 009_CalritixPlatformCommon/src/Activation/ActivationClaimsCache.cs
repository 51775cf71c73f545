/*
 * Holds the latest activation license claims behind a lock, so that one thread can replace them
 * while other threads read them. The value stays null until Set is first called.
 */
using System;

namespace Calritix.Platform.Common.Activation;

public sealed class ActivationClaimsCache
{
    private readonly object gate = new();
    private ActivationLicenseClaims? current;

    public ActivationLicenseClaims? Current
    {
        get
        {
            lock (gate)
                return current;
        }
    }

    public void Set(ActivationLicenseClaims claims)
    {
        ArgumentNullException.ThrowIfNull(claims);

        lock (gate)
            current = claims;
    }
}
