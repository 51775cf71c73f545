/*
 * Shows the income statement in a grid whose nine columns are named after header strings and whose
 * rows come from the view model's data table view; the grid is also given to the view model.
 * Initialisation runs once, on the first Loaded.
 */
using System.Windows;
using System.Windows.Controls;
using Syncfusion.UI.Xaml.Grid;
using Calritix.Bvas.Ui.ViewModels.Modules.FinancialReports;
using Calritix.Bvas.Ui.Common;

namespace Calritix.Bvas.Ui.Views.Modules.FinancialReports;

public partial class IncomeStatementView : UserControl
{
    private bool _hasRequestedInitialLoad;

    public IncomeStatementView(IncomeStatementViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        BuildColumns();
        Module.Grid.ItemsSource = viewModel.Data.DefaultView;
        viewModel.Grid = Module.Grid;

        Loaded += IncomeStatementView_Loaded;
    }

    private async void IncomeStatementView_Loaded(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null || _hasRequestedInitialLoad)
        {
            return;
        }

        _hasRequestedInitialLoad = true;
        await ViewModel.InitializeAsync();
    }

    /// <summary>
    /// Read from DataContext on each use, so if DataContext is replaced by anything other than this
    /// view model, Loaded does nothing.
    /// </summary>
    private IncomeStatementViewModel? ViewModel => DataContext as IncomeStatementViewModel;

    private void BuildColumns()
    {
        var headers = new[] { "MALİ YIL", "ŞİRKET/KURULUŞ ADI", "KURUM KODU", "GELİR/GİDER GRUP ADI", "GELİR/GİDER HESAP KODU", "GELİR/GİDER ADI", "N-2 YILI (TL)", "N-1 YILI (TL)", "CARİ YIL (N) (TL)" };
        foreach (var h in headers)
        {
            var c = new GridTextColumn { MappingName = ReportViewModel.ToMappingName(h), HeaderText = h, Width = 150 };
            // The three year columns end in "(TL)" and are right-aligned; the other six keep the
            // default alignment.
            if (h.Contains("(TL)", System.StringComparison.Ordinal)) c.TextAlignment = System.Windows.TextAlignment.Right;
            Module.Grid.Columns.Add(c);
        }
    }
}
