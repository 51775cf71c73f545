/*
 * Outcome of one finished backup run, with its database dumps and per-target results, as handed to
 * every completion notifier.
 */
using Calritix.Backup.Application.Databases.Operations;
using Calritix.Backup.Shared.Backup;

namespace Calritix.Backup.Application.Backup;

public sealed record BackupRunResult(
    string RunId,
    BackupRunStatus Status,
    DateTimeOffset StartedAt,
    DateTimeOffset FinishedAt,
    IReadOnlyList<DatabaseBackupResult> DatabaseResults,
    IReadOnlyList<BackupTargetResult> TargetResults,
    string Message);
