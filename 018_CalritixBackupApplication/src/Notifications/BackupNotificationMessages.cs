/*
 * Turns a run result into the status filter, the Turkish status labels, the one-line summary and
 * the HTML report that the channels send. The summary and the report share the status label. Byte
 * sizes go through FormatBytes, and times are shown in the machine's local time zone.
 */
using System.Net;
using System.Text;
using Calritix.Backup.Application.Backup;
using Calritix.Backup.Shared.Backup;

namespace Calritix.Backup.Application.Notifications;

/// <summary>The short texts and the HTML report the notification channels send for a run.</summary>
public static class BackupNotificationMessages
{
    /// <summary>Which runs a channel reports, from its NotifyOn* switches.</summary>
    public static bool ShouldNotify(BackupRunStatus status, bool onSuccess, bool onPartial, bool onFailure) => status switch
    {
        BackupRunStatus.Succeeded => onSuccess,
        BackupRunStatus.Partial => onPartial,
        BackupRunStatus.Running => false,
        _ => onFailure,
    };

    /// <summary>
    /// The fallback label covers Running and any status not listed above.
    /// </summary>
    public static string DescribeStatus(BackupRunStatus status) => status switch
    {
        BackupRunStatus.Succeeded => "Başarılı",
        BackupRunStatus.Partial => "Kısmen başarılı",
        BackupRunStatus.Failed => "Başarısız",
        BackupRunStatus.Cancelled => "İptal edildi",
        BackupRunStatus.Interrupted => "Yarıda kesildi",
        _ => "Çalışıyor",
    };

    public static string ShortText(string productName, BackupRunResult result)
    {
        // Counts only Succeeded targets; for example, two of three succeeded gives "2/3 hedef" in
        // the text.
        var succeeded = result.TargetResults.Count(target => target.Status == BackupTargetStatus.Succeeded);
        // Trim removes the trailing space left when Message is empty.
        return $"{productName}: yedekleme {DescribeStatus(result.Status).ToLowerInvariant()} ({result.StartedAt.ToLocalTime():dd.MM.yyyy HH:mm}, {succeeded}/{result.TargetResults.Count} hedef). {result.Message}".Trim();
    }

    public static string HtmlReport(string productName, string companyName, BackupRunResult result)
    {
        // Every value from the result is HTML-encoded, with null treated as empty, so names and
        // messages cannot break the markup.
        static string E(string? text) => WebUtility.HtmlEncode(text ?? string.Empty);
        var html = new StringBuilder()
            .Append("<html><body style=\"font-family:Segoe UI,Arial,sans-serif\">")
            .Append($"<h2>{E(productName)} - Yedekleme {E(DescribeStatus(result.Status))}</h2>")
            .Append($"<p>Çalıştırma: {E(result.RunId)}<br/>Başlangıç: {result.StartedAt.ToLocalTime():dd.MM.yyyy HH:mm:ss}<br/>Bitiş: {result.FinishedAt.ToLocalTime():dd.MM.yyyy HH:mm:ss}</p>")
            .Append($"<p>{E(result.Message)}</p>");
        // A table is written only when it has rows, so a run with no database dumps shows no
        // database section.
        if (result.DatabaseResults.Count > 0)
        {
            html.Append("<h3>Veritabanları</h3><table border=\"1\" cellpadding=\"4\" cellspacing=\"0\"><tr><th>Kaynak</th><th>Veritabanı</th><th>Boyut</th></tr>");
            foreach (var database in result.DatabaseResults)
            {
                html.Append($"<tr><td>{E(database.SourceName)}</td><td>{E(database.DatabaseName)}</td><td>{FormatBytes(database.SizeBytes)}</td></tr>");
            }

            html.Append("</table>");
        }

        if (result.TargetResults.Count > 0)
        {
            html.Append("<h3>Hedefler</h3><table border=\"1\" cellpadding=\"4\" cellspacing=\"0\"><tr><th>Hedef</th><th>Durum</th><th>Nesne</th><th>Boyut</th><th>Mesaj</th></tr>");
            foreach (var target in result.TargetResults)
            {
                // The target status is written as its enum name, not as a Turkish label.
                html.Append($"<tr><td>{E(target.TargetName)}</td><td>{E(target.Status.ToString())}</td><td>{E(target.ObjectKey)}</td><td>{FormatBytes(target.SizeBytes)}</td><td>{E(target.Message)}</td></tr>");
            }

            html.Append("</table>");
        }

        return html.Append($"<p style=\"color:#888\">{E(companyName)}</p></body></html>").ToString();
    }

    public static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        var unit = 0;
        // Divides by 1024 until the value drops below 1024 or the unit reaches TB. For example,
        // 1536 gives 1.5 KB, and 2^50 bytes stops at 1024 TB. A negative input stays in B.
        while (value >= 1024 && unit < units.Length - 1)
        {
            value /= 1024;
            unit++;
        }

        // The "0.##" format keeps at most two decimals in the current culture's format: 1,500,000
        // bytes becomes 1.43 MB.
        return $"{value:0.##} {units[unit]}";
    }
}
