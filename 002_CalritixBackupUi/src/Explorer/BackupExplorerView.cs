/*
 * Defines the items the backup explorer binds to: a provider filter option pairing a label with an
 * optional provider kind, a detail row for one source copy on one target, and a run group that
 * wraps those rows. Rows receive display strings already formatted, alongside raw values such as
 * the start time and purge time. After construction, only a row's selection flag changes, and it
 * raises change notification through SetProperty. A run group copies its rows into an observable
 * collection and computes its source and target figures once in the constructor, so later edits to
 * Details leave those figures unchanged.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using Calritix.Backup.Shared.Backup;
using Calritix.Backup.Shared.Storage;
using Calritix.Platform.Common.Mvvm;

namespace Calritix.Backup.Ui.Explorer;

/// <summary>
/// Yedek gezgininde depolama sağlayıcısına göre filtre seçeneği.
/// </summary>
public sealed record BackupExplorerProviderFilterOption(string Label, StorageProviderKind? Value);

/// <summary>
/// Yedek gezgininde bir kaynağın bir hedefteki kopyasını gösteren ayrıntı satırı.
/// </summary>
public sealed class BackupExplorerRow : ViewModelBase
{
    private bool isSelected;

    public BackupExplorerRow(
        string runId,
        string jobId,
        string targetId,
        string startedAt,
        DateTimeOffset startedAtRaw,
        string runStatus,
        string sourceName,
        string sourceType,
        string targetName,
        string targetProvider,
        string targetStatus,
        string size,
        string objectKey,
        string message,
        FileBackupArtifactKind artifactKind,
        string parentRunId,
        DateTimeOffset? purgeAfterUtc = null,
        string? sha256Checksum = null)
    {
        RunId = runId;
        JobId = jobId;
        TargetId = targetId;
        StartedAt = startedAt;
        StartedAtRaw = startedAtRaw;
        RunStatus = runStatus;
        SourceName = sourceName;
        SourceType = sourceType;
        TargetName = targetName;
        TargetProvider = targetProvider;
        TargetStatus = targetStatus;
        Size = size;
        ObjectKey = objectKey;
        Message = message;
        ArtifactKind = artifactKind;
        ParentRunId = parentRunId;
        PurgeAfterUtc = purgeAfterUtc;
        Sha256Checksum = sha256Checksum;
    }

    public string RunId { get; }

    public string JobId { get; }

    public string TargetId { get; }

    public string StartedAt { get; }

    public DateTimeOffset StartedAtRaw { get; }

    public string RunStatus { get; }

    public string SourceName { get; }

    public string SourceType { get; }

    public string TargetName { get; }

    public string TargetProvider { get; }

    public string TargetStatus { get; }

    public string Size { get; }

    public string ObjectKey { get; }

    public string Message { get; }

    public FileBackupArtifactKind ArtifactKind { get; }

    public string ParentRunId { get; }

    public DateTimeOffset? PurgeAfterUtc { get; }

    public string? Sha256Checksum { get; }

    /// <summary>
    /// Shows "-" when no purge time is set, otherwise the local time in the current culture's short
    /// "g" pattern.
    /// </summary>
    public string PurgeAfterUtcDisplay => PurgeAfterUtc?.LocalDateTime.ToString("g") ?? "-";

    /// <summary>
    /// A row is downloadable only when ObjectKey holds real text; blank, whitespace or the "-"
    /// placeholder all disable it.
    /// </summary>
    public bool CanDownload => !string.IsNullOrWhiteSpace(ObjectKey) && ObjectKey != "-";

    /// <summary>
    /// Restoring into a folder also requires SourceType to equal "Dosya" exactly, an ordinal
    /// case-sensitive comparison.
    /// </summary>
    public bool CanRestoreToFolder => CanDownload && SourceType == "Dosya";

    public bool IsSelected
    {
        get => isSelected;
        set => SetProperty(ref isSelected, value);
    }
}

/// <summary>
/// Yedek gezgininde bir çalıştırmaya ait ayrıntı satırlarını gruplayan öğe.
/// </summary>
public sealed class BackupExplorerRunGroup : ViewModelBase
{
    public BackupExplorerRunGroup(
        string runId,
        string startedAt,
        string runStatus,
        string jobName,
        IReadOnlyList<BackupExplorerRow> details)
    {
        RunId = runId;
        StartedAt = startedAt;
        RunStatus = runStatus;
        JobName = jobName;
        // Details is a new collection built from the passed list, so changing that list afterwards
        // does not affect the group.
        Details = new ObservableCollection<BackupExplorerRow>(details);

        // Source names are de-duplicated ignoring case, keeping the first spelling seen; rows for
        // "Docs", "docs" and "Mail" give SourceCount 2 and the summary "Docs, Mail".
        var sources = details
            .Select(detail => detail.SourceName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        SourceCount = sources.Length;
        // An empty detail list yields a count of 0 and the summary "-".
        SourceSummary = sources.Length == 0 ? "-" : string.Join(", ", sources);
        // Targets are counted by TargetId, also ignoring case, so two sources backed up to one
        // target count as a single target.
        TargetCount = details.Select(detail => detail.TargetId).Distinct(StringComparer.OrdinalIgnoreCase).Count();
    }

    public string RunId { get; }

    public string StartedAt { get; }

    public string RunStatus { get; }

    public string JobName { get; }

    public int SourceCount { get; }

    public string SourceSummary { get; }

    public int TargetCount { get; }

    public ObservableCollection<BackupExplorerRow> Details { get; }
}
