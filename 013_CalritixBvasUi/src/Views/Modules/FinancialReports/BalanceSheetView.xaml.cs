/*
 * Shows the balance-sheet report in a grid whose columns come from a fixed header list and whose
 * rows are the view model's data table view; the grid is also handed to the view model. Only the
 * first Loaded starts loading.
 */
using System.Windows;
using System.Windows.Controls;
using Syncfusion.UI.Xaml.Grid;
using Calritix.Bvas.Ui.ViewModels.Modules.FinancialReports;
using Calritix.Bvas.Ui.Common;

namespace Calritix.Bvas.Ui.Views.Modules.FinancialReports;

public partial class BalanceSheetView : UserControl
{
    /// <summary>
    /// Loaded can fire again when the control re-enters the visual tree; this flag limits
    /// InitializeAsync to one call.
    /// </summary>
    private bool _hasRequestedInitialLoad;

    public BalanceSheetView(BalanceSheetViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        BuildColumns();
        Module.Grid.ItemsSource = viewModel.Data.DefaultView;
        viewModel.Grid = Module.Grid;

        Loaded += BalanceSheetView_Loaded;
    }

    private async void BalanceSheetView_Loaded(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null || _hasRequestedInitialLoad)
        {
            return;
        }

        _hasRequestedInitialLoad = true;
        await ViewModel.InitializeAsync();
    }

    private BalanceSheetViewModel? ViewModel => DataContext as BalanceSheetViewModel;

    private void BuildColumns()
    {
        var headers = new[] { "MALİ YIL", "ŞİRKET/KURULUŞ ADI", "KURUM KODU", "HESAP KARAKTERİ (AKTİF-PASİF)", "BÖLÜM KODU", "GRUP KODU", "HESAP KODU", "HESAP ADI", "N-2 YILI (TL)", "N-1 YILI (TL)", "CARİ YIL (N) (TL)" };
        foreach (var h in headers)
        {
            var c = new GridTextColumn { MappingName = ReportViewModel.ToMappingName(h), HeaderText = h, Width = 150 };
            // Headers containing "(TL)", the money columns, are right-aligned; the match is
            // ordinal, so the current culture does not affect it.
            if (h.Contains("(TL)", System.StringComparison.Ordinal)) c.TextAlignment = System.Windows.TextAlignment.Right;
            Module.Grid.Columns.Add(c);
        }
    }
}
