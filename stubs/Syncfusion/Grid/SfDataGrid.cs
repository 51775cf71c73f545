// Stand-in for Syncfusion WPF (Syncfusion.UI.Xaml.Grid.SfDataGrid), which is not available here.
// A plain WPF DataGrid whose columns, selection and events take the SfDataGrid shape the code uses.
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Syncfusion.UI.Xaml.Grid;

public enum GridSelectionMode { None, Single, Multiple, Extended }
public enum GridSelectionUnit { Row, Cell, Any }
public enum NavigationMode { Cell, Row }
public enum EditTrigger { OnDoubleTap, OnTap }
public enum FilterRowPosition { None, Top, Bottom }
public enum LiveDataUpdateMode { Default, AllowDataShaping }
public enum GridLengthUnitType { None, Auto, Star }

public delegate void GridSelectionChangedEventHandler(object sender, GridSelectionChangedEventArgs e);
public delegate void AutoGeneratingColumnEventHandler(object sender, AutoGeneratingColumnArgs e);
public delegate void CurrentCellValueChangedEventHandler(object sender, CurrentCellValueChangedEventArgs e);
public delegate void CurrentCellEndEditEventHandler(object sender, CurrentCellEndEditEventArgs e);

public class SfDataGrid : DataGrid
{
    /// <summary>
    /// GridSelectionMode.None maps to single selection in this stub, so rows stay selectable,
    /// unlike SfDataGrid, where None turns selection off. Multiple maps to Extended, which needs
    /// Ctrl or Shift, whereas SfDataGrid's Multiple toggles a row on each plain click.
    /// </summary>
    public static new readonly DependencyProperty SelectionModeProperty = DependencyProperty.Register(
        nameof(SelectionMode), typeof(GridSelectionMode), typeof(SfDataGrid),
        new FrameworkPropertyMetadata(GridSelectionMode.Single, (d, e) => ((DataGrid)d).SelectionMode =
            (GridSelectionMode)e.NewValue is GridSelectionMode.Multiple or GridSelectionMode.Extended ? DataGridSelectionMode.Extended : DataGridSelectionMode.Single));

    public static new readonly DependencyProperty SelectionUnitProperty = DependencyProperty.Register(
        nameof(SelectionUnit), typeof(GridSelectionUnit), typeof(SfDataGrid),
        new FrameworkPropertyMetadata(GridSelectionUnit.Row, (d, e) => ((DataGrid)d).SelectionUnit = (GridSelectionUnit)e.NewValue switch
        {
            GridSelectionUnit.Cell => DataGridSelectionUnit.Cell,
            GridSelectionUnit.Any => DataGridSelectionUnit.CellOrRowHeader,
            _ => DataGridSelectionUnit.FullRow
        }));

    private readonly ObservableCollection<object> _selectedItems = new();
    private ICollectionViewAdv? _view;
    private string? _searchText;
    private bool _allowEditing;
    private bool _showRowHeader;
    private double _headerRowHeight = double.NaN;
    private GridLengthUnitType _columnSizer;
    private Style? _headerStyle;

    public SfDataGrid()
    {
        Columns = new Columns();
        Columns.CollectionChanged += OnColumnsChanged;
        SearchHelper = new SearchHelper(this);
        IsReadOnly = true;
        CanUserAddRows = false;
        CanUserDeleteRows = false;
        base.SelectionMode = DataGridSelectionMode.Single;
        HeadersVisibility = DataGridHeadersVisibility.Column;
        AddHandler(ToggleButton.CheckedEvent, new RoutedEventHandler(OnCellToggled));
        AddHandler(ToggleButton.UncheckedEvent, new RoutedEventHandler(OnCellToggled));
    }

    public new Columns Columns { get; }

    /// <summary>The selected rows' items, kept in step with the grid's selection.</summary>
    public new ObservableCollection<object> SelectedItems => _selectedItems;

    public new GridSelectionMode SelectionMode { get => (GridSelectionMode)GetValue(SelectionModeProperty); set => SetValue(SelectionModeProperty, value); }

    public new GridSelectionUnit SelectionUnit { get => (GridSelectionUnit)GetValue(SelectionUnitProperty); set => SetValue(SelectionUnitProperty, value); }

    public new event GridSelectionChangedEventHandler? SelectionChanged;

    public new event AutoGeneratingColumnEventHandler? AutoGeneratingColumn;

    public event CurrentCellValueChangedEventHandler? CurrentCellValueChanged;

    public event CurrentCellEndEditEventHandler? CurrentCellEndEdit;

    /// <summary>Columns follow it unless they set their own AllowEditing; false makes the grid read-only.</summary>
    public bool AllowEditing
    {
        get => _allowEditing;
        set
        {
            _allowEditing = value;
            IsReadOnly = !value;
        }
    }

    public bool AllowSorting { get => CanUserSortColumns; set => CanUserSortColumns = value; }

    /// <summary>
    /// Column resizing keeps the WPF DataGrid default of true in this stub, while SfDataGrid's
    /// AllowResizingColumns defaults to false.
    /// </summary>
    public bool AllowResizingColumns { get => CanUserResizeColumns; set => CanUserResizeColumns = value; }

    /// <summary>
    /// Column reordering is likewise on by default here, whereas SfDataGrid's AllowDraggingColumns
    /// defaults to false.
    /// </summary>
    public bool AllowDraggingColumns { get => CanUserReorderColumns; set => CanUserReorderColumns = value; }

    public bool ShowRowHeader
    {
        get => _showRowHeader;
        set
        {
            _showRowHeader = value;
            HeadersVisibility = value ? DataGridHeadersVisibility.All : DataGridHeadersVisibility.Column;
        }
    }

    public double HeaderRowHeight
    {
        get => _headerRowHeight;
        set
        {
            _headerRowHeight = value;
            ColumnHeaderHeight = value;
        }
    }

    /// <summary>Width rule for columns without a fixed width.</summary>
    public GridLengthUnitType ColumnSizer
    {
        get => _columnSizer;
        set
        {
            _columnSizer = value;
            ColumnWidth = value switch
            {
                GridLengthUnitType.Star => new DataGridLength(1, DataGridLengthUnitType.Star),
                GridLengthUnitType.Auto => DataGridLength.Auto,
                _ => DataGridLength.SizeToHeader
            };
        }
    }

    /// <summary>Style for the column headers (TargetType <see cref="GridHeaderCellControl"/>); its setters style the headers.</summary>
    public Style? HeaderStyle
    {
        get => _headerStyle;
        set
        {
            _headerStyle = value;
            if (value is null)
            {
                ColumnHeaderStyle = null;
                return;
            }

            var headerStyle = new Style(typeof(DataGridColumnHeader));
            foreach (var setter in value.Setters.OfType<Setter>()) headerStyle.Setters.Add(new Setter(setter.Property, setter.Value, setter.TargetName));
            ColumnHeaderStyle = headerStyle;
        }
    }

    /// <summary>Tap-to-edit starts editing an editable cell on the first click.</summary>
    public EditTrigger EditTrigger { get; set; } = EditTrigger.OnDoubleTap;

    /// <summary>
    /// NavigationMode is only stored in this stub; keyboard navigation stays by cell even when it
    /// is set to Row, unlike SfDataGrid.
    /// </summary>
    public NavigationMode NavigationMode { get; set; } = NavigationMode.Cell;

    // Filter row, grouping and live data shaping are not drawn by this stand-in; the settings are kept for callers.
    public bool AllowFiltering { get; set; }
    public FilterRowPosition FilterRowPosition { get; set; }
    public bool AllowGrouping { get; set; }
    public bool ShowGroupDropArea { get; set; }
    public string GroupDropAreaText { get; set; } = string.Empty;
    public Style? GroupDropAreaStyle { get; set; }
    public LiveDataUpdateMode LiveDataUpdateMode { get; set; }
    public GridColumnDragDropController? GridColumnDragDropController { get; set; }

    public SearchHelper SearchHelper { get; }

    /// <summary>The rows as shown (sorted, filtered and searched); null while there is no ItemsSource.</summary>
    public ICollectionViewAdv? View => ItemsSource is null ? null : _view ??= new GridCollectionViewAdv(this);

    internal void ApplySearch(string? text)
    {
        _searchText = string.IsNullOrEmpty(text) ? null : text;
        Items.Refresh();
    }

    /// <summary>True when the item has a visible column whose value contains the search text.</summary>
    internal bool MatchesSearch(object? item)
        => _searchText is null
           || Columns.Where(c => !c.IsHidden).Any(c => c.ValueOf(item)?.ToString()?.Contains(_searchText, StringComparison.CurrentCultureIgnoreCase) == true);

    protected override DependencyObject GetContainerForItemOverride() => new VirtualizingCellsControl();

    protected override void OnLoadingRow(DataGridRowEventArgs e)
    {
        base.OnLoadingRow(e);
        e.Row.Visibility = MatchesSearch(e.Row.Item) ? Visibility.Visible : Visibility.Collapsed;
    }

    protected override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
    {
        foreach (var column in Columns.Where(c => c.IsAutoGenerated).ToList()) Columns.Remove(column);
        base.OnItemsSourceChanged(oldValue, newValue);
    }

    /// <summary>Replaces the DataGrid's own generated column with a <see cref="GridColumn"/> the handlers can change or cancel.</summary>
    protected override void OnAutoGeneratingColumn(DataGridAutoGeneratingColumnEventArgs e)
    {
        e.Cancel = true;
        var type = Nullable.GetUnderlyingType(e.PropertyType) ?? e.PropertyType;
        GridColumn column = type == typeof(bool) ? new GridCheckBoxColumn()
            : type == typeof(DateTime) || type == typeof(DateTimeOffset) ? new GridDateTimeColumn()
            : IsNumeric(type) ? new GridNumericColumn()
            : new GridTextColumn();
        column.MappingName = e.PropertyName;

        var args = new AutoGeneratingColumnArgs(column);
        AutoGeneratingColumn?.Invoke(this, args);
        if (args.Cancel || args.Column is null) return;
        args.Column.IsAutoGenerated = true;
        Columns.Add(args.Column);
    }

    protected override void OnSelectionChanged(SelectionChangedEventArgs e)
    {
        base.OnSelectionChanged(e);
        foreach (var item in e.RemovedItems) _selectedItems.Remove(item);
        foreach (var item in e.AddedItems) if (!_selectedItems.Contains(item)) _selectedItems.Add(item);
        SelectionChanged?.Invoke(this, new GridSelectionChangedEventArgs());
    }

    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseLeftButtonDown(e);
        if (EditTrigger != EditTrigger.OnTap || IsReadOnly) return;

        var cell = FindAncestor<DataGridCell>(e.OriginalSource as DependencyObject);
        if (cell is null || cell.IsEditing || cell.IsReadOnly) return;
        if (!cell.IsFocused) cell.Focus();
        CurrentCell = new DataGridCellInfo(cell);
        // A check box toggles with this first click.
        if (BeginEdit(e) && cell.Column is DataGridCheckBoxColumn) e.Handled = true;
    }

    protected override void OnCellEditEnding(DataGridCellEditEndingEventArgs e)
    {
        base.OnCellEditEnding(e);
        if (e.Cancel) return;
        var args = CellArgs(e.Column);
        var committed = e.EditAction == DataGridEditAction.Commit;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            if (committed) CurrentCellValueChanged?.Invoke(this, args);
            CurrentCellEndEdit?.Invoke(this, new CurrentCellEndEditEventArgs());
        });
    }

    private void OnCellToggled(object sender, RoutedEventArgs e)
    {
        var cell = FindAncestor<DataGridCell>(e.OriginalSource as DependencyObject);
        if (cell is null || !cell.IsEditing) return;
        var args = CellArgs(cell.Column);
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () => CurrentCellValueChanged?.Invoke(this, args));
    }

    private CurrentCellValueChangedEventArgs CellArgs(DataGridColumn column)
    {
        var columnIndex = Columns.Select(c => c.Column).ToList().IndexOf(column) + (ShowRowHeader ? 1 : 0);
        return new CurrentCellValueChangedEventArgs(new RowColumnIndex(columnIndex));
    }

    private void OnColumnsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        foreach (GridColumn column in e.OldItems ?? Array.Empty<GridColumn>()) column.Grid = null;
        base.Columns.Clear();
        foreach (var column in Columns)
        {
            column.Grid = this;
            base.Columns.Add(column.Column);
        }
    }

    private static bool IsNumeric(Type type) => Type.GetTypeCode(type) is >= TypeCode.SByte and <= TypeCode.Decimal;

    private static T? FindAncestor<T>(DependencyObject? element) where T : DependencyObject
    {
        while (element is not null and not T)
            element = element is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
        return element as T;
    }
}

/// <summary>The grid's rows in display order.</summary>
public interface ICollectionViewAdv : IEnumerable
{
    void Refresh();
}

/// <summary>
/// Enumerates only the grid's items that pass the search and offers nothing beyond enumeration and
/// Refresh, unlike Syncfusion's view with its Records, Filter and grouping members.
/// </summary>
internal sealed class GridCollectionViewAdv(SfDataGrid grid) : ICollectionViewAdv
{
    public IEnumerator GetEnumerator()
        => grid.Items.Cast<object>().Where(item => item != CollectionView.NewItemPlaceholder && grid.MatchesSearch(item)).GetEnumerator();

    public void Refresh() => grid.Items.Refresh();
}

/// <summary>Search over the grid's visible columns.</summary>
public class SearchHelper
{
    private readonly SfDataGrid _grid;

    internal SearchHelper(SfDataGrid grid) => _grid = grid;

    public bool AllowFiltering { get; set; }

    /// <summary>Hides the rows without a match when <see cref="AllowFiltering"/> is set; this stand-in highlights nothing.</summary>
    public void Search(string text)
    {
        if (AllowFiltering) _grid.ApplySearch(text);
    }

    public void ClearSearch() => _grid.ApplySearch(null);
}

/// <summary>
/// Carries no added or removed items in this stub, while SfDataGrid's arguments list both, so
/// handlers here can only read SelectedItems.
/// </summary>
public class GridSelectionChangedEventArgs : EventArgs
{
}

public class AutoGeneratingColumnArgs : CancelEventArgs
{
    public AutoGeneratingColumnArgs(GridColumn column) => Column = column;

    public GridColumn Column { get; set; }
}

/// <summary>
/// Carries only a column index; Syncfusion's RowColumnIndex also has a RowIndex.
/// </summary>
public readonly struct RowColumnIndex
{
    public RowColumnIndex(int columnIndex) => ColumnIndex = columnIndex;

    public int ColumnIndex { get; }
}

public class CurrentCellValueChangedEventArgs : EventArgs
{
    internal CurrentCellValueChangedEventArgs(RowColumnIndex rowColumnIndex) => RowColumnIndex = rowColumnIndex;

    public RowColumnIndex RowColumnIndex { get; }
}

/// <summary>
/// Carries no cell position in this stub, unlike SfDataGrid's arguments, which give the
/// RowColumnIndex of the edited cell.
/// </summary>
public class CurrentCellEndEditEventArgs : EventArgs
{
    internal CurrentCellEndEditEventArgs()
    {
    }
}

public static class GridIndexResolver
{
    /// <summary>Turns a column index that counts the row header into an index into <see cref="SfDataGrid.Columns"/>.</summary>
    public static int ResolveToGridVisibleColumnIndex(this SfDataGrid dataGrid, int columnIndex)
        => columnIndex - (dataGrid.ShowRowHeader ? 1 : 0);
}

/// <summary>Column header cell; styles targeting it are applied to the grid's headers through <see cref="SfDataGrid.HeaderStyle"/>.</summary>
public class GridHeaderCellControl : DataGridColumnHeader
{
}

/// <summary>The grid's row container.</summary>
public class VirtualizingCellsControl : DataGridRow
{
}

public class DataRowBase
{
    public object? RowData { get; internal set; }
}

/// <summary>Column drag handling of the grid; this stand-in shows no drag popup, so there is nothing to position.</summary>
public class GridColumnDragDropController
{
    public GridColumnDragDropController(SfDataGrid dataGrid) => DataGrid = dataGrid;

    protected SfDataGrid DataGrid { get; }

    protected virtual void OnPopupContentPositionChanged(double horizontalDelta, double verticalDelta, Point mousePointOverGrid)
    {
    }
}
