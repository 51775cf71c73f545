/*
 * Code-behind for the users list. It builds the grid columns in code, gives the grid and the
 * model's Items collection to UsersViewModel, and copies the grid selection into SelectedItem. A
 * double-click runs EditCommand when a row is selected. InitializeAsync is requested only once, on
 * the first Loaded.
 */
using System.Windows;
using System.Windows.Controls;
using Calritix.Bvas.Core.Entities;
using Calritix.Bvas.Ui.ViewModels.Modules.Administration;
using Syncfusion.UI.Xaml.Grid;

namespace Calritix.Bvas.Ui.Views.Modules.Administration;

public partial class UsersView : UserControl
{
    private bool _hasRequestedInitialLoad;

    public UsersView(UsersViewModel viewModel)
    {
        InitializeComponent();

        DataContext = viewModel;

        // Columns are added before ItemsSource is set. Each MappingName comes from nameof on a
        // User property, so renaming a property keeps its column bound.
        BuildColumns();

        viewModel.Grid = Module.Grid;
        Module.Grid.ItemsSource = viewModel.Items;
        Module.Grid.SelectionChanged += Grid_SelectionChanged;
        Module.Grid.MouseDoubleClick += Grid_MouseDoubleClick;

        Loaded += UsersView_Loaded;
    }

    private UsersViewModel? ViewModel => DataContext as UsersViewModel;

    private async void UsersView_Loaded(object? sender, RoutedEventArgs e)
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
        // The status cell's look comes from this control's Resources under the
        // UserStatusCellTemplate key.
        Module.Grid.Columns.Add(new GridTemplateColumn
        {
            MappingName = nameof(User.IsActive),
            HeaderText = "Durum",
            Width = 90,
            CellTemplate = (DataTemplate)Resources["UserStatusCellTemplate"]
        });

        Module.Grid.Columns.Add(new GridTextColumn
        {
            MappingName = nameof(User.UserName),
            HeaderText = "Kullanıcı Adı",
            Width = 220
        });

        Module.Grid.Columns.Add(new GridCheckBoxColumn
        {
            MappingName = nameof(User.IsAdmin),
            HeaderText = "Yönetici",
            Width = 90
        });

        Module.Grid.Columns.Add(new GridDateTimeColumn
        {
            MappingName = nameof(User.CreatedAtUtc),
            HeaderText = "Oluşturma Tarihi",
            Pattern = Syncfusion.Windows.Shared.DateTimePattern.LongDate,
            Width = 140
        });
    }

    private void Grid_SelectionChanged(object sender, GridSelectionChangedEventArgs e)
    {
        if (ViewModel is null)
        {
            return;
        }

        // A selection that is not a User, including no selection, leaves SelectedItem null.
        ViewModel.SelectedItem = Module.Grid.SelectedItem as User;
    }

    private void Grid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // A double-click with no selected row does nothing.
        if (ViewModel?.HasSelection == true)
        {
            ViewModel.EditCommand.Execute(null);
        }
    }
}
