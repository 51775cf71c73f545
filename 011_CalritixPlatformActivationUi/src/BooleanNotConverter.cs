/*
 * WPF value converter that inverts a bool in both directions, shared through one static instance.
 */
using System.Globalization;
using System.Windows.Data;

namespace Calritix.Platform.Activation.Ui;

public sealed class BooleanNotConverter : IValueConverter
{
	public static readonly BooleanNotConverter Instance = new BooleanNotConverter();

	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		if (!(value is bool flag))
		{
			// Non-bool input passes through unchanged, and null becomes false.
			return value ?? false;
		}
		return !flag;
	}

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
	{
		if (!(value is bool flag))
		{
			return value ?? false;
		}
		return !flag;
	}
}
