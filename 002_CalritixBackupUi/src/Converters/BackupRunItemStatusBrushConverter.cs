/*
 * Picks a theme brush for a backup run item's status by resource key, for one-way display
 * bindings; any other status or a non-status value gets the secondary text brush.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Calritix.Backup.Application.Backup;

namespace Calritix.Backup.Ui.Converters;

/// <summary>
/// Backup run item status enum'ını renk kodlarına çevirir, tamamlanan-failed-blocked-skipped-queued olanlar için farklı renkler.
/// </summary>
public sealed class BackupRunItemStatusBrushConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var key = value is BackupRunItemStatus s ? s switch
        {
            BackupRunItemStatus.Completed => "SuccessBrush",
            BackupRunItemStatus.Failed => "DangerBrush",
            BackupRunItemStatus.Blocked => "WarningBrush",
            BackupRunItemStatus.Preparing or BackupRunItemStatus.Running => "AccentBrush",
            BackupRunItemStatus.Skipped => "DisabledForegroundBrush",
            _ => "SecondaryTextBrush",
        } : "SecondaryTextBrush";
        // Falls back to a fixed gray when there is no current application, the key is not found,
        // or the resource is not a Brush.
        return System.Windows.Application.Current?.TryFindResource(key) as Brush ?? Brushes.Gray;
    }

    /// <summary>
    /// One-way only: writing a colour back into a status is not supported.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
