/*
 * Immutable reservation outcome in which the reservation id and the expiry time are nullable.
 */
using System;

namespace Calritix.Platform.ActivationClient;

public sealed record StorageQuotaReservationResult(
    bool Allowed,
    Guid? ReservationId,
    string Status,
    string Message,
    DateTimeOffset? ExpiresAtUtc);
