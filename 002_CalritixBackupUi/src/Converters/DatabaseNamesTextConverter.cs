/*
 * Two-way text binding between a list of database names and an editable comma-separated string.
 */
using System.Globalization;
using System.Windows.Data;

namespace Calritix.Backup.Ui.Converters;

/// <summary>
/// Converts a list of database names to comma-separated text and back.
/// </summary>
public sealed class DatabaseNamesTextConverter : IValueConverter
{
    /// <summary>
    /// Only a List&lt;string&gt; is joined; null or any other type shows as empty text.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is List<string> names ? string.Join(", ", names) : string.Empty;

    /// <summary>
    /// For example, " a, A,,b " yields [a, b]: blank pieces are dropped, pieces are trimmed, and
    /// later case-insensitive duplicates are removed, keeping the first spelling.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        (value as string ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
}
