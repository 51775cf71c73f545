/*
 * The code-behind for the account grid screen. It builds the grid columns in code, hands the grid
 * and the item collection to the view model, and forwards selection and double-click to it. The
 * first Loaded event triggers the view model's initial data load.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Calritix.Bvas.Core.Entities;
using Calritix.Bvas.Ui.ViewModels.Modules.MasterData;
using Syncfusion.UI.Xaml.Grid;

namespace Calritix.Bvas.Ui.Views.Modules.MasterData;

public partial class CariHesaplarView : UserControl
{
    /// <summary>
    /// Loaded can fire again when the control is re-added to the visual tree. This flag makes sure
    /// InitializeAsync runs once.
    /// </summary>
    private bool _hasRequestedInitialLoad;

    public CariHesaplarView(CariHesaplarViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        BuildColumns();
        // The view model gets a reference to the grid itself, and the grid binds directly to the
        // view model's Items collection.
        viewModel.Grid = Module.Grid;
        Module.Grid.ItemsSource = viewModel.Items;
        Module.Grid.SelectionChanged += Grid_SelectionChanged;
        Module.Grid.MouseDoubleClick += Grid_MouseDoubleClick;
        Loaded += CariHesaplarView_Loaded;
    }

    private CariHesaplarViewModel? ViewModel => DataContext as CariHesaplarViewModel;

    private async void CariHesaplarView_Loaded(object sender, RoutedEventArgs e)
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
        // Each MappingName must match a CariHesap property name exactly, or that column stays
        // empty.
        Module.Grid.Columns.Add(new GridCheckBoxColumn { MappingName = "IsActive", HeaderText = "Aktif", Width = 70 });
        Module.Grid.Columns.Add(new GridTextColumn { MappingName = "HesapKodu", HeaderText = "Hesap Kodu", Width = 140 });
        Module.Grid.Columns.Add(new GridTextColumn { MappingName = "AdSoyad", HeaderText = "Ad Soyad", Width = 220 });
        Module.Grid.Columns.Add(new GridTextColumn { MappingName = "TcVergiKimlikNo", HeaderText = "TC/Vergi Kimlik No", Width = 140 });
        Module.Grid.Columns.Add(new GridTextColumn { MappingName = "BankaSubeAdi", HeaderText = "Banka Şube Adı", Width = 180 });
        Module.Grid.Columns.Add(new GridTextColumn { MappingName = "Iban", HeaderText = "IBAN", Width = 220 });
        Module.Grid.Columns.Add(new GridTextColumn { MappingName = "VergiDairesi", HeaderText = "Vergi Dairesi", Width = 160 });
    }

    private void Grid_SelectionChanged(object? sender, GridSelectionChangedEventArgs e)
    {
        if (ViewModel is null)
        {
            return;
        }

        // A selection that is not a CariHesap, or no selection at all, clears SelectedItem to
        // null.
        ViewModel.SelectedItem = Module.Grid.SelectedItem as CariHesap;
    }

    private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-clicking with nothing selected does nothing. Otherwise it runs the same edit
        // command as the toolbar.
        if (ViewModel?.HasSelection == true)
        {
            ViewModel.EditCommand.Execute(null);
        }
    }
}
