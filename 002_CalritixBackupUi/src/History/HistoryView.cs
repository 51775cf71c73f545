using System.Runtime.CompilerServices;

namespace Calritix.Backup.Ui.History;

/// <summary>
/// Yedekleme geçmişinde bir çalıştırmayı gösteren satır.
/// </summary>
public sealed record BackupRunHistoryRow(
    string StartedAt,
    string Status,
    string Message,
    string BackupSize,
    string TargetSummary,
    IReadOnlyList<BackupRunSourceRow> Sources,
    bool IsSuspicious = false,
    string SuspiciousReasonsText = "",
    string? JobId = null,
    bool HasResumableCheckpoint = false)
{
    /// <summary>
    /// Empty for non-suspicious runs, so the badge column stays blank.
    /// </summary>
    public string SuspiciousBadgeText => IsSuspicious ? "⚠ Şüpheli" : string.Empty;
}

/// <summary>
/// Bir çalıştırmadaki tek bir kaynağı gösteren satır.
/// </summary>
public sealed record BackupRunSourceRow(
    string SourceType,
    string SourceName,
    string Size);
