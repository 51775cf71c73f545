/*
 * Code-behind for the bank account list, built the same way as the inventory book view. Typed
 * columns are added, the grid is bound to the view model's Items and handed to it, and selection
 * is mirrored into SelectedItem. A double-click triggers editing, and the first Loaded event
 * starts a single InitializeAsync.
 */
using Calritix.Bvas.Ui.ViewModels.Modules.MasterData;
using Syncfusion.UI.Xaml.Grid;
using System.Windows;
using System.Windows.Controls;

namespace Calritix.Bvas.Ui.Views.Modules.FinancialReports;

public partial class BankAccountsView : UserControl
{
    /// <summary>
    /// Set before the await so any later Loaded event skips the initial load.
    /// </summary>
    private bool _hasRequestedInitialLoad;

    public BankAccountsView(BankAccountsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        BuildColumns();

        viewModel.Grid = Module.Grid;
        Module.Grid.ItemsSource = viewModel.Items;
        Module.Grid.SelectionChanged += Grid_SelectionChanged;
        Module.Grid.MouseDoubleClick += Grid_MouseDoubleClick;

        Loaded += BankAccountsView_Loaded;
    }

    private BankAccountsViewModel? ViewModel => DataContext as BankAccountsViewModel;

    private async void BankAccountsView_Loaded(object sender, RoutedEventArgs e)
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
        // IsActive appears as a check box column. FiscalYearsDisplay is bound as a plain text
        // column, so whatever it returns is shown as text.
        Module.Grid.Columns.Add(new GridCheckBoxColumn
        {
            MappingName = "IsActive",
            HeaderText = "Aktif",
            Width = 70
        });
        Module.Grid.Columns.Add(new GridTextColumn
        {
            MappingName = "BankName",
            HeaderText = "Banka Adı",
            Width = 200
        });
        Module.Grid.Columns.Add(new GridTextColumn
        {
            MappingName = "BranchName",
            HeaderText = "Şube Adı",
            Width = 200
        });
        Module.Grid.Columns.Add(new GridTextColumn
        {
            MappingName = "Iban",
            HeaderText = "IBAN",
            Width = 260
        });
        Module.Grid.Columns.Add(new GridTextColumn
        {
            MappingName = "FiscalYearsDisplay",
            HeaderText = "Mali Yıllar",
            Width = 160
        });
    }

    private void Grid_SelectionChanged(object sender, GridSelectionChangedEventArgs e)
    {
        if (ViewModel is null)
        {
            return;
        }

        // Anything other than a BankAccount row, including no selection, sets SelectedItem to
        // null.
        ViewModel.SelectedItem = Module.Grid.SelectedItem as Calritix.Bvas.Core.Entities.BankAccount;
    }

    private void Grid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Edit runs only when a view model exists and reports a selection; the command's
        // CanExecute is not consulted.
        if (ViewModel?.HasSelection == true)
        {
            ViewModel.EditCommand.Execute(null);
        }
    }
}
