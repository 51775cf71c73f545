/*
 * Builds the company grid in code and wires it to CompaniesViewModel. The constructor adds the
 * columns, hands the grid instance to the view model, assigns the item collection and subscribes
 * to selection and double-click. The grid's current row is copied into the view model's
 * SelectedItem, and a double-click runs EditCommand only while the view model reports a selection.
 * The first Loaded event starts the data load; later ones are ignored.
 */
using System.Windows;
using System.Windows.Controls;
using Calritix.Bvas.Core.Entities;
using Calritix.Bvas.Ui.ViewModels.Modules.MasterData;
using Syncfusion.UI.Xaml.Grid;

namespace Calritix.Bvas.Ui.Views.Modules.MasterData;

/// <summary>
/// List screen over <see cref="CompaniesViewModel"/>: the grid shows the view model's items and double-click
/// edits the selected row.
/// </summary>
public partial class CompaniesView : UserControl
{
    private bool _hasRequestedInitialLoad;

    public CompaniesView(CompaniesViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        BuildColumns();
        viewModel.Grid = Module.Grid;
        // A one-time assignment, not a binding: the grid keeps showing this collection instance
        // even if the view model's Items property is later pointed at another one.
        Module.Grid.ItemsSource = viewModel.Items;
        Module.Grid.SelectionChanged += Grid_SelectionChanged;
        Module.Grid.MouseDoubleClick += Grid_MouseDoubleClick;

        // The load is deferred to Loaded, so the constructor stays synchronous.
        Loaded += View_Loaded;
    }

    private CompaniesViewModel? ViewModel => DataContext as CompaniesViewModel;

    private async void View_Loaded(object sender, RoutedEventArgs e)
    {
        // Only the first Loaded starts the load; the flag is set before awaiting.
        if (ViewModel is null || _hasRequestedInitialLoad)
            return;

        _hasRequestedInitialLoad = true;
        await ViewModel.InitializeAsync();
    }

    /// <summary>
    /// Called once from the constructor, so each column exists once; nameof keeps each MappingName
    /// tied to the Company property under renames. Columns appear in the order they are added.
    /// </summary>
    private void BuildColumns()
    {
        Module.Grid.Columns.Add(new GridCheckBoxColumn { MappingName = nameof(Company.IsActive), HeaderText = "Aktif", Width = 70 });
        Module.Grid.Columns.Add(new GridTextColumn { MappingName = nameof(Company.CompanyName), HeaderText = "Şirket / Kuruluş Adı", Width = 240 });
        Module.Grid.Columns.Add(new GridTextColumn { MappingName = nameof(Company.InstitutionCode), HeaderText = "Kurum Kodu", Width = 110 });
        Module.Grid.Columns.Add(new GridTextColumn { MappingName = nameof(Company.AccountingUnitName), HeaderText = "Muhasebe Birimi", Width = 200 });
        Module.Grid.Columns.Add(new GridTextColumn { MappingName = nameof(Company.AccountingUnitCode), HeaderText = "Birim Kodu", Width = 110 });
        Module.Grid.Columns.Add(new GridTextColumn { MappingName = nameof(Company.TaxId), HeaderText = "Vergi Kimlik No", Width = 130 });
        Module.Grid.Columns.Add(new GridTextColumn { MappingName = nameof(Company.DetsisNo), HeaderText = "DETSİS No", Width = 110 });
        Module.Grid.Columns.Add(new GridTextColumn { MappingName = nameof(Company.OfficerFullName), HeaderText = "Yetkili", Width = 170 });
        Module.Grid.Columns.Add(new GridTextColumn { MappingName = nameof(Company.OfficerEmail), HeaderText = "Yetkili E-posta", Width = 200 });
        Module.Grid.Columns.Add(new GridTextColumn { MappingName = nameof(Company.KepAddress), HeaderText = "KEP Adresi", Width = 200 });
    }

    /// <summary>
    /// The cast yields null when no row, or no Company row, is selected, which clears the view
    /// model's selection.
    /// </summary>
    private void Grid_SelectionChanged(object? sender, GridSelectionChangedEventArgs e)
    {
        if (ViewModel is not null)
            ViewModel.SelectedItem = Module.Grid.SelectedItem as Company;
    }

    private void Grid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // The grid raises this for any double-click on it, so the edit acts on whichever row is
        // currently selected; "== true" also covers a missing view model.
        if (ViewModel?.HasSelection == true)
            ViewModel.EditCommand.Execute(null);
    }
}
