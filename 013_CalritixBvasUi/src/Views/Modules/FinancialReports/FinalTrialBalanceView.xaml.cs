/*
 * Shows the final trial balance in a grid of ten header-named columns, with rows bound to the view
 * model's data table view and the grid passed back to the view model; the view model initialises
 * on the first Loaded only.
 */
using System.Windows;
using System.Windows.Controls;
using Syncfusion.UI.Xaml.Grid;
using Calritix.Bvas.Ui.ViewModels.Modules.FinancialReports;
using Calritix.Bvas.Ui.Common;

namespace Calritix.Bvas.Ui.Views.Modules.FinancialReports;

public partial class FinalTrialBalanceView : UserControl
{
    private bool _hasRequestedInitialLoad;

    public FinalTrialBalanceView(FinalTrialBalanceViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        BuildColumns();
        Module.Grid.ItemsSource = viewModel.Data.DefaultView;
        viewModel.Grid = Module.Grid;

        Loaded += FinalTrialBalanceView_Loaded;
    }

    private async void FinalTrialBalanceView_Loaded(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null || _hasRequestedInitialLoad)
        {
            return;
        }

        // Set before awaiting, so a second Loaded raised while InitializeAsync is still running
        // returns early instead of loading twice.
        _hasRequestedInitialLoad = true;
        await ViewModel.InitializeAsync();
    }

    private FinalTrialBalanceViewModel? ViewModel => DataContext as FinalTrialBalanceViewModel;

    private void BuildColumns()
    {
        var headers = new[] { "MALİ YIL", "ŞİRKET/KURULUŞ ADI", "KURUM KODU", "DÜZENLEME TARİHİ", "HESAP KODU", "HESAP ADI", "BORÇ TUTARI (TL)", "ALACAK TUTARI (TL)", "BORÇ KALANI (TL)", "ALACAK KALANI (TL)" };
        foreach (var h in headers)
        {
            // ToMappingName turns each header into a data column name; the grid shows values only
            // where that name matches a column of viewModel.Data.
            var c = new GridTextColumn { MappingName = ReportViewModel.ToMappingName(h), HeaderText = h, Width = 150 };
            if (h.Contains("(TL)", System.StringComparison.Ordinal)) c.TextAlignment = System.Windows.TextAlignment.Right;
            Module.Grid.Columns.Add(c);
        }
    }
}
