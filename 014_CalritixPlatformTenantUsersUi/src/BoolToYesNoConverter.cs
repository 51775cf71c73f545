/*
 * Two one-way WPF converters turn a flag into display text: only a boxed true gives the first
 * word, so false, null or any non-bool gives the second. ConvertBack always throws
 * NotSupportedException.
 */
using System; using System.Globalization; using System.Windows.Data;
namespace Calritix.Platform.TenantUsers.Ui;
public sealed class BoolToYesNoConverter : IValueConverter
{
    public object Convert(object value,Type targetType,object? parameter,CultureInfo culture)=>value is true?"Evet":"Hayır";
    public object ConvertBack(object value,Type targetType,object? parameter,CultureInfo culture)=>throw new NotSupportedException();
}
public sealed class BoolToActiveTextConverter : IValueConverter
{
    public object Convert(object value,Type targetType,object? parameter,CultureInfo culture)=>value is true?"Aktif":"Pasif";
    public object ConvertBack(object value,Type targetType,object? parameter,CultureInfo culture)=>throw new NotSupportedException();
}
