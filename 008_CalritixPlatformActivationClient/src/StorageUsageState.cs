/*
 * Immutable sync and backup quota and usage byte counts; the measured time may be null, but the
 * fetched time is always set.
 */
using System;

namespace Calritix.Platform.ActivationClient;

public sealed record StorageUsageState(
    bool HasMeasurement,
    long SyncQuotaBytes,
    long SyncUsedBytes,
    long BackupQuotaBytes,
    long BackupUsedBytes,
    DateTimeOffset? MeasuredAtUtc,
    string Status,
    DateTimeOffset FetchedAtUtc);
