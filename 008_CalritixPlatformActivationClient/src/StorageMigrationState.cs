/*
 * Immutable migration flag paired with a scheduled time that may be null.
 */
using System;

namespace Calritix.Platform.ActivationClient;

public sealed record StorageMigrationState(
    bool IsActive,
    DateTimeOffset? ScheduledAtUtc);
