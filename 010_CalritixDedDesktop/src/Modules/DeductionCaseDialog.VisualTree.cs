using System.Windows;
using System.Windows.Media;

namespace Calritix.Ded.Desktop.Modules;

public partial class DeductionCaseDialog
{
    /// <summary>
    /// Depth-first search of the visual tree below parent; the first element of type T wins, and
    /// null means the template has not produced one yet.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        var count = VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T match) return match;
            var nested = FindVisualChild<T>(child);
            if (nested is not null) return nested;
        }
        return null;
    }
}
