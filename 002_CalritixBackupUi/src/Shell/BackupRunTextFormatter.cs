using System.Globalization;
using Calritix.Backup.Shared.Backup;
using Calritix.Backup.Shared.History;

namespace Calritix.Backup.Ui.Shell;

/// <summary>Turkish texts for run and target states, sizes and short error lines.</summary>
public static class BackupRunTextFormatter
{
    private static readonly string[] SizeUnits = ["B", "KB", "MB", "GB", "TB"];

    public static string FormatStatus(BackupRunStatus status) => status switch
    {
        BackupRunStatus.Running => "Çalışıyor",
        BackupRunStatus.Succeeded => "Başarılı",
        BackupRunStatus.Partial => "Kısmen başarılı",
        BackupRunStatus.Failed => "Başarısız",
        BackupRunStatus.Cancelled => "İptal edildi",
        BackupRunStatus.Interrupted => "Yarıda kaldı",
        _ => status.ToString()
    };

    public static string FormatTargetStatus(BackupTargetStatus status) => status switch
    {
        BackupTargetStatus.Pending => "Bekliyor",
        BackupTargetStatus.Succeeded => "Yüklendi",
        BackupTargetStatus.Failed => "Başarısız",
        BackupTargetStatus.Skipped => "Atlandı",
        _ => status.ToString()
    };

    public static string FormatBytes(long bytes)
    {
        // Zero and negative sizes both read "0 B".
        if (bytes <= 0)
        {
            return "0 B";
        }

        double value = bytes;
        var unit = 0;
        // Stops at TB, so larger sizes stay in TB. For example 1536 gives 1.5 KB, and 1048576
        // gives 1 MB.
        while (value >= 1024 && unit < SizeUnits.Length - 1)
        {
            value /= 1024;
            unit++;
        }

        // Below 1024 the exact integer is shown. Otherwise up to two decimals are shown with the
        // current culture's separator, e.g. "1,5 KB" under Turkish.
        return unit == 0
            ? $"{bytes} B"
            : string.Format(CultureInfo.CurrentCulture, "{0:0.##} {1}", value, SizeUnits[unit]);
    }

    /// <summary>"2/3 hedef başarılı" style summary; "-" when the run wrote to no target.</summary>
    public static string FormatTargetSummary(IReadOnlyList<BackupTargetHistoryItem> targets)
    {
        if (targets is null || targets.Count == 0)
        {
            return "-";
        }

        // Entries are grouped by TargetId, and a target counts only if all its entries succeeded.
        // For example, A succeeded, A failed and B succeeded give "1/2 hedef başarılı".
        var byTarget = targets.GroupBy(target => target.TargetId).ToList();
        var succeeded = byTarget.Count(group => group.All(target => target.Status == BackupTargetStatus.Succeeded));
        return $"{succeeded}/{byTarget.Count} hedef başarılı";
    }

    /// <summary>First line of the message, cut to maxLength characters with an ellipsis.</summary>
    public static string FormatShortError(string? message, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return "Bilinmeyen hata.";
        }

        var firstLine = message.Trim().Split('\n')[0].Trim();
        // The split is on '\n'; Trim drops a trailing '\r'. A cut line is exactly maxLength long,
        // the ellipsis included. A maxLength below 2 returns the whole line uncut.
        return firstLine.Length <= maxLength || maxLength < 2
            ? firstLine
            : firstLine[..(maxLength - 1)] + "…";
    }
}
