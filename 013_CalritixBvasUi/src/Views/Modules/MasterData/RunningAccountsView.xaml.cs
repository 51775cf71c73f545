/*
 * Lists running accounts in a grid with seven hand-defined columns bound to RunningAccount
 * properties and the view model's Items collection. Grid selection is copied into the view model's
 * SelectedItem, a double-click runs EditCommand when the view model reports a selection, and only
 * the first Loaded starts InitializeAsync.
 */
using Calritix.Bvas.Core.Entities;
using Calritix.Bvas.Ui.ViewModels.Modules.MasterData;
using CommunityToolkit.Mvvm.Messaging;
using Syncfusion.UI.Xaml.Grid;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Calritix.Bvas.Ui.Views.Modules.MasterData
{
    /// <summary>
    /// Interaction logic for RunningAccountsView.xaml
    /// </summary>
    public partial class RunningAccountsView : UserControl
    {
        /// <summary>
        /// Never reset, so the data loads on the first Loaded only, even if the control is unloaded
        /// and shown again.
        /// </summary>
        private bool _hasRequestedInitialLoad;

        public RunningAccountsView(RunningAccountsViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;

            BuildColumns();
            viewModel.Grid = Module.Grid;
            Module.Grid.ItemsSource = viewModel.Items;
            // Selection flows one way, from grid to view model; nothing here pushes SelectedItem
            // back to the grid.
            Module.Grid.SelectionChanged += Grid_SelectionChanged;
            Module.Grid.MouseDoubleClick += Grid_MouseDoubleClick;

            Loaded += RunningAccountsView_Loaded;
        }

        private async void RunningAccountsView_Loaded(object sender, RoutedEventArgs e)
        {
            if (ViewModel is null || _hasRequestedInitialLoad)
            {
                return;
            }

            // Set before the await, so a Loaded raised during a still-running initialisation
            // returns early.
            _hasRequestedInitialLoad = true;
            await ViewModel.InitializeAsync();
        }

        private RunningAccountsViewModel? ViewModel => DataContext as RunningAccountsViewModel;

        private void BuildColumns()
        {
            // Mapping names use nameof, so a renamed RunningAccount property either updates here
            // or fails to compile, rather than leaving an empty column.
            Module.Grid.Columns.Add(new GridCheckBoxColumn
            {
                MappingName = nameof(RunningAccount.IsActive),
                HeaderText = "Aktif",
                Width = 70
            });

            Module.Grid.Columns.Add(new GridTextColumn
            {
                MappingName = nameof(RunningAccount.AccountCode),
                HeaderText = "Hesap Kodu",
                Width = 140
            });

            Module.Grid.Columns.Add(new GridTextColumn
            {
                MappingName = nameof(RunningAccount.FullName),
                HeaderText = "Ad Soyad",
                Width = 220
            });

            Module.Grid.Columns.Add(new GridTextColumn
            {
                MappingName = nameof(RunningAccount.TaxId),
                HeaderText = "TC/Vergi Kimlik No",
                Width = 140
            });

            Module.Grid.Columns.Add(new GridTextColumn
            {
                MappingName = nameof(RunningAccount.BankBranchName),
                HeaderText = "Banka Şube Adı",
                Width = 180
            });

            Module.Grid.Columns.Add(new GridTextColumn
            {
                MappingName = nameof(RunningAccount.Iban),
                HeaderText = "IBAN",
                Width = 220
            });

            Module.Grid.Columns.Add(new GridTextColumn
            {
                MappingName = nameof(RunningAccount.TaxOffice),
                HeaderText = "Vergi Dairesi",
                Width = 160
            });
        }

        private void Grid_SelectionChanged(object? sender, GridSelectionChangedEventArgs e)
        {
            if (ViewModel is null)
            {
                return;
            }

            // With no selection, or a selected row that is not a RunningAccount, SelectedItem
            // becomes null.
            ViewModel.SelectedItem = Module.Grid.SelectedItem as RunningAccount;
        }

        private void Grid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Raised for a double-click anywhere on the grid; the null-conditional comparison is
            // false when there is no view model, and EditCommand is invoked without a parameter.
            if (ViewModel?.HasSelection == true)
            {
                ViewModel.EditCommand.Execute(null);
            }
        }
    }
}
