using System.Globalization;
using System.Windows.Data;

using Calritix.Platform.Common.Localization;

namespace Calritix.Bvas.Ui.Converters;

/// <summary>
/// Shows an enum value by its [Display(Name)] text, through the platform's DisplayNameExtensions.
/// </summary>
public sealed class EnumDisplayNameConverter : IValueConverter
{
    public static string GetDisplayName(Enum value) => value.GetDisplayName();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is Enum e ? GetDisplayName(e) : value;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}
