/*
 * Base class for module pages that builds Syncfusion grids and the toolbar, search, export and
 * print controls around them. A derived page gets a grid from WhiteGrid, lays it out with Root and
 * GridHeader, and fills it through BindGrid. BindGrid ties a search box to the grid through the
 * box's Tag, so the shared static TextChanged handler can find the grid again. When the grid
 * generates its columns, ID columns are dropped and the rest get upper-case Turkish headers. The
 * same column rules (hidden, technical, header text) then drive the column menu, the xlsx and CSV
 * export, and the printed FlowDocument. Most brushes are bound with SetResourceReference, so the
 * controls follow theme changes while the app runs.
 */
using System.Data;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

using Calritix.Ded.Desktop.Data;
using Calritix.Platform.MessageBox.Ui;

using Microsoft.Win32;

using Syncfusion.UI.Xaml.Grid;
using Syncfusion.UI.Xaml.Grid.Converter;
using Syncfusion.Windows.Tools.Controls;
using Syncfusion.XlsIO;

namespace Calritix.Ded.Desktop.Modules;

/// <summary>
/// Abstract UserControl that derived pages build on; it keeps no per-page state beyond the data
/// service and the message callback set in the constructor.
/// </summary>
public abstract class ModulePageBase : UserControl
{
    /// <summary>
    /// The data service is stored as given, without a null check. A null publishMessage becomes a
    /// no-op lambda, so every later PublishMessage call can run without checking for null.
    /// </summary>
    protected ModulePageBase(KestakipDataService dataService, Action<string> publishMessage)
    {
        DataService = dataService;
        PublishMessage = publishMessage ?? (_ => { });
        Padding = new Thickness(0);
    }

    /// <summary>
    /// Shared with derived pages so they load their tables from one service instance.
    /// </summary>
    protected KestakipDataService DataService { get; }
    protected Action<string> PublishMessage { get; }

    public static SfDataGrid WhiteGrid()
    {
        var grid = new SfDataGrid
        {
            AutoGenerateColumns = true,
            AllowSorting = true,
            AllowFiltering = true,
            FilterRowPosition = FilterRowPosition.Bottom,
            AllowResizingColumns = true,
            AllowDraggingColumns = true,
            AllowEditing = false,
            NavigationMode = NavigationMode.Cell,
            SelectionMode = GridSelectionMode.Single,
            ShowRowHeader = false,
            ShowGroupDropArea = false,
            GroupDropAreaText = "Gruplamak için kolon başlığını buraya sürükleyin",
            ColumnSizer = GridLengthUnitType.Auto,
            LiveDataUpdateMode = LiveDataUpdateMode.AllowDataShaping
        };
        // This handler runs once per generated column. It cancels ID-type columns, so they never
        // reach grid.Columns, and it gives the remaining columns readable headers.
        grid.AutoGeneratingColumn += SfGridOnAutoGeneratingColumn;
        // Looked up once at creation time from application resources, so the grid keeps this style
        // object even if the resource changes later.
        var groupDropAreaStyle = (Style)System.Windows.Application.Current.Resources["GroupDropAreaStyle"];
        grid.GroupDropAreaStyle = groupDropAreaStyle;

        // Syncfusion initializes column drag popup placement from the grid's popup canvas.
        // During WPF shutdown that method can get a null mouse point and crash on the UI
        // thread. Keep the header usable by ignoring that transient drag-indicator crash.
        grid.GridColumnDragDropController = new SafeGridColumnDragDropController(grid);

        // Grid header'ları kalın (Bold) görünsün.
        var headerStyle = new Style(typeof(GridHeaderCellControl));
        // Only the font weight changes; every other header property keeps the grid's default
        // style.
        headerStyle.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.Bold));
        grid.HeaderStyle = headerStyle;

        // Keyed by type with no x:Key, so the style applies implicitly to every ScrollBar inside
        // the grid's visual tree and leaves scroll bars elsewhere alone.
        grid.Resources.Add(typeof(ScrollBar), BuildThemedScrollBarStyle());
        return grid;
    }

    /// <summary>
    /// Builds a ScrollBar style whose track has invisible page buttons and a rounded thumb. The
    /// thumb style sits in the ScrollBar style's resources, so the bare Thumb element inside the
    /// parsed template picks it up implicitly.
    /// </summary>
    private static Style BuildThemedScrollBarStyle()
    {
        // Ok butonları olmayan ScrollBar şablonu; scroll thumb'ı temadan beslenen
        // ControlBorderBrush fırçasıyla dolduruluyor.
        var thumbTemplate = new ControlTemplate(typeof(Thumb));
        // Margin 2 insets the thumb inside the track, and corner radius 4 rounds it.
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        border.SetValue(FrameworkElement.MarginProperty, new Thickness(2));
        // A resource reference rather than a fixed value, so a theme switch recolours the thumb on
        // grids that already exist.
        border.SetResourceReference(Border.BackgroundProperty, "ControlBorderBrush");
        thumbTemplate.VisualTree = border;

        var thumbStyle = new Style(typeof(Thumb));
        thumbStyle.Setters.Add(new Setter(Control.TemplateProperty, thumbTemplate));

        // XamlReader.Parse runs on every call, which gives each grid its own template instance.
        // The repeat buttons have opacity 0 but can still be clicked, so clicking the empty track
        // still pages. The Horizontal trigger turns off IsDirectionReversed and switches the page
        // commands, so the same template serves both orientations.
        var template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
            """
            <ControlTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
                  xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml"
                  TargetType="ScrollBar">
    <Grid Background="Transparent">
        <Track x:Name="PART_Track" IsDirectionReversed="True">
            <Track.DecreaseRepeatButton>
                <RepeatButton x:Name="PART_DecreaseButton" Command="ScrollBar.PageUpCommand" Opacity="0" />
            </Track.DecreaseRepeatButton>
            <Track.IncreaseRepeatButton>
                <RepeatButton x:Name="PART_IncreaseButton" Command="ScrollBar.PageDownCommand" Opacity="0" />
            </Track.IncreaseRepeatButton>
            <Track.Thumb>
                <Thumb />
            </Track.Thumb>
        </Track>
    </Grid>
    <ControlTemplate.Triggers>
        <Trigger Property="Orientation" Value="Horizontal">
            <Setter TargetName="PART_Track" Property="IsDirectionReversed" Value="False" />
            <Setter TargetName="PART_DecreaseButton" Property="Command" Value="{x:Static ScrollBar.PageLeftCommand}" />
            <Setter TargetName="PART_IncreaseButton" Property="Command" Value="{x:Static ScrollBar.PageRightCommand}" />
        </Trigger>
    </ControlTemplate.Triggers>
</ControlTemplate>
""");

        // The transparent background lets the grid surface show through behind the thumb.
        var style = new Style(typeof(ScrollBar));
        style.Setters.Add(new Setter(Control.TemplateProperty, template));
        style.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
        // Without this entry the Thumb inside the template would use the default thumb look
        // instead of the rounded themed one.
        style.Resources.Add(typeof(Thumb), thumbStyle);
        return style;
    }

    /// <summary>
    /// The search box's colours are resource references, so it follows theme changes. GridHeader
    /// later replaces the bottom margin of 12 set here.
    /// </summary>
    protected static TextBox SearchBox()
    {
        var box = new TextBox
        {
            Width = 280,
            Height = 36,
            Margin = new Thickness(0, 0, 10, 12),
            Padding = new Thickness(10, 0, 10, 0),
            VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
            ToolTip = "Grid içinde ara"
        };
        box.SetResourceReference(Control.BackgroundProperty, "ContentBackground");
        box.SetResourceReference(Control.ForegroundProperty, "PrimaryTextBrush");
        box.SetResourceReference(Control.BorderBrushProperty, "BorderBrush");
        return box;
    }

    /// <summary>
    /// Two-row layout: the Auto row holds the header or toolbar, and the star row gives all
    /// remaining height to the grid.
    /// </summary>
    protected static Grid Root() => new()
    {
        RowDefinitions =
        {
            new RowDefinition { Height = GridLength.Auto },
            new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }
        }
    };

    /// <summary>
    /// Returns null in three cases: no DataRowView is selected, the bound table has no "ID" column,
    /// or the value is DBNull. An ID column is still present in the DataTable even though the grid
    /// hides it, so this lookup works.
    /// </summary>
    protected static int? SelectedId(SfDataGrid grid)
    {
        if (grid.SelectedItem is not DataRowView row) return null;
        if (!row.Row.Table.Columns.Contains("ID")) return null;
        // Convert.ToInt32 accepts any convertible numeric type, such as long or decimal, and
        // throws if the value does not fit in an int.
        return row["ID"] == DBNull.Value ? null : Convert.ToInt32(row["ID"], System.Globalization.CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Double-clicking anywhere on the grid, header included, runs the edit callback whenever
    /// SelectedItem holds a row at that moment. The callback is awaited inside an async event
    /// handler.
    /// </summary>
    protected static void WireDoubleClickToEdit(SfDataGrid grid, Func<Task> editSelectedAsync)
    {
        grid.MouseDoubleClick += async (_, _) =>
        {
            if (grid.SelectedItem is DataRowView) await editSelectedAsync();
        };
    }

    /// <summary>
    /// MessageBoxResult.No is the default result, so pressing Enter or closing the box counts as
    /// "do not delete". Only an explicit Yes returns true.
    /// </summary>
    protected bool ConfirmDelete(string message) =>
        AppMessageBox.Show(message, "Silme Onayı", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning, System.Windows.MessageBoxResult.No) == System.Windows.MessageBoxResult.Yes;

    protected void ShowWarning(string message, string title = "Uyarı") =>
        AppMessageBox.Show(message, title, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);

    /// <summary>
    /// Binds the table's DefaultView. A search box is optional; when given, it is wired to this
    /// grid.
    /// </summary>
    protected void BindGrid(SfDataGrid grid, DataTable table, TextBox? searchBox = null)
    {
        grid.ItemsSource = table.DefaultView;
        if (searchBox is null) return;
        // The static handler has no access to the page, so the grid travels in the box's Tag.
        // Binding the same box to another grid re-points it.
        searchBox.Tag = grid;
        // Removing the handler before adding it keeps exactly one subscription when BindGrid runs
        // again on a reload.
        searchBox.TextChanged -= SfSearchBoxOnTextChanged;
        searchBox.TextChanged += SfSearchBoxOnTextChanged;
        // After a reload, any text still in the box is searched again, so the filter survives the
        // new ItemsSource.
        if (!string.IsNullOrWhiteSpace(searchBox.Text))
            ApplySfSearch(grid, searchBox.Text);
    }

    /// <summary>
    /// Adds the elements in argument order to a horizontal StackPanel with a bottom gap of 12. An
    /// empty array gives an empty panel.
    /// </summary>
    public static StackPanel Toolbar(params UIElement[] buttons)
    {
        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        foreach (var button in buttons) panel.Children.Add(button);
        return panel;
    }

    // Sol butonlar solda; sağ butonlar ve arama kutusu sağda yan yana
    protected DockPanel GridHeader(TextBox searchBox, SplitButtonAdv[] leftButtons, params UIElement[] rightButtons)
    {
        // LastChildFill is false, so the last child (the search box) keeps its own width instead
        // of stretching. Height 48 gives every overload the same header height.
        var panel = new DockPanel { LastChildFill = false, Height = 48 };
        var left = Toolbar(leftButtons);
        left.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        DockPanel.SetDock(left, Dock.Left);
        panel.Children.Add(left);
        var right = Toolbar(rightButtons);
        right.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        DockPanel.SetDock(right, Dock.Right);
        panel.Children.Add(right);
        searchBox.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        searchBox.Margin = new Thickness(0, 0, 10, 0);
        // DockPanel places right-docked children inward in the order they are added. The search
        // box is added after the right toolbar, so it sits just to the left of the right-hand
        // buttons.
        DockPanel.SetDock(searchBox, Dock.Right);
        panel.Children.Add(searchBox);
        return panel;
    }

    /// <summary>
    /// Same layout as the SplitButtonAdv overload, for any kind of left-hand elements.
    /// </summary>
    protected DockPanel GridHeader(TextBox searchBox, UIElement[] leftButtons, params UIElement[] rightButtons)
    {
        var panel = new DockPanel { LastChildFill = false, Height = 48 };
        var left = Toolbar(leftButtons);
        left.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        DockPanel.SetDock(left, Dock.Left);
        panel.Children.Add(left);
        var right = Toolbar(rightButtons);
        right.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        DockPanel.SetDock(right, Dock.Right);
        panel.Children.Add(right);
        searchBox.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        searchBox.Margin = new Thickness(0, 0, 10, 0);
        DockPanel.SetDock(searchBox, Dock.Right);
        panel.Children.Add(searchBox);
        return panel;
    }

    /// <summary>
    /// Variant that takes a single ready-made left element. Only a FrameworkElement can be centred
    /// vertically; any other UIElement keeps its alignment.
    /// </summary>
    protected DockPanel GridHeader(TextBox searchBox, UIElement leftContent, params UIElement[] rightButtons)
    {
        var panel = new DockPanel { LastChildFill = false, Height = 48 };
        if (leftContent is FrameworkElement leftFrameworkElement)
            leftFrameworkElement.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        DockPanel.SetDock(leftContent, Dock.Left);
        panel.Children.Add(leftContent);
        var right = Toolbar(rightButtons);
        right.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        DockPanel.SetDock(right, Dock.Right);
        panel.Children.Add(right);
        searchBox.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        searchBox.Margin = new Thickness(0, 0, 10, 0);
        DockPanel.SetDock(searchBox, Dock.Right);
        panel.Children.Add(searchBox);
        return panel;
    }

    /// <summary>
    /// Column chooser button. The menu is rebuilt on every click, so it always shows the grid's
    /// current columns and their visibility. Technical ID columns are left out.
    /// </summary>
    protected ButtonAdv ColumnButton(SfDataGrid grid)
    {
        var button = ActionButton("☷", "Kolonlar");
        button.Click += (_, _) =>
        {
            var menu = new ContextMenu();
            foreach (var column in grid.Columns)
            {
                if (IsTechnicalColumn(column.MappingName)) continue;
                // Checked means visible, so the starting state is the inverse of IsHidden.
                var item = new MenuItem { Header = column.HeaderText, IsCheckable = true, IsChecked = !column.IsHidden };
                // Each item's handler gets its own copy of the column.
                var captured = column;
                // A checkable MenuItem toggles IsChecked before it raises Click, so this line
                // reads the new state. Unchecking an item hides its column.
                item.Click += (_, _) => captured.IsHidden = !item.IsChecked;
                menu.Items.Add(item);
            }
            menu.PlacementTarget = button;
            menu.IsOpen = true;
        };
        return button;
    }

    protected ButtonAdv ExportButton(SfDataGrid grid, string title)
    {
        var button = ActionButton("⇩", "Dışa Aktar");
        // Runs ExportGrid with the title that was given when the button was built.
        button.Click += (_, _) => ExportGrid(grid, title);
        return button;
    }

    protected ButtonAdv PrintButton(SfDataGrid grid, string title)
    {
        var button = ActionButton("⎙", "Yazdır");
        button.Click += (_, _) => PrintGrid(grid, title);
        return button;
    }

    protected ButtonAdv RefreshButton(Func<Task> loadAsync)
    {
        var button = ActionButton("↻", "Yenile");
        // The load is awaited inside the click handler. The button stays enabled, so further
        // clicks can start more loads.
        button.Click += async (_, _) => await loadAsync();
        return button;
    }

    // Butonlarda kullanılan ikon geometrileri (anahtar: ikon karakteri veya adı)
    private static readonly Dictionary<string, string> IconPaths = new()
    {
        ["+"] = "M11,9H13V7H11M11,17H13V11H11M12,2A10,10 0 0,0 2,12A10,10 0 0,0 12,22A10,10 0 0,0 22,12A10,10 0 0,0 12,2M12,4A8,8 0 0,1 20,12A8,8 0 0,1 12,20A8,8 0 0,1 4,12A8,8 0 0,1 12,4Z",
        ["✎"] = "M20.71,7.04C21.1,6.65 21.1,6 20.71,5.63L18.37,3.29C18,2.9 17.35,2.9 16.96,3.29L15.12,5.12L18.87,8.87M3,17.25V21H6.75L17.81,9.93L14.06,6.18L3,17.25Z",
        ["×"] = "M19,6.41L17.59,5L12,10.59L6.41,5L5,6.41L10.59,12L5,17.59L6.41,19L12,13.41L17.59,19L19,17.59L13.41,12L19,6.41Z",
        ["↻"] = "M17.65,6.35C16.2,4.9 14.21,4 12,4A8,8 0 0,0 4,12A8,8 0 0,0 12,20C15.73,20 18.84,17.45 19.73,14H17.65C16.83,16.33 14.61,18 12,18A6,6 0 0,1 6,12A6,6 0 0,1 12,6C13.66,6 15.14,6.69 16.22,7.78L13,11H20V4L17.65,6.35Z",
        ["⇩"] = "M5,20H19V18H5M19,9H15V3H9V9H5L12,16L19,9Z",
        ["excel"] = "M14,2H6A2,2 0 0,0 4,4V20A2,2 0 0,0 6,22H18A2,2 0 0,0 20,20V8L14,2M15.8,20H14L12,16.6L10,20H8.2L11.1,15.5L8.2,11H10L12,14.4L14,11H15.8L12.9,15.5L15.8,20M13,9V3.5L18.5,9H13Z",
        ["pdf"] = "M12,10.5H13V13.5H12V10.5M7,11.5H8V10.5H7V11.5M20,6V18A2,2 0 0,1 18,20H6A2,2 0 0,1 4,18V6A2,2 0 0,1 6,4H18A2,2 0 0,1 20,6M9.5,10.5A1.5,1.5 0 0,0 8,9H5.5V15H7V13H8A1.5,1.5 0 0,0 9.5,11.5V10.5M14.5,10.5A1.5,1.5 0 0,0 13,9H10.5V15H13A1.5,1.5 0 0,0 14.5,13.5V10.5M18.5,9H15.5V15H17V13H18.5V11.5H17V10.5H18.5V9Z",
        ["⎙"] = "M18,3H6V7H18M17,12A1,1 0 0,1 16,11A1,1 0 0,1 17,10A1,1 0 0,1 18,11A1,1 0 0,1 17,12M15,19H9V14H15M17,8H7C5.34,8 4,9.34 4,11V17H8V21H16V17H20V11C20,9.34 18.66,8 17,8Z",
        ["☷"] = "M3,9H21V7H3M3,13H21V11H3M3,17H21V15H3",
        ["⌕"] = "M9.5,3A6.5,6.5 0 0,1 16,9.5C16,11.11 15.41,12.59 14.44,13.73L14.71,14H15.5L20.5,19L19,20.5L14,15.5V14.71L13.73,14.44C12.59,15.41 11.11,16 9.5,16A6.5,6.5 0 0,1 3,9.5A6.5,6.5 0 0,1 9.5,3M9.5,5C7,5 5,7 5,9.5C5,12 7,14 9.5,14C12,14 14,12 14,9.5C14,7 12,5 9.5,5Z",
        ["☰"] = "M3,18H21V16H3M3,13H21V11H3M3,6V8H21V6H3",
        ["▾"] = "M7,10L12,15L17,10H7Z",
    };

    /// <summary>
    /// Builds a themed button whose content is an optional icon path followed by a text label. The
    /// base style comes from application resources, and the colours are resource references. An
    /// icon key not found in IconPaths shows the text only.
    /// </summary>
    public static Syncfusion.Windows.Tools.Controls.ButtonAdv ActionButton(string icon, string text)
    {
        var btn = new Syncfusion.Windows.Tools.Controls.ButtonAdv
        {
            Height = 36,
            MinWidth = 96,
            Margin = new Thickness(0, 0, 8, 0),
            Padding = new Thickness(12, 0, 12, 0),
            BorderThickness = new Thickness(1),
            Style = (Style)System.Windows.Application.Current.Resources["ActionButtonAdvStyle"]
        };
        btn.SetResourceReference(Control.BackgroundProperty, "ContentBackground");
        btn.SetResourceReference(Control.ForegroundProperty, "ContentForeground");
        btn.SetResourceReference(Control.BorderBrushProperty, "BorderBrush");
        var sp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        if (!string.IsNullOrWhiteSpace(icon) && IconPaths.TryGetValue(icon, out var data))
        {
            // The stored geometry is parsed into a new Geometry for each button and scaled
            // uniformly into a 16×16 box.
            var path = new System.Windows.Shapes.Path { Data = System.Windows.Media.Geometry.Parse(data), Width = 16, Height = 16, Stretch = System.Windows.Media.Stretch.Uniform, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
            path.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "PrimaryTextBrush");
            sp.Children.Add(path);
        }
        var label = new TextBlock { Text = text, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        label.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryTextBrush");
        sp.Children.Add(label);
        btn.Content = sp;
        // Dims the content rather than relying on the template: 1 when enabled, 0.4 when disabled.
        // It runs once now and again on each IsEnabledChanged.
        void UpdateOpacity() => sp.Opacity = btn.IsEnabled ? 1 : 0.4;
        UpdateOpacity();
        btn.IsEnabledChanged += (_, _) => UpdateOpacity();
        return btn;
    }

    /// <summary>
    /// Button with the "☰" icon that opens a context menu below itself. The menu is built once, and
    /// its item headers show the icon character as text, not a geometry. Each handler is attached
    /// directly to its item's Click.
    /// </summary>
    protected static ButtonAdv ActionMenuButton(string text, params (string Icon, string Text, RoutedEventHandler Handler)[] actions)
    {
        var button = ActionButton("☰", text);
        var menu = new ContextMenu();
        foreach (var (icon, itemText, handler) in actions)
        {
            var item = new MenuItem { Header = $"{icon}  {itemText}" };
            item.Click += handler;
            menu.Items.Add(item);
        }
        button.Click += (_, _) =>
        {
            // PlacementTarget is set on each open so the menu is positioned against this button.
            menu.PlacementTarget = button;
            menu.IsOpen = true;
        };
        return button;
    }

    /// <summary>
    /// Split button whose Label also carries the icon character. When the key exists in IconPaths,
    /// a 14×14 path is added through IconTemplate. Each item gets its own icon and text header and
    /// keeps its own handler. The DropDownMenuGroup holding the items becomes the button's Content.
    /// </summary>
    protected static SplitButtonAdv DropDownButton(string icon, string text, params (string Icon, string Text, RoutedEventHandler Handler)[] items)
    {
        var button = new SplitButtonAdv
        {
            Height = 36,
            MinWidth = 96,
            Margin = new Thickness(0, 0, 8, 0),
            Padding = new Thickness(12, 0, 12, 0),
            BorderThickness = new Thickness(1),
            SizeMode = SizeMode.Small,
            DropDirection = DropDirection.BottomLeft,
            Label = string.IsNullOrWhiteSpace(icon) ? text : $"{icon}  {text}",
            Style = (Style)System.Windows.Application.Current.Resources["ActionSplitButtonAdvStyle"]
        };
        button.SetResourceReference(Control.BackgroundProperty, "ContentBackground");
        button.SetResourceReference(Control.ForegroundProperty, "PrimaryTextBrush");
        button.SetResourceReference(Control.BorderBrushProperty, "BorderBrush");
        if (!string.IsNullOrWhiteSpace(icon) && IconPaths.TryGetValue(icon, out var headerData))
        {
            // A DataTemplate is used because IconTemplate takes a template, so
            // FrameworkElementFactory builds the path there rather than a live Path instance.
            var template = new DataTemplate();
            var path = new FrameworkElementFactory(typeof(System.Windows.Shapes.Path));
            path.SetValue(System.Windows.Shapes.Path.DataProperty, System.Windows.Media.Geometry.Parse(headerData));
            path.SetValue(FrameworkElement.WidthProperty, 14.0);
            path.SetValue(FrameworkElement.HeightProperty, 14.0);
            path.SetValue(System.Windows.Shapes.Shape.StretchProperty, System.Windows.Media.Stretch.Uniform);
            path.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "PrimaryTextBrush");
            template.VisualTree = path;
            button.IconTemplate = template;
        }
        var menu = new DropDownMenuGroup();
        menu.SetResourceReference(Control.BackgroundProperty, "ContentBackground");
        foreach (var (itemIcon, itemText, handler) in items)
        {
            var item = new DropDownMenuItem { HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            item.SetResourceReference(Control.BackgroundProperty, "ContentBackground");
            var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            if (!string.IsNullOrWhiteSpace(itemIcon) && IconPaths.TryGetValue(itemIcon, out var itemData))
            {
                var p = new System.Windows.Shapes.Path { Data = System.Windows.Media.Geometry.Parse(itemData), Width = 14, Height = 14, Stretch = System.Windows.Media.Stretch.Uniform, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
                p.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "PrimaryTextBrush");
                content.Children.Add(p);
            }
            var tb = new TextBlock { Text = itemText, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            tb.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryTextBrush");
            content.Children.Add(tb);
            item.Header = content;
            item.Click += handler;
            menu.Items.Add(item);
        }
        button.Content = menu;
        return button;
    }

    /// <summary>
    /// Asks for a file name, then writes xlsx when the chosen extension is .xlsx and CSV for any
    /// other extension. A cancelled dialog returns silently. Failures while exporting or saving are
    /// caught and reported through PublishMessage rather than thrown.
    /// </summary>
    protected void ExportGrid(SfDataGrid grid, string title)
    {
        if (grid.ItemsSource is null)
        {
            PublishMessage("Dışa aktarılacak veri bulunamadı.");
            return;
        }

        // The suggested name is the title plus a yyyyMMdd-HHmm timestamp, and it defaults to
        // .xlsx. Picking the CSV filter changes only the extension the dialog appends.
        var dialog = new SaveFileDialog
        {
            Title = "Dışa aktar",
            Filter = "Excel Dosyası (*.xlsx)|*.xlsx|CSV Dosyası (*.csv)|*.csv",
            FileName = $"{title}-{DateTime.Now:yyyyMMdd-HHmm}.xlsx"
        };
        if (dialog.ShowDialog() != true) return;

        try
        {
            if (Path.GetExtension(dialog.FileName).Equals(".xlsx", StringComparison.OrdinalIgnoreCase))
            {
                // Başlık satırı koyu yeşil zemin üzerinde beyaz, kalın yazıyla
                var headerColor = new SolidColorBrush(System.Windows.Media.Color.FromRgb(27, 94, 32));
                // StartRowIndex 4 leaves rows 1 to 3 free for the title, company and creation-time
                // rows written below, so the grid's header row lands on row 4.
                var exportOptions = new ExcelExportingOptions
                {
                    ExcelVersion = ExcelVersion.Excel2016,
                    StartRowIndex = 4,
                    ExportingEventHandler = (sender, e) =>
                    {
                        if (e.CellType == ExportCellType.HeaderCell)
                        {
                            e.CellStyle.BackGroundBrush = headerColor;
                            e.CellStyle.ForeGroundBrush = System.Windows.Media.Brushes.White;
                            e.CellStyle.FontInfo.Bold = true;
                            // Handled tells the exporter to keep this style instead of its default
                            // header style. Only header cells are styled here; data cells keep the
                            // defaults.
                            e.Handled = true;
                        }
                    }
                };
                using var excelEngine = grid.ExportToExcel(grid.View, exportOptions);
                var workbook = excelEngine.Excel.Workbooks[0];
                var worksheet = workbook.Worksheets[0];
                // The sheet name is cut to 31 characters, which is the worksheet name limit. A
                // 40-character title keeps its first 31 characters.
                worksheet.Name = title.Length > 31 ? title[..31] : title;

                // ID columns were cancelled at generation time, so this count covers exactly the
                // exported columns. With 5 visible columns, the merges and the filter cover
                // columns 1 to 5.
                var visibleColumns = grid.Columns.Count(c => !c.IsHidden);
                // The filter range covers only row 4, the exported header row.
                worksheet.AutoFilters.FilterRange = worksheet.Range[4, 1, 4, visibleColumns];
                worksheet.Range[1, 1, 1, visibleColumns].Merge();
                worksheet[1, 1].Text = title;
                worksheet[1, 1].CellStyle.Font.Bold = true;
                worksheet[1, 1].CellStyle.Font.Size = 18;
                worksheet[1, 1].CellStyle.Font.RGBColor = System.Drawing.Color.FromArgb(27, 94, 32);
                worksheet[1, 1].CellStyle.VerticalAlignment = ExcelVAlign.VAlignCenter;
                worksheet.SetRowHeight(1, 30);

                // Reads the company name from settings. It falls back to a fixed name, so the
                // export still goes ahead if settings cannot be read.
                var firmaAdi = GetFirmaAdi();
                worksheet.Range[2, 1, 2, visibleColumns].Merge();
                worksheet[2, 1].Text = firmaAdi;
                worksheet[2, 1].CellStyle.Font.Bold = true;
                worksheet[2, 1].CellStyle.Font.Size = 14;

                worksheet.Range[3, 1, 3, visibleColumns].Merge();
                worksheet[3, 1].Text = $"Oluşturma Tarihi : {DateTime.Now:d.M.yyyy HH:mm}";
                worksheet[3, 1].CellStyle.Font.Size = 10;
                // The workbook is saved before the engine is disposed at the end of the using
                // scope.
                workbook.SaveAs(dialog.FileName);
                PublishMessage($"Dışa aktarıldı: {Path.GetFileName(dialog.FileName)}");
                if (AppMessageBox.Show("Dışa aktarıldı. Dosya açılsın mı?", title, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Information, System.Windows.MessageBoxResult.Yes) == System.Windows.MessageBoxResult.Yes)
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
            }
            else
            {
                // The CSV branch offers to open the containing folder rather than the file itself.
                ExportToCsv(grid, dialog.FileName);
                PublishMessage($"Dışa aktarıldı: {Path.GetFileName(dialog.FileName)}");
                if (AppMessageBox.Show("Dışa aktarıldı. Dosyanın bulunduğu klasör açılsın mı?", title, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Information, System.Windows.MessageBoxResult.Yes) == System.Windows.MessageBoxResult.Yes)
                {
                    var folder = Path.GetDirectoryName(dialog.FileName);
                    // Explorer is only started when the folder path is not empty and still exists.
                    if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
                        System.Diagnostics.Process.Start("explorer.exe", folder);
                }
            }
        }
        catch (Exception ex)
        {
            PublishMessage($"Dışa aktarma hatası: {ex.Message}");
        }
    }

    /// <summary>
    /// Prints only when the grid is bound to a DataView that has a table. The FlowDocument takes
    /// its page size from the chosen printer's printable area so rows paginate to fit. A cancelled
    /// print dialog returns without a message.
    /// </summary>
    protected void PrintGrid(SfDataGrid grid, string title)
    {
        if (grid.ItemsSource is not DataView view || view.Table is null)
        {
            PublishMessage("Yazdırılacak veri bulunamadı.");
            return;
        }

        var dialog = new System.Windows.Controls.PrintDialog();
        if (dialog.ShowDialog() != true) return;

        // The table is passed in so that columns the DataTable does not contain are dropped before
        // rows are read.
        var columns = GetVisibleColumns(grid, view.Table);
        var document = CreateFlowDocument(view, columns, title);
        document.PageWidth = dialog.PrintableAreaWidth;
        document.PageHeight = dialog.PrintableAreaHeight;
        dialog.PrintDocument(((System.Windows.Documents.IDocumentPaginatorSource)document).DocumentPaginator, title);
        PublishMessage("Yazıcıya gönderildi.");
    }

    /// <summary>
    /// Stacks the heading above the content with 16 of padding, puts them in a ScrollViewer, and
    /// wraps that in a themed bordered panel. The panel stretches to its container, with a small
    /// left margin.
    /// </summary>
    protected static Border SummaryPanel(string title, StackPanel content)
    {
        // Yatay kaydırma kapalı, dikey kaydırma gerektiğinde görünür.
        var heading = new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 14) };
        heading.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryTextBrush");
        var body = new StackPanel { Margin = new Thickness(16) };
        body.Children.Add(heading);
        body.Children.Add(content);
        var panel = new Border { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, VerticalAlignment = System.Windows.VerticalAlignment.Stretch, Margin = new Thickness(4, 0, 0, 0), BorderThickness = new Thickness(1), Child = new ScrollViewer { VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled, Content = body } };
        panel.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        panel.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        return panel;
    }

    /// <summary>
    /// Adds one caption/value row. The caption has a fixed width of 128 so values line up, and the
    /// value takes the rest of the line and wraps. emphasize only changes the value's weight to
    /// SemiBold.
    /// </summary>
    protected static void AddSummaryLine(StackPanel panel, string caption, object? value, bool emphasize = false)
    {
        var line = new DockPanel { Margin = new Thickness(0, 0, 0, 9), LastChildFill = true };
        var cap = new TextBlock { Text = caption, Width = 128 };
        cap.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
        var val = new TextBlock { Text = FormatSummaryValue(value), TextWrapping = TextWrapping.Wrap, FontWeight = emphasize ? FontWeights.SemiBold : FontWeights.Normal };
        val.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryTextBrush");
        line.Children.Add(cap);
        line.Children.Add(val);
        panel.Children.Add(line);
    }

    /// <summary>
    /// Formats values for summary panels. null and DBNull give "-". Decimal, double and float use
    /// N2 with Turkish separators, so 1234.5 becomes "1.234,50". DateTime gives dd.MM.yyyy.
    /// Anything else uses ToString, and a null result gives "-".
    /// </summary>
    protected static string FormatSummaryValue(object? value) => value switch
    {
        null or DBNull => "-",
        decimal amount => amount.ToString("N2", TurkishCulture),
        double amount => amount.ToString("N2", TurkishCulture),
        float amount => amount.ToString("N2", TurkishCulture),
        DateTime date => date.ToString("dd.MM.yyyy", TurkishCulture),
        _ => value.ToString() ?? "-"
    };

    /// <summary>
    /// Drives number and date formatting and the upper-casing of headers. Under tr-TR, upper-casing
    /// maps i to İ.
    /// </summary>
    private static readonly CultureInfo TurkishCulture = new("tr-TR");

    /// <summary>
    /// Otomatik üretilen sütunlardan teknik ID sütunlarını çıkarır, diğerlerine okunur başlık verir.
    /// </summary>
    private static void SfGridOnAutoGeneratingColumn(object? sender, AutoGeneratingColumnArgs e)
    {
        // Cancelling removes the column from grid.Columns. The value stays in the DataTable, where
        // SelectedId reads it.
        if (IsTechnicalColumn(e.Column.MappingName))
        {
            e.Cancel = true;
            return;
        }
        e.Column.HeaderText = GetDisplayHeader(e.Column.MappingName);
    }

    private static void SfSearchBoxOnTextChanged(object? sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // The pattern check ignores boxes whose Tag is not a grid, so an unbound box does nothing.
        if (sender is TextBox box && box.Tag is SfDataGrid grid)
            ApplySfSearch(grid, box.Text);
    }

    /// <summary>
    /// Text that is empty or only whitespace clears the search. Otherwise AllowFiltering makes the
    /// grid show only matching records instead of just highlighting them.
    /// </summary>
    private static void ApplySfSearch(SfDataGrid grid, string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            grid.SearchHelper.ClearSearch();
        else
        {
            grid.SearchHelper.AllowFiltering = true;
            grid.SearchHelper.Search(text);
        }
    }

    /// <summary>
    /// Columns for printing: not hidden, not technical, and present in the DataTable, so every
    /// row[SourceName] lookup in CreateFlowDocument finds its column. Each is paired with the
    /// header text currently shown.
    /// </summary>
    private static List<ExportColumn> GetVisibleColumns(SfDataGrid grid, DataTable table)
        => grid.Columns.Where(c => !c.IsHidden && !IsTechnicalColumn(c.MappingName) && table.Columns.Contains(c.MappingName))
            .Select(c => new ExportColumn(c.MappingName, c.HeaderText)).ToList();

    /// <summary>
    /// Writes a semicolon-separated file with a header row of column headers and one line per
    /// DataRowView in the bound view. Every field is quoted. It returns without writing when
    /// ItemsSource is not a DataView.
    /// </summary>
    private static void ExportToCsv(SfDataGrid grid, string fileName)
    {
        if (grid.ItemsSource is not DataView view) return;
        var columns = grid.Columns.Where(c => !c.IsHidden && !IsTechnicalColumn(c.MappingName)).ToList();
        var builder = new StringBuilder();
        builder.AppendLine(string.Join(";", columns.Select(c => Csv(c.HeaderText))));
        foreach (DataRowView row in view)
            builder.AppendLine(string.Join(";", columns.Select(c => Csv(row[c.MappingName]?.ToString() ?? string.Empty))));
        // Encoding.UTF8 writes a byte order mark at the start of the file.
        File.WriteAllText(fileName, builder.ToString(), Encoding.UTF8);
    }

    /// <summary>
    /// Builds a printable document: a 16-point title paragraph followed by one table. The table has
    /// one TableColumn per column and a single row group with a shaded header row first, then one
    /// row per view row in view order. Every value is written as plain text via ToString.
    /// </summary>
    private static System.Windows.Documents.FlowDocument CreateFlowDocument(DataView view, IReadOnlyList<ExportColumn> columns, string title)
    {
        var document = new System.Windows.Documents.FlowDocument { FontFamily = new System.Windows.Media.FontFamily("Segoe UI"), FontSize = 10, PagePadding = new Thickness(32) };
        document.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(title)) { FontSize = 16, FontWeight = FontWeights.SemiBold });
        var table = new System.Windows.Documents.Table();
        foreach (var _ in columns) table.Columns.Add(new System.Windows.Documents.TableColumn());
        var group = new System.Windows.Documents.TableRowGroup();
        var header = new System.Windows.Documents.TableRow();
        foreach (var column in columns) header.Cells.Add(new System.Windows.Documents.TableCell(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(column.Header))) { FontWeight = FontWeights.SemiBold, Background = System.Windows.Media.Brushes.AliceBlue });
        group.Rows.Add(header);
        foreach (DataRowView row in view)
        {
            var record = new System.Windows.Documents.TableRow();
            foreach (var column in columns) record.Cells.Add(new System.Windows.Documents.TableCell(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(row[column.SourceName]?.ToString() ?? string.Empty))));
            group.Rows.Add(record);
        }
        table.RowGroups.Add(group);
        document.Blocks.Add(table);
        return document;
    }

    /// <summary>
    /// Matches names that are exactly "ID" or end with "_ID", ignoring case. "Personel_ID" and "id"
    /// match; "IDTCNO" and "PersonelID" do not. Null or blank names never match.
    /// </summary>
    private static bool IsTechnicalColumn(string name) =>
        !string.IsNullOrWhiteSpace(name) && (string.Equals(name, "ID", StringComparison.OrdinalIgnoreCase) || name.EndsWith("_ID", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Bilinen sütun adları için grid'lerde gösterilen büyük harfli Türkçe başlıklar.
    /// </summary>
    private static readonly Dictionary<string, string> KnownHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        ["UsersName"] = "KULLANICI ADI",
        ["YetkiDosyIslemleri"] = "YETKİ DOSYA İŞLEMİ",
        ["YetkiHesaplamaIslemleri"] = "YETKİ HESAPLAMA İŞLEMİ",
        ["YetkiTanimlamaIslemleri"] = "YETKİ TANIMLAMA İŞLEMİ",
        ["Yetki5"] = "YÖNETİCİ",
        ["Aktif"] = "AKTİF",
        ["IcraDai"] = "İCRA DAİRESİ",
        ["IcraDairesi"] = "İCRA DAİRESİ",
        ["Sehir"] = "ŞEHİR",
        ["Telefon"] = "TELEFON",
        ["EPosta"] = "E-POSTA",
        ["KontaktKisi"] = "KONTAKT KİŞİ",
        ["UNVAN"] = "BANKA",
        ["IBAN"] = "IBAN",
        ["HESAPNO"] = "HESAP NO",
        ["TC"] = "TC",
        ["SICILNO"] = "SİCİL NO",
        ["ISYERI"] = "İŞYERİ",
        ["IsyeriAdi"] = "İŞYERİ ADI",
        ["IDTCNO"] = "TC KİMLİK NO",
        ["ADI"] = "ADI",
        ["SOYADI"] = "SOYADI",
        ["AdSoyad"] = "AD SOYAD",
        ["AP"] = "AKTİF/PASİF",
        ["KYK"] = "KYK",
        ["IseGirisTarihi"] = "İŞE GİRİŞ TARİHİ",
        ["IstenAyrilisTarihi"] = "İŞTEN AYRILIŞ TARİHİ",
        ["Kaynak"] = "KAYNAK",
        ["DosyaNo"] = "DOSYA NO",
        ["KesintiTip"] = "KESİNTİ TİPİ",
        ["Oncelik"] = "ÖNCELİK",
        ["BorcTutar"] = "BORÇ TUTARI",
        ["EkTutar"] = "EK TUTAR",
        ["OdenenTutar"] = "ÖDENEN TUTAR",
        ["KalanTutar"] = "KALAN TUTAR",
        ["Durum"] = "DURUM",
        ["KayTarihi"] = "KAYIT TARİHİ",
        ["Alacakli"] = "ALACAKLI",
        ["Tarih"] = "TARİH",
        ["DosyaNot"] = "DOSYA NOT",
        ["Yil"] = "YIL",
        ["Ay"] = "AY",
        ["ToplamTutar"] = "BU DÖNEM ÖDENEN",
        ["DonemButcesi"] = "DÖNEM BÜTÇESİ",
        ["OdemeButcesi"] = "ÖDEME BÜTÇESİ",
        ["OdemeSonrasiKalan"] = "ÖDEME SONRASI KALAN BORÇ",
        ["ToplamDosyaTutari"] = "TOPLAM DOSYA TUTARI",
        ["ToplamOdenen"] = "TOPLAM ÖDENEN",
        ["Kalan"] = "KALAN BORÇ",
        ["Sira"] = "SIRA",
        ["DosyaTip"] = "DOSYA TİPİ",
        ["TriggeredBy"] = "TETİKLEYEN",
        ["StartedAt"] = "BAŞLANGIÇ",
        ["FinishedAt"] = "BİTİŞ",
        ["Status"] = "DURUM",
        ["Message"] = "MESAJ",
        ["AffectedCount"] = "ETKİLENEN KAYIT",
        ["Kullanici"] = "KULLANICI",
        ["Islem"] = "İŞLEM",
        ["Isyeri"] = "İŞYERİ",
        ["ToplamPersonel"] = "TOPLAM PERSONEL",
        ["AktifPersonel"] = "AKTİF PERSONEL",
        ["PasifPersonel"] = "PASİF PERSONEL",
        ["IstenAyrilan"] = "İŞTEN AYRILAN",
        ["KyklPersonel"] = "KYK'Lİ PERSONEL",
        ["AktifDosyaSayisi"] = "AKTİF DOSYA SAYISI",
        ["ToplamBorc"] = "TOPLAM BORÇ",
        ["ToplamKalanBorc"] = "TOPLAM KALAN BORÇ",
        ["IsyeriKodu"] = "İŞYERİ KODU",
        ["PersonelSayisi"] = "PERSONEL SAYISI",
        ["KanonikIsyeriAdi"] = "KANONİK İŞYERİ ADI"
    };

    /// <summary>
    /// Known names take their mapped header first. Otherwise underscores become spaces. A name with
    /// no lower-case letter is just upper-cased, so "ODEME_TARIHI" becomes "ODEME TARIHI".
    /// Mixed-case names get a space before each capital after the first character, so "KayitSayisi"
    /// becomes "KAYİT SAYİSİ" under tr-TR, and "TCNo" becomes "T C NO".
    /// </summary>
    private static string GetDisplayHeader(string col)
    {
        if (KnownHeaders.TryGetValue(col, out var known)) return known;
        var space = col.Replace('_', ' ');
        if (!space.Any(char.IsLower)) return space.ToUpper(TurkishCulture);
        var sb = new StringBuilder();
        foreach (var ch in space)
        {
            // camelCase / PascalCase'i kelimelere ayır ("NetTutar" → "NET TUTAR")
            if (sb.Length > 0 && char.IsUpper(ch)) sb.Append(' ');
            sb.Append(ch);
        }
        return sb.ToString().ToUpper(TurkishCulture);
    }

    /// <summary>
    /// Wraps a value in double quotes and doubles any quotes inside it, so He said "hi" is written
    /// as "He said ""hi""". Semicolons and line breaks inside a value stay within its quoted field.
    /// </summary>
    private static string Csv(string value) => "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    /// <summary>
    /// Any exception from reading settings, or a blank company name, gives the fixed fallback name,
    /// so the export header always has text.
    /// </summary>
    private static string GetFirmaAdi()
    {
        try
        {
            var settings = new Calritix.Ded.Desktop.Security.ApplicationSettingsStore().Read();
            return !string.IsNullOrWhiteSpace(settings.ActivationCompanyName) ? settings.ActivationCompanyName : "Calritix Kesinti Takip";
        }
        catch
        {
            return "Calritix Kesinti Takip";
        }
    }

    /// <summary>
    /// Looks up a brush in three steps: first the key itself, then a mapped theme key for four
    /// known names, and finally a new solid brush of the fallback colour. It returns the brush
    /// object found at call time, so unlike SetResourceReference it does not follow later theme
    /// changes.
    /// </summary>
    protected static System.Windows.Media.Brush GetThemeBrush(string key, System.Windows.Media.Color fallback)
    {
        var resources = System.Windows.Application.Current.Resources;
        if (resources.Contains(key) && resources[key] is System.Windows.Media.Brush brush) return brush;

        var themeKey = key switch
        {
            "PrimaryTextBrush" => "ContentForeground",
            "SecondaryTextBrush" => "SecondaryForeground",
            "BorderBrush" => "BorderAlt",
            "ContentBackground" => "ContentBackground",
            _ => null
        };
        if (themeKey is not null && resources.Contains(themeKey) && resources[themeKey] is System.Windows.Media.Brush themeBrush) return themeBrush;

        return new System.Windows.Media.SolidColorBrush(fallback);
    }

    /// <summary>
    /// Pairs the DataTable column name used to read values with the header text printed above it.
    /// </summary>
    private sealed record ExportColumn(string SourceName, string Header);

    /// <summary>
    /// Replaces the grid's default column drag controller, so it applies to every grid built by
    /// WhiteGrid.
    /// </summary>
    private sealed class SafeGridColumnDragDropController : GridColumnDragDropController
    {
        public SafeGridColumnDragDropController(SfDataGrid dataGrid)
            : base(dataGrid)
        {
        }

        /// <summary>
        /// Only NullReferenceException is swallowed; any other exception from the base method still
        /// propagates. When the exception is swallowed, only that one position update of the drag
        /// indicator is skipped.
        /// </summary>
        protected override void OnPopupContentPositionChanged(double horizontalDelta, double verticalDelta, System.Windows.Point mousePointOverGrid)
        {
            try
            {
                base.OnPopupContentPositionChanged(horizontalDelta, verticalDelta, mousePointOverGrid);
            }
            catch (NullReferenceException)
            {
                // Dragging a column header can occasionally lose its UI context during app shutdown.
                // Dropping the animated indicator update keeps the app alive without changing data.
            }
        }
    }
}
