/*
 * Turns a selection flag into one of two fixed labels for the new-tenant or existing-tenant path;
 * conversion is one-way only.
 */
using System.Globalization;
using System.Windows.Data;

namespace Calritix.Platform.Activation.Ui;

public sealed class NewTenantPathTextConverter : IValueConverter
{
	public static readonly NewTenantPathTextConverter Instance = new NewTenantPathTextConverter();

	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		// Anything other than true, including null or a non-bool value, yields the existing-tenant
		// label.
		if (value is bool isSelected && isSelected)
		{
			return "Yeni Kiracı Kaydı";
		}
		return "Var Olan Kiracı (Aktivasyon Anahtarı ile)";
	}

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
	{
		throw new NotSupportedException();
	}
}
