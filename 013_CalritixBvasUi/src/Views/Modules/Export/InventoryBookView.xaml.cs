/*
 * Code-behind for the inventory book list. The constructor builds a fixed set of typed grid
 * columns, gives the grid to the view model, binds it to the view model's Items, and wires
 * selection and double-click handlers. Selection changes copy the grid's selected row into the
 * view model, and a double-click runs the view model's edit command when something is selected.
 * Only the first Loaded event starts InitializeAsync.
 */
using Calritix.Bvas.Ui.ViewModels.Modules.Export;
using Syncfusion.UI.Xaml.Grid;
using System.Windows;
using System.Windows.Controls;
using Calritix.Bvas.Core.Entities;

namespace Calritix.Bvas.Ui.Views.Modules.Export;

public partial class InventoryBookView : UserControl
{
    /// <summary>
    /// Set before awaiting InitializeAsync, so a second Loaded event, even one raised while loading
    /// is still running, is skipped.
    /// </summary>
    private bool _hasRequestedInitialLoad;

    public InventoryBookView(InventoryBookViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        BuildColumns();

        viewModel.Grid = Module.Grid;
        Module.Grid.ItemsSource = viewModel.Items;
        Module.Grid.SelectionChanged += Grid_SelectionChanged;
        Module.Grid.MouseDoubleClick += Grid_MouseDoubleClick;

        Loaded += InventoryBookView_Loaded;
    }

    private InventoryBookViewModel? ViewModel => DataContext as InventoryBookViewModel;

    private async void InventoryBookView_Loaded(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null || _hasRequestedInitialLoad)
        {
            return;
        }

        _hasRequestedInitialLoad = true;
        await ViewModel.InitializeAsync();
    }

    private void BuildColumns()
    {
        // Mapping names must match property names of the entries in Items. The record date uses
        // the long date pattern, while quantity, unit price and amount use numeric columns and the
        // rest display as text.
        Module.Grid.Columns.Add(new GridTextColumn
        {
            MappingName = "FiscalYear",
            HeaderText = "Mali Yıl",
            Width = 90
        });
        Module.Grid.Columns.Add(new GridDateTimeColumn
        {
            MappingName = "RecordDate",
            HeaderText = "Düzenleme Tarihi",
            Pattern = Syncfusion.Windows.Shared.DateTimePattern.LongDate,
            Width = 130
        });
        Module.Grid.Columns.Add(new GridTextColumn
        {
            MappingName = "AccountName",
            HeaderText = "Hesap Adı",
            Width = 200
        });
        Module.Grid.Columns.Add(new GridTextColumn
        {
            MappingName = "AccountCode",
            HeaderText = "Hesap Kodu",
            Width = 100
        });
        Module.Grid.Columns.Add(new GridTextColumn
        {
            MappingName = "AccountDetailCode1",
            HeaderText = "Ayrıntı Kodu 1",
            Width = 110
        });
        Module.Grid.Columns.Add(new GridTextColumn
        {
            MappingName = "AccountDetailCode2",
            HeaderText = "Ayrıntı Kodu 2",
            Width = 110
        });
        Module.Grid.Columns.Add(new GridTextColumn
        {
            MappingName = "AccountDetailCode3",
            HeaderText = "Ayrıntı Kodu 3",
            Width = 110
        });
        Module.Grid.Columns.Add(new GridTextColumn
        {
            MappingName = "AccountDetailCode4",
            HeaderText = "Ayrıntı Kodu 4",
            Width = 110
        });
        Module.Grid.Columns.Add(new GridTextColumn
        {
            MappingName = "ItemType",
            HeaderText = "Envanterin Cinsi",
            Width = 150
        });
        Module.Grid.Columns.Add(new GridNumericColumn
        {
            MappingName = "Quantity",
            HeaderText = "Miktar",
            Width = 100
        });
        Module.Grid.Columns.Add(new GridNumericColumn
        {
            MappingName = "UnitPrice",
            HeaderText = "Birim Fiyatı",
            Width = 110
        });
        Module.Grid.Columns.Add(new GridNumericColumn
        {
            MappingName = "Amount",
            HeaderText = "Tutar",
            Width = 110
        });
        Module.Grid.Columns.Add(new GridTextColumn
        {
            MappingName = "Notes",
            HeaderText = "Açıklama",
            Width = 250
        });
    }

    /// <summary>
    /// If nothing is selected or the selected row is not an InventoryBookEntry, SelectedItem
    /// becomes null.
    /// </summary>
    private void Grid_SelectionChanged(object sender, GridSelectionChangedEventArgs e)
    {
        if (ViewModel is null)
        {
            return;
        }

        ViewModel.SelectedItem = Module.Grid.SelectedItem as InventoryBookEntry;
    }

    /// <summary>
    /// A null view model or a false HasSelection does nothing. Otherwise EditCommand runs directly,
    /// without first checking CanExecute, wherever on the grid the double-click lands.
    /// </summary>
    private void Grid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (ViewModel?.HasSelection == true)
        {
            ViewModel.EditCommand.Execute(null);
        }
    }
}
