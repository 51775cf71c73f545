using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;
using System.Windows.Media;
using Syncfusion.UI.Xaml.Grid;

namespace Calritix.Platform.Ui.Behaviors;

/// <summary>
/// Gives a data grid the flat "modern" look of the Calritix dialogs: no row header, no vertical
/// lines, light horizontal separators, a faint alternating row tint and no outer border. The
/// grid's previous values come back when the behavior is removed.
/// </summary>
public sealed class SfDataGridModernUiBehavior : Behavior<SfDataGrid>
{
    private static readonly Brush SeparatorBrush = Freeze(new SolidColorBrush(Color.FromRgb(0xE5, 0xE7, 0xEB)));
    private static readonly Brush AlternatingRowBrush = Freeze(new SolidColorBrush(Color.FromRgb(0xF9, 0xFA, 0xFB)));

    private DataGridHeadersVisibility previousHeadersVisibility;
    private DataGridGridLinesVisibility previousGridLinesVisibility;
    private Brush? previousHorizontalGridLinesBrush;
    private Brush? previousAlternatingRowBackground;
    private Thickness previousBorderThickness;

    protected override void OnAttached()
    {
        base.OnAttached();
        var grid = AssociatedObject;
        previousHeadersVisibility = grid.HeadersVisibility;
        previousGridLinesVisibility = grid.GridLinesVisibility;
        previousHorizontalGridLinesBrush = grid.HorizontalGridLinesBrush;
        previousAlternatingRowBackground = grid.AlternatingRowBackground;
        previousBorderThickness = grid.BorderThickness;

        grid.HeadersVisibility = DataGridHeadersVisibility.Column;
        grid.GridLinesVisibility = DataGridGridLinesVisibility.Horizontal;
        grid.HorizontalGridLinesBrush = SeparatorBrush;
        grid.AlternatingRowBackground = AlternatingRowBrush;
        grid.BorderThickness = new Thickness(0);
    }

    protected override void OnDetaching()
    {
        var grid = AssociatedObject;
        grid.HeadersVisibility = previousHeadersVisibility;
        grid.GridLinesVisibility = previousGridLinesVisibility;
        grid.HorizontalGridLinesBrush = previousHorizontalGridLinesBrush;
        grid.AlternatingRowBackground = previousAlternatingRowBackground;
        grid.BorderThickness = previousBorderThickness;
        base.OnDetaching();
    }

    private static Brush Freeze(Brush brush)
    {
        brush.Freeze();
        return brush;
    }
}
