/*
 * Shows or hides provider-specific UI according to the bound provider kind, with the converter
 * parameter naming which group of providers the element belongs to.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Calritix.Backup.Shared.Databases;

namespace Calritix.Backup.Ui.Converters;

/// <summary>
/// Switch değerine göre provider header'ları gösterir/gizler.
/// </summary>
public sealed class DatabaseProviderVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A value that is not a provider kind, or a missing parameter, always hides the element.
        if (value is not DatabaseProviderKind kind || parameter is null) return Visibility.Collapsed;
        // "Credentials" covers every provider except SQL Server; an unknown parameter name hides
        // the element.
        var visible = parameter.ToString() switch
        {
            "SqlServer" => kind == DatabaseProviderKind.SqlServer,
            "Credentials" => kind != DatabaseProviderKind.SqlServer,
            "SingleDatabase" => kind is DatabaseProviderKind.MongoDb or DatabaseProviderKind.Redis or DatabaseProviderKind.MyCnf,
            "All" => true,
            _ => false,
        };
        return visible ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Binding.DoNothing leaves the source value unchanged.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
