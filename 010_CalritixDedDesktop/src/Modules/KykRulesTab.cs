/*
 * Shows and edits one case's deduction rules for a fixed list of earning items, keeping every
 * change in memory until SaveAsync runs. LoadAsync fetches deduction-type and earning-item
 * definitions from the data service, then the case's stored rules, and merges them into one
 * DataTable with a row per earning item, which the grid binds to. The toolbar writes one amount
 * type, value and deduction type into every checked row. The side form edits only the selected
 * row, and its button turns on only when a field differs from that row. Load failures and warnings
 * go out through LoadError instead of being thrown.
 */
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.Windows.Shared;
using Syncfusion.Windows.Tools.Controls;
using Calritix.Ded.Desktop.Data;

namespace Calritix.Ded.Desktop.Modules;

public sealed class KykRulesTab : UserControl
{
    /// <summary>
    /// Supplies the definition lists, the stored rules and the per-row save calls.
    /// </summary>
    private readonly KestakipDataService _dataService;
    private readonly ComboBox _amountTypeComboBox = new();
    private readonly DoubleTextBox _valueTextBox = new() { NumberDecimalDigits = 2, ShowSpinButton = false };
    private readonly ComboBox _deductionTypeComboBox = new();
    private readonly ButtonAdv _applyButton = ModulePageBase.ActionButton("✓", "Uygula");
    private readonly ButtonAdv _selectAllButton = ModulePageBase.ActionButton("☑", "Tümünü Seç");
    private readonly ButtonAdv _clearSelectionButton = ModulePageBase.ActionButton("☐", "Seçimi Kaldır");
    private readonly SfDataGrid _grid = ModulePageBase.WhiteGrid();
    /// <summary>
    /// When null, LoadAsync stops after loading the definitions and the grid stays empty;
    /// ReloadAsync sets it.
    /// </summary>
    private int? _caseId;
    /// <summary>
    /// The right-side controls mirror the grid's selected row and are written back to it only by
    /// BtnApplyChanges_Click.
    /// </summary>
    private readonly TextBlock _rightKazancTipLabel = new() { FontWeight = FontWeights.Bold, FontSize = 14, Margin = new Thickness(0, 0, 0, 10), HorizontalAlignment = HorizontalAlignment.Center };
    private readonly ComboBox _rightAmountTypeCombo = new();
    private readonly DoubleTextBox _rightValueTextBox = new() { NumberDecimalDigits = 2, ShowSpinButton = false };
    private readonly TextBlock _rightUnitLabel = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(5, 0, 0, 0), FontWeight = FontWeights.Bold };
    private readonly ComboBox _rightDeductionTypeCombo = new();
    private readonly CheckBox _rightPuantajCheck = new() { Content = "Puantaja Yansıt" };
    private readonly TextBox _rightDescriptionTextBox = new();
    private readonly ButtonAdv _applyChangesButton = new() { Content = "Değişiklikleri Satıra Kaydet", Margin = new Thickness(0, 20, 0, 0), FontWeight = FontWeights.Bold, IsEnabled = false };
    /// <summary>
    /// True while Grid_SelectionChanged copies a row into the side form, so each control's change
    /// handler skips the comparison mid-fill and the button state is worked out once afterwards.
    /// </summary>
    private bool _isPopulatingRightForm;
    /// <summary>
    /// Deduction code to description, case-insensitive, used to fill KesintiTipAdi whenever a code
    /// is written into a row.
    /// </summary>
    private Dictionary<string, string> _kesintiTipNames = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Earning-item code to name; its keys decide which rows the grid shows, one row each, in the
    /// dictionary's enumeration order.
    /// </summary>
    private Dictionary<string, string> _kykNames = new(StringComparer.OrdinalIgnoreCase);

    public event Action<string>? LoadError;

    /// <summary>
    /// The UI is built at once, but data loads only when the control is first shown or ReloadAsync
    /// is called.
    /// </summary>
    public KykRulesTab(KestakipDataService dataService, int? caseId)
    {
        _dataService = dataService;
        _caseId = caseId;
        Content = CreateContent();
        // Loads on a Loaded event only while the grid has no source yet, so showing the tab again
        // keeps unsaved edits; ReloadAsync reloads explicitly.
        Loaded += async (_, _) =>
        {
            if (_grid.ItemsSource == null)
            {
                await LoadAsync();
            }
        };
    }

    /// <summary>
    /// Replaces the grid's source, so any edits not yet saved through SaveAsync are dropped.
    /// </summary>
    public async Task ReloadAsync(int caseId)
    {
        _caseId = caseId;
        await LoadAsync();
    }

    /// <summary>
    /// Lays out a toolbar row above a content row, and splits the content 6:4 between the grid and
    /// the side form.
    /// </summary>
    private UIElement CreateContent()
    {
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // Selecting index 0 makes "Tutar" the starting amount type for the toolbar.
        _amountTypeComboBox.Items.Add("Tutar");
        _amountTypeComboBox.Items.Add("Oran");
        _amountTypeComboBox.SelectedIndex = 0;
        _amountTypeComboBox.SetResourceReference(Control.BackgroundProperty, "ControlBackgroundBrush");
        _amountTypeComboBox.SetResourceReference(Control.ForegroundProperty, "PrimaryTextBrush");
        _amountTypeComboBox.SetResourceReference(Control.BorderBrushProperty, "ControlBorderBrush");
        _valueTextBox.SetResourceReference(Control.BackgroundProperty, "ControlBackgroundBrush");
        _valueTextBox.SetResourceReference(Control.ForegroundProperty, "PrimaryTextBrush");
        _valueTextBox.SetResourceReference(Control.BorderBrushProperty, "ControlBorderBrush");
        // Both deduction combos show the ACIKLAMA column and select by the Code column of the view
        // LoadAsync assigns to them.
        _deductionTypeComboBox.DisplayMemberPath = "ACIKLAMA";
        _deductionTypeComboBox.SelectedValuePath = "Code";
        _deductionTypeComboBox.SetResourceReference(Control.BackgroundProperty, "ControlBackgroundBrush");
        _deductionTypeComboBox.SetResourceReference(Control.ForegroundProperty, "PrimaryTextBrush");
        _deductionTypeComboBox.SetResourceReference(Control.BorderBrushProperty, "ControlBorderBrush");

        // Every toolbar input change re-checks whether Apply can run.
        _amountTypeComboBox.SelectionChanged += (_, _) => UpdateToolbarButtonStates();
        _amountTypeComboBox.SelectionChanged += (_, _) => UpdateValueMaxLimit();
        _valueTextBox.ValueChanged += (_, _) => UpdateToolbarButtonStates();
        _valueTextBox.LostFocus += (_, _) => UpdateToolbarButtonStates();
        _deductionTypeComboBox.SelectionChanged += (_, _) => UpdateToolbarButtonStates();

        // Sets the first limit for the default "Tutar" selection before any selection change has
        // fired.
        UpdateValueMaxLimit();

        var toolbarGrid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        // Columns 0–5 hold three label/editor pairs, because AddCompact puts the label at a column
        // and the editor at the next. Column 6 takes the remaining width for the buttons.
        for (var index = 0; index < 7; index++)
        {
            toolbarGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = index switch
                {
                    0 => new GridLength(86),
                    1 => new GridLength(120),
                    2 => new GridLength(58),
                    3 => new GridLength(120),
                    4 => new GridLength(100),
                    5 => new GridLength(150),
                    _ => new GridLength(1, GridUnitType.Star)
                }
            });
        }
        AddCompact(toolbarGrid, 0, 0, "Tutar/Oran", _amountTypeComboBox);
        AddCompact(toolbarGrid, 0, 2, "Değer", _valueTextBox);
        AddCompact(toolbarGrid, 0, 4, "Kesinti Tipi", _deductionTypeComboBox);
        _applyButton.Click += (_, _) => ApplyToSelectedRows();
        _selectAllButton.Click += (_, _) => { SetAllSelection(true); UpdateToolbarButtonStates(); };
        _clearSelectionButton.Click += (_, _) => { SetAllSelection(false); UpdateToolbarButtonStates(); };
        var actions = ModulePageBase.Toolbar(_applyButton, _selectAllButton, _clearSelectionButton);
        Grid.SetColumn(actions, 6);
        toolbarGrid.Children.Add(actions);

        Grid.SetRow(toolbarGrid, 0);
        root.Children.Add(toolbarGrid);

        var contentGrid = new Grid();
        contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6, GridUnitType.Star) });
        contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });

        // Only the Secim checkbox column can be edited in the grid; the other values change
        // through the toolbar or the side form.
        _grid.IsReadOnly = false;
        _grid.AutoGenerateColumns = false;
        _grid.SelectionMode = GridSelectionMode.Single;
        _grid.NavigationMode = NavigationMode.Cell;
        _grid.EditTrigger = EditTrigger.OnTap;

        // Each MappingName must match a column name of the table LoadAsync builds, or the cell
        // stays empty.
        _grid.Columns.Add(new GridCheckBoxColumn { MappingName = "Secim", HeaderText = "Seçim", Width = 60, AllowEditing = true });
        _grid.Columns.Add(new GridTextColumn { MappingName = "KazancTipAdi", HeaderText = "Kazanç Tipi", Width = 200, AllowEditing = false });
        _grid.Columns.Add(new GridTextColumn { MappingName = "TutarOran", HeaderText = "Tutar/Oran", Width = 90, AllowEditing = false });
        _grid.Columns.Add(new GridNumericColumn { MappingName = "Deger", HeaderText = "Değer", Width = 90, AllowEditing = false, NumberDecimalDigits = 2 });
        _grid.Columns.Add(new GridTextColumn { MappingName = "KesintiTipAdi", HeaderText = "Kesinti Tipi", Width = 150, AllowEditing = false });

        Grid.SetColumn(_grid, 0);
        contentGrid.Children.Add(_grid);

        var rightForm = BuildRightEditForm();
        Grid.SetColumn(rightForm, 1);
        contentGrid.Children.Add(rightForm);

        Grid.SetRow(contentGrid, 1);
        root.Children.Add(contentGrid);

        // A selection change fills the side form; a Secim checkbox change refreshes the toolbar
        // buttons.
        _grid.SelectionChanged += Grid_SelectionChanged;
        _grid.CurrentCellValueChanged += Grid_CurrentCellValueChanged;

        return root;
    }

    /// <summary>
    /// Every input here calls UpdateApplyChangesButtonState, so the save-to-row button follows
    /// whether the form differs from the selected row.
    /// </summary>
    private UIElement BuildRightEditForm()
    {
        var border = new Border
        {
            Margin = new Thickness(12, 0, 0, 0),
            Padding = new Thickness(15),
            CornerRadius = new CornerRadius(4)
        };
        border.SetResourceReference(Border.BackgroundProperty, "CardBackgroundBrush");

        var stack = new StackPanel();

        _rightKazancTipLabel.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryTextBrush");
        stack.Children.Add(_rightKazancTipLabel);

        stack.Children.Add(ThemedLabel("Tutar / Oran Tipi:", new Thickness(0, 5, 0, 2)));
        _rightAmountTypeCombo.Items.Add("Tutar");
        _rightAmountTypeCombo.Items.Add("Oran");
        _rightAmountTypeCombo.Height = 28;
        _rightAmountTypeCombo.SetResourceReference(Control.BackgroundProperty, "ControlBackgroundBrush");
        _rightAmountTypeCombo.SetResourceReference(Control.ForegroundProperty, "PrimaryTextBrush");
        _rightAmountTypeCombo.SetResourceReference(Control.BorderBrushProperty, "ControlBorderBrush");
        // This handler is attached before the state check, so the value is clamped before the
        // comparison sees it.
        _rightAmountTypeCombo.SelectionChanged += RightAmountTypeCombo_SelectionChanged;
        _rightAmountTypeCombo.SelectionChanged += (_, _) => UpdateApplyChangesButtonState();
        stack.Children.Add(_rightAmountTypeCombo);

        stack.Children.Add(ThemedLabel("Değer:", new Thickness(0, 8, 0, 2)));
        var valueGrid = new Grid();
        valueGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        valueGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        _rightValueTextBox.Height = 28;
        _rightValueTextBox.SetResourceReference(Control.BackgroundProperty, "ControlBackgroundBrush");
        _rightValueTextBox.SetResourceReference(Control.ForegroundProperty, "PrimaryTextBrush");
        _rightValueTextBox.SetResourceReference(Control.BorderBrushProperty, "ControlBorderBrush");
        _rightValueTextBox.ValueChanged += (_, _) => UpdateApplyChangesButtonState();
        _rightValueTextBox.LostFocus += (_, _) => UpdateApplyChangesButtonState();
        Grid.SetColumn(_rightValueTextBox, 0);
        valueGrid.Children.Add(_rightValueTextBox);

        _rightUnitLabel.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryTextBrush");
        Grid.SetColumn(_rightUnitLabel, 1);
        valueGrid.Children.Add(_rightUnitLabel);

        stack.Children.Add(valueGrid);

        stack.Children.Add(ThemedLabel("Kesinti Tipi:", new Thickness(0, 8, 0, 2)));
        _rightDeductionTypeCombo.DisplayMemberPath = "ACIKLAMA";
        _rightDeductionTypeCombo.SelectedValuePath = "Code";
        _rightDeductionTypeCombo.Height = 28;
        _rightDeductionTypeCombo.SetResourceReference(Control.BackgroundProperty, "ControlBackgroundBrush");
        _rightDeductionTypeCombo.SetResourceReference(Control.ForegroundProperty, "PrimaryTextBrush");
        _rightDeductionTypeCombo.SetResourceReference(Control.BorderBrushProperty, "ControlBorderBrush");
        _rightDeductionTypeCombo.SelectionChanged += (_, _) => UpdateApplyChangesButtonState();
        stack.Children.Add(_rightDeductionTypeCombo);

        _rightPuantajCheck.Margin = new Thickness(0, 12, 0, 8);
        _rightPuantajCheck.SetResourceReference(Control.ForegroundProperty, "PrimaryTextBrush");
        _rightPuantajCheck.Checked += (_, _) => UpdateApplyChangesButtonState();
        _rightPuantajCheck.Unchecked += (_, _) => UpdateApplyChangesButtonState();
        stack.Children.Add(_rightPuantajCheck);

        stack.Children.Add(ThemedLabel("Açıklama / Not:", new Thickness(0, 5, 0, 2)));
        _rightDescriptionTextBox.Height = 50;
        _rightDescriptionTextBox.TextWrapping = TextWrapping.Wrap;
        _rightDescriptionTextBox.SetResourceReference(Control.BackgroundProperty, "ControlBackgroundBrush");
        _rightDescriptionTextBox.SetResourceReference(Control.ForegroundProperty, "PrimaryTextBrush");
        _rightDescriptionTextBox.SetResourceReference(Control.BorderBrushProperty, "ControlBorderBrush");
        _rightDescriptionTextBox.TextChanged += (_, _) => UpdateApplyChangesButtonState();
        stack.Children.Add(_rightDescriptionTextBox);

        _applyChangesButton.SetResourceReference(FrameworkElement.StyleProperty, "ActionButtonAdvStyle");
        _applyChangesButton.Click += BtnApplyChanges_Click;
        stack.Children.Add(_applyChangesButton);

        border.Child = stack;
        return border;
    }

    /// <summary>
    /// Binds the foreground to the theme brush so the label follows theme changes.
    /// </summary>
    private static TextBlock ThemedLabel(string text, Thickness margin)
    {
        var label = new TextBlock { Text = text, Margin = margin };
        label.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryTextBrush");
        return label;
    }

    /// <summary>
    /// "Oran" is treated as a percentage, so the value is capped at 100 and clamped, e.g. 250
    /// becomes 100. Switching back to "Tutar" lifts the cap but keeps the clamped 100.
    /// </summary>
    private void RightAmountTypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var isPercent = _rightAmountTypeCombo.SelectedItem?.ToString() == "Oran";
        _rightUnitLabel.Text = isPercent ? " %" : " TL";
        _rightValueTextBox.MaxValue = isPercent ? 100 : double.MaxValue;
        if (_rightValueTextBox.Value > _rightValueTextBox.MaxValue)
        {
            _rightValueTextBox.Value = _rightValueTextBox.MaxValue;
        }
    }

    /// <summary>
    /// When nothing is selected, only the button is disabled; the form keeps showing the last row's
    /// values.
    /// </summary>
    private void Grid_SelectionChanged(object sender, GridSelectionChangedEventArgs e)
    {
        var rowView = _grid.SelectedItem as DataRowView;
        if (rowView == null)
        {
            _applyChangesButton.IsEnabled = false;
            return;
        }

        _isPopulatingRightForm = true;
        _rightKazancTipLabel.Text = rowView["KazancTipAdi"]?.ToString()?.ToUpper() ?? "SEÇİLİ KURAL";
        // Any stored value other than "Oran", including an empty one, is shown as "Tutar".
        _rightAmountTypeCombo.SelectedItem = rowView["TutarOran"]?.ToString() == "Oran" ? "Oran" : "Tutar";
        _rightValueTextBox.Value = rowView["Deger"] != DBNull.Value ? Convert.ToDouble(rowView["Deger"], CultureInfo.CurrentCulture) : 0;
        _rightDeductionTypeCombo.SelectedValue = rowView["KesintiTip"];
        // The column checks let rows from a table without these columns fall back to unchecked and
        // empty text.
        _rightPuantajCheck.IsChecked = rowView.Row.Table.Columns.Contains("PuantajYansit") && rowView["PuantajYansit"] != DBNull.Value && Convert.ToBoolean(rowView["PuantajYansit"]);
        _rightDescriptionTextBox.Text = rowView.Row.Table.Columns.Contains("Aciklama") ? rowView["Aciklama"]?.ToString() : string.Empty;
        _isPopulatingRightForm = false;

        UpdateApplyChangesButtonState();
    }

    /// <summary>
    /// Normalizes the row's values the same way Grid_SelectionChanged fills the form, so a freshly
    /// selected row compares equal and the button stays off until a field really changes.
    /// </summary>
    private void UpdateApplyChangesButtonState()
    {
        if (_isPopulatingRightForm)
        {
            return;
        }

        var rowView = _grid.SelectedItem as DataRowView;
        if (rowView == null)
        {
            _applyChangesButton.IsEnabled = false;
            return;
        }

        var originalAmount = rowView["TutarOran"]?.ToString() == "Oran" ? "Oran" : "Tutar";
        var newAmount = _rightAmountTypeCombo.SelectedItem?.ToString() ?? "Tutar";

        // Both sides are compared as decimals, so a stored 150.00 and a typed 150 count as equal.
        var originalValue = rowView["Deger"] != DBNull.Value ? Convert.ToDecimal(rowView["Deger"], CultureInfo.CurrentCulture) : 0m;
        var newValue = (decimal)(_rightValueTextBox.Value ?? 0);

        var originalTip = rowView["KesintiTip"]?.ToString() ?? string.Empty;
        var newTip = _rightDeductionTypeCombo.SelectedValue?.ToString() ?? string.Empty;

        // Reads PuantajYansit with the same rule as the fill, so the checkbox counts as unchanged
        // right after a row is selected.
        var originalPuantaj = rowView.Row.Table.Columns.Contains("PuantajYansit") && rowView["PuantajYansit"] != DBNull.Value && Convert.ToBoolean(rowView["PuantajYansit"], CultureInfo.CurrentCulture);
        var newPuantaj = _rightPuantajCheck.IsChecked ?? false;

        var originalDesc = rowView.Row.Table.Columns.Contains("Aciklama") ? rowView["Aciklama"]?.ToString() ?? string.Empty : string.Empty;
        var newDesc = _rightDescriptionTextBox.Text ?? string.Empty;

        // Any single differing field, including only the note text, enables the save-to-row
        // button.
        bool hasChanges = originalAmount != newAmount ||
                          originalValue != newValue ||
                          originalTip != newTip ||
                          originalPuantaj != newPuantaj ||
                          originalDesc != newDesc;

        _applyChangesButton.IsEnabled = hasChanges;
    }

    /// <summary>
    /// The event's column index is resolved to a visible column index through GridIndexResolver; an
    /// index outside the grid's columns is ignored.
    /// </summary>
    private void Grid_CurrentCellValueChanged(object sender, CurrentCellValueChangedEventArgs e)
    {
        var visibleColumnIndex = GridIndexResolver.ResolveToGridVisibleColumnIndex(_grid, e.RowColumnIndex.ColumnIndex);
        if (visibleColumnIndex < 0 || visibleColumnIndex >= _grid.Columns.Count)
        {
            return;
        }

        var column = _grid.Columns[visibleColumnIndex];
        // Only ticking or unticking a row affects whether the toolbar's Apply, Select All and
        // Clear buttons are enabled.
        if (column.MappingName == "Secim")
        {
            UpdateToolbarButtonStates();
        }
    }

    /// <summary>
    /// Same cap and clamp as the side form, but for the toolbar value box.
    /// </summary>
    private void UpdateValueMaxLimit()
    {
        var isPercent = _amountTypeComboBox.SelectedItem?.ToString() == "Oran";
        _valueTextBox.MaxValue = isPercent ? 100 : double.MaxValue;
        if (_valueTextBox.Value > _valueTextBox.MaxValue)
        {
            _valueTextBox.Value = _valueTextBox.MaxValue;
        }
    }

    /// <summary>
    /// Counts checked rows in the bound view. Apply needs an amount type, a value above 0, a
    /// deduction type and at least one checked row. Select All needs an unchecked row, and Clear
    /// needs a checked one. With 5 rows all checked, Select All is off and Clear is on.
    /// </summary>
    private void UpdateToolbarButtonStates()
    {
        // Before LoadAsync binds a view, this is an empty list and all three buttons turn off.
        var viewRows = _grid.ItemsSource is DataView boundView
            ? boundView.Cast<DataRowView>().ToList()
            : null;
        var rows = viewRows ?? new List<DataRowView>();

        var hasRows = rows.Count > 0;
        var selectedCount = rows.Count(r => r.Row.Table.Columns.Contains("Secim") && r["Secim"] != DBNull.Value && Convert.ToBoolean(r["Secim"], CultureInfo.CurrentCulture));
        var hasSelection = selectedCount > 0;
        var allSelected = hasRows && selectedCount == rows.Count;

        _applyButton.IsEnabled = _amountTypeComboBox.SelectedItem != null
            && _valueTextBox.Value is { } value && value > 0
            && _deductionTypeComboBox.SelectedValue != null
            && hasSelection;
        _selectAllButton.IsEnabled = hasRows && !allSelected;
        _clearSelectionButton.IsEnabled = hasSelection;
    }

    /// <summary>
    /// Writes the side form into the selected row only; nothing reaches the data service until
    /// SaveAsync.
    /// </summary>
    private void BtnApplyChanges_Click(object sender, RoutedEventArgs e)
    {
        if (_grid.SelectedItem is not DataRowView rowView)
        {
            return;
        }

        rowView["TutarOran"] = _rightAmountTypeCombo.SelectedItem?.ToString() ?? "Tutar";
        rowView["Deger"] = (decimal)(_rightValueTextBox.Value ?? 0);
        var selectedTip = _rightDeductionTypeCombo.SelectedValue?.ToString() ?? string.Empty;
        rowView["KesintiTip"] = selectedTip;
        // An empty or unknown code leaves the display name empty rather than showing the raw code.
        rowView["KesintiTipAdi"] = !string.IsNullOrEmpty(selectedTip) && _kesintiTipNames.TryGetValue(selectedTip, out var tipAdi)
            ? tipAdi
            : string.Empty;
        if (rowView.Row.Table.Columns.Contains("PuantajYansit"))
        {
            rowView["PuantajYansit"] = _rightPuantajCheck.IsChecked ?? false;
        }
        if (rowView.Row.Table.Columns.Contains("Aciklama"))
        {
            rowView["Aciklama"] = _rightDescriptionTextBox.Text;
        }
        // Marking the row checked makes SaveAsync save it as a rule, even if it was unchecked
        // before.
        rowView["Secim"] = true;
        // The refresh shows the new cell values. The recomputed button state then turns off,
        // because the form now matches the row.
        _grid.View?.Refresh();
        UpdateToolbarButtonStates();
        UpdateApplyChangesButtonState();
    }

    /// <summary>
    /// Runs three stages, each with its own try. A failure in either definition stage is reported
    /// and the later stages still run. Only a failure loading the rules stops before the grid is
    /// replaced.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            var kesintiTypes = await _dataService.GetKykKesintiTanimAsync();
            // The map is cleared only after the fetch succeeds, so a failed fetch keeps the names
            // from an earlier load.
            _kesintiTipNames.Clear();
            foreach (DataRow row in kesintiTypes.Rows)
            {
                var code = row["Code"]?.ToString() ?? string.Empty;
                var aciklama = row["ACIKLAMA"]?.ToString() ?? string.Empty;
                if (!string.IsNullOrEmpty(code) && aciklama != null)
                {
                    _kesintiTipNames[code] = aciklama;
                }
            }
            // Both combos share this view, so the toolbar and the side form offer the same
            // deduction types.
            _deductionTypeComboBox.ItemsSource = kesintiTypes.DefaultView;
            _rightDeductionTypeCombo.ItemsSource = kesintiTypes.DefaultView;
        }
        catch (Exception exception)
        {
            LoadError?.Invoke($"Kesinti tipi tanımları ERP'den alınamadı: {exception.Message}");
        }

        try
        {
            var kykTanim = await _dataService.GetKykTanimAsync();
            _kykNames.Clear();
            foreach (DataRow row in kykTanim.Rows)
            {
                var code = row["Code"]?.ToString() ?? string.Empty;
                var aciklama = row["ACIKLAMA"]?.ToString() ?? string.Empty;
                // Items with a blank code are skipped, because the code becomes the row key and
                // the saved KazancTip.
                if (!string.IsNullOrWhiteSpace(code))
                {
                    _kykNames[code] = aciklama;
                }
            }
            // An empty list is reported, but loading goes on and the grid ends up with no rows.
            if (_kykNames.Count == 0)
            {
                LoadError?.Invoke("ERP'den KYK kalem tanımı gelmedi (0 satır). ERP bağlantısını ve H_001_PAYELEMS sorgusunu kontrol edin.");
            }
        }
        catch (Exception exception)
        {
            LoadError?.Invoke($"KYK kalem tanımları ERP'den alınamadı: {exception.Message}");
        }

        if (_caseId == null)
        {
            return;
        }

        // A failure loading the case's rules is reported through LoadError and leaves the grid as
        // it was.
        DataTable dt;
        try
        {
            dt = await _dataService.GetDeductionRulesAsync(_caseId.Value);
        }
        catch (Exception exception)
        {
            LoadError?.Invoke($"KYK kuralları alınamadı: {exception.Message}");
            return;
        }
        // The merged table always has Secim, PuantajYansit and Aciklama, so for this source the
        // column checks elsewhere always pass.
        var mergedDt = new DataTable();
        mergedDt.Columns.Add("ID", typeof(int));
        mergedDt.Columns.Add("IcraDosya_ID", typeof(int));
        mergedDt.Columns.Add("KazancTip", typeof(string));
        mergedDt.Columns.Add("TutarOran", typeof(string));
        mergedDt.Columns.Add("Deger", typeof(decimal));
        mergedDt.Columns.Add("KesintiTip", typeof(string));
        mergedDt.Columns.Add("Secim", typeof(bool));
        mergedDt.Columns.Add("KazancTipAdi", typeof(string));
        mergedDt.Columns.Add("KesintiTipAdi", typeof(string));
        mergedDt.Columns.Add("PuantajYansit", typeof(bool));
        mergedDt.Columns.Add("Aciklama", typeof(string));

        // Each earning item starts as an unchecked "Tutar" row with value 0, and only then takes
        // its stored rule if one exists.
        foreach (var kyk in _kykNames)
        {
            var row = mergedDt.NewRow();
            row["KazancTip"] = kyk.Key;
            row["KazancTipAdi"] = kyk.Value;
            row["TutarOran"] = "Tutar";
            row["Deger"] = 0;
            row["Secim"] = false;
            row["KesintiTipAdi"] = string.Empty;
            row["PuantajYansit"] = false;
            row["Aciklama"] = string.Empty;

            // Prefers the first stored row for this item that has both a value and an amount type,
            // and otherwise takes the first row. With two rows for an item, one with an empty
            // Deger and one with 10 and "Oran", the second is used.
            var allRows = dt.AsEnumerable().Where(x => x["KazancTip"]?.ToString() == kyk.Key).ToList();
            var matching = allRows.FirstOrDefault(x =>
                x["Deger"] != DBNull.Value && !string.IsNullOrWhiteSpace(x["Deger"]?.ToString()) && !string.IsNullOrWhiteSpace(x["TutarOran"]?.ToString()))
                ?? allRows.FirstOrDefault();
            if (matching != null)
            {
                // Copying the stored ID lets SaveAsync update or switch off that rule instead of
                // adding a new one.
                row["ID"] = matching["ID"];
                row["IcraDosya_ID"] = matching["IcraDosya_ID"];
                var tutarOran = matching["TutarOran"]?.ToString() ?? string.Empty;
                row["TutarOran"] = tutarOran;

                var isEmptyDeger = matching["Deger"] == DBNull.Value || string.IsNullOrWhiteSpace(matching["Deger"]?.ToString());
                // An empty stored value becomes 0. Stored values are parsed with the invariant
                // culture, not the user's.
                row["Deger"] = isEmptyDeger ? (object)0m : Convert.ToDecimal(matching["Deger"], CultureInfo.InvariantCulture);

                var kesintiTip = matching["KesintiTip"]?.ToString() ?? string.Empty;
                row["KesintiTip"] = kesintiTip;
                // An unknown deduction code shows as the code itself, so the row can still count
                // as checked below.
                var kesintiTipName = _kesintiTipNames.TryGetValue(kesintiTip, out var tipAdi) ? tipAdi : kesintiTip;
                row["KesintiTipAdi"] = kesintiTipName;

                if (dt.Columns.Contains("PuantajYansit"))
                {
                    row["PuantajYansit"] = matching["PuantajYansit"];
                }
                if (dt.Columns.Contains("Aciklama"))
                {
                    row["Aciklama"] = matching["Aciklama"];
                }

                // A row is checked when amount type, value and deduction name are all non-blank. A
                // stored value of 0 still counts as present here.
                row["Secim"] = !string.IsNullOrWhiteSpace(tutarOran) && !isEmptyDeger && !string.IsNullOrWhiteSpace(kesintiTipName);
            }

            // For unchecked rows with a zero value, the amount type is blanked so they don't show
            // a "Tutar" default.
            if (row["Secim"] is bool sec && !sec)
            {
                if (row["Deger"] == DBNull.Value || Convert.ToDecimal(row["Deger"], CultureInfo.InvariantCulture) == 0)
                {
                    row["TutarOran"] = string.Empty;
                }
            }

            mergedDt.Rows.Add(row);
        }

        // Stored rules with a value and amount type whose item is not in the earning-item list get
        // no grid row. They are only reported, with distinct item codes.
        var extraKazancTips = dt.AsEnumerable()
            .Where(x => !_kykNames.ContainsKey(x["KazancTip"]?.ToString() ?? string.Empty)
                && x["Deger"] != DBNull.Value
                && !string.IsNullOrWhiteSpace(x["TutarOran"]?.ToString()))
            .Select(x => x["KazancTip"]?.ToString() ?? "(boş)")
            .Distinct()
            .ToList();
        if (extraKazancTips.Count > 0)
        {
            LoadError?.Invoke($"Kayıtlı {extraKazancTips.Count} KYK kuralının kalemi ERP kalem listesinde bulunamadı, ekranda görünmüyor: {string.Join(", ", extraKazancTips)}");
        }

        // Setting the source replaces the previous table. The constructor's Loaded check uses this
        // to avoid reloading.
        _grid.ItemsSource = mergedDt.DefaultView;
        UpdateToolbarButtonStates();
    }

    /// <summary>
    /// Writes the toolbar's amount type, value and deduction type into every checked row. It stops
    /// when the value is missing or not above 0.
    /// </summary>
    private void ApplyToSelectedRows()
    {
        if (_valueTextBox.Value is not { } val || val <= 0)
        {
            return;
        }

        if (_grid.ItemsSource is not DataView view)
        {
            return;
        }

        foreach (DataRowView rowView in view)
        {
            // A row whose Secim column is missing or DBNull is treated as checked and gets the
            // values too.
            var isChecked = !rowView.Row.Table.Columns.Contains("Secim")
                || rowView["Secim"] == DBNull.Value
                || Convert.ToBoolean(rowView["Secim"], CultureInfo.CurrentCulture);

            if (!isChecked)
            {
                continue;
            }

            if (rowView.Row.Table.Columns.Contains("TutarOran"))
            {
                rowView["TutarOran"] = _amountTypeComboBox.SelectedItem?.ToString() ?? "Tutar";
            }

            if (rowView.Row.Table.Columns.Contains("Deger"))
            {
                rowView["Deger"] = (decimal)(_valueTextBox.Value ?? 0);
            }

            if (rowView.Row.Table.Columns.Contains("KesintiTip"))
            {
                var selectedTip = _deductionTypeComboBox.SelectedValue?.ToString() ?? string.Empty;
                rowView["KesintiTip"] = selectedTip;
                // Unlike the side form, an unknown code here shows as the code itself instead of
                // an empty name.
                rowView["KesintiTipAdi"] = _kesintiTipNames.TryGetValue(selectedTip, out var tipAdi)
                    ? tipAdi
                    : selectedTip;
            }
        }

        // Only the grid is refreshed; the side form keeps showing the selected row's values from
        // before the apply.
        _grid.View?.Refresh();
    }

    /// <summary>
    /// Ticks or unticks every row in the bound view. The callers then recompute the toolbar
    /// buttons.
    /// </summary>
    private void SetAllSelection(bool value)
    {
        if (_grid.ItemsSource is not DataView view)
        {
            return;
        }

        foreach (DataRowView rowView in view)
        {
            if (rowView.Row.Table.Columns.Contains("Secim"))
            {
                rowView["Secim"] = value;
            }
        }
        _grid.View?.Refresh();
    }

    /// <summary>
    /// Saves each row in view order, awaiting each call in turn, so an exception stops the rows
    /// after it. An unchecked row with an ID is sent with null amount type, value and deduction
    /// type and a final false argument. An unchecked row without an ID is skipped.
    /// </summary>
    public async Task SaveAsync(int caseId, string tc, string dosyaNo)
    {
        if (_grid.ItemsSource is not DataView view)
            return;

        foreach (DataRowView row in view)
        {
            int? id = row.Row.Table.Columns.Contains("ID") && row["ID"] != DBNull.Value
                ? Convert.ToInt32(row["ID"])
                : null;
            var kazancTip = row["KazancTip"]?.ToString();

            // Unchecked rows never send their edited values, whatever the side form wrote into
            // them.
            if (row.Row.Table.Columns.Contains("Secim") && !Convert.ToBoolean(row["Secim"]))
            {
                if (id.HasValue && !string.IsNullOrWhiteSpace(kazancTip))
                {
                    await _dataService.SaveDeductionRuleAsync(id, caseId, kazancTip, null, null, null, tc, dosyaNo, false);
                }
                continue;
            }

            var tutarOran = row["TutarOran"]?.ToString();
            var kesintiTip = row["KesintiTip"]?.ToString();
            // A DBNull value is sent as null, not 0.
            var deger = row["Deger"] != DBNull.Value ? Convert.ToDecimal(row["Deger"], CultureInfo.CurrentCulture) : (decimal?)null;

            // A checked row without an earning-item code is skipped, because the rule has no item
            // to attach to.
            if (string.IsNullOrWhiteSpace(kazancTip))
            {
                continue;
            }

            // Checked rows are sent with their current values and a final true argument, with the
            // row's ID when it came from a stored rule.
            await _dataService.SaveDeductionRuleAsync(id, caseId, kazancTip, tutarOran, deger, kesintiTip, tc, dosyaNo, true);
        }
    }

    /// <summary>
    /// Puts the label at the given column and the editor in the next one, giving every editor the
    /// same 32-pixel height and right/bottom spacing.
    /// </summary>
    private static void AddCompact(Grid grid, int row, int column, string label, Control editor)
    {
        var labelControl = SingleTextEditDialog.Label(label);
        labelControl.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetRow(labelControl, row);
        Grid.SetColumn(labelControl, column);
        grid.Children.Add(labelControl);

        editor.Height = 32;
        editor.Margin = new Thickness(0, 0, 10, 8);
        Grid.SetRow(editor, row);
        Grid.SetColumn(editor, column + 1);
        grid.Children.Add(editor);
    }
}
