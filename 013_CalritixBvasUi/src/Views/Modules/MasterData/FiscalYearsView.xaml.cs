/*
 * Builds the fiscal year ERP settings grid in code and connects it to FiscalYearsViewModel. The
 * grid instance and its item collection are handed over in the constructor. Row selection is
 * mirrored into SelectedItem, and a double-click triggers EditCommand when a row is selected.
 * InitializeAsync is requested on the first Loaded event only.
 */
using System.Windows;
using System.Windows.Controls;
using Calritix.Bvas.Core.Entities;
using Calritix.Bvas.Ui.ViewModels.Modules.MasterData;
using Syncfusion.UI.Xaml.Grid;

namespace Calritix.Bvas.Ui.Views.Modules.MasterData;

/// <summary>
/// List screen over <see cref="FiscalYearsViewModel"/>: the grid shows the view model's items and double-click
/// edits the selected row.
/// </summary>
public partial class FiscalYearsView : UserControl
{
    private bool _hasRequestedInitialLoad;

    public FiscalYearsView(FiscalYearsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        BuildColumns();
        viewModel.Grid = Module.Grid;
        // Assigned once; replacing the view model's Items with a new instance later would not
        // reach the grid.
        Module.Grid.ItemsSource = viewModel.Items;
        Module.Grid.SelectionChanged += Grid_SelectionChanged;
        Module.Grid.MouseDoubleClick += Grid_MouseDoubleClick;

        Loaded += View_Loaded;
    }

    private FiscalYearsViewModel? ViewModel => DataContext as FiscalYearsViewModel;

    private async void View_Loaded(object sender, RoutedEventArgs e)
    {
        // Only the first Loaded starts the load; the flag is set before awaiting.
        if (ViewModel is null || _hasRequestedInitialLoad)
            return;

        _hasRequestedInitialLoad = true;
        await ViewModel.InitializeAsync();
    }

    /// <summary>
    /// Runs once in the constructor; the display order is the order of the Add calls. The grid has
    /// two checkbox columns: one for IsActiveFiscalYear and one for IsActive.
    /// </summary>
    private void BuildColumns()
    {
        Module.Grid.Columns.Add(new GridCheckBoxColumn { MappingName = nameof(FiscalYearErpSetting.IsActiveFiscalYear), HeaderText = "Aktif Yıl", Width = 80 });
        Module.Grid.Columns.Add(new GridTextColumn { MappingName = nameof(FiscalYearErpSetting.FiscalYear), HeaderText = "Mali Yıl", Width = 90 });
        Module.Grid.Columns.Add(new GridTextColumn { MappingName = nameof(FiscalYearErpSetting.ErpType), HeaderText = "ERP", Width = 110 });
        Module.Grid.Columns.Add(new GridTextColumn { MappingName = nameof(FiscalYearErpSetting.ErpConnectionMode), HeaderText = "Bağlantı", Width = 130 });
        Module.Grid.Columns.Add(new GridTextColumn { MappingName = nameof(FiscalYearErpSetting.ServerName), HeaderText = "Sunucu", Width = 170 });
        Module.Grid.Columns.Add(new GridTextColumn { MappingName = nameof(FiscalYearErpSetting.DatabaseName), HeaderText = "Veritabanı", Width = 170 });
        Module.Grid.Columns.Add(new GridCheckBoxColumn { MappingName = nameof(FiscalYearErpSetting.IsActive), HeaderText = "Kullanımda", Width = 90 });
    }

    private void Grid_SelectionChanged(object? sender, GridSelectionChangedEventArgs e)
    {
        // A missing or non-FiscalYearErpSetting selection sets SelectedItem to null.
        if (ViewModel is not null)
            ViewModel.SelectedItem = Module.Grid.SelectedItem as FiscalYearErpSetting;
    }

    private void Grid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Any double-click on the grid edits the currently selected row; with no selection or no
        // view model it does nothing.
        if (ViewModel?.HasSelection == true)
            ViewModel.EditCommand.Execute(null);
    }
}
