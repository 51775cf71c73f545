/*
 * Shows the interim trial balance in a grid with the same ten header-named columns as the final
 * trial balance view, with rows bound to the view model's data table view and the grid passed to
 * the view model. Loading starts on the first Loaded only.
 */
using System.Windows;
using System.Windows.Controls;
using Syncfusion.UI.Xaml.Grid;
using Calritix.Bvas.Ui.ViewModels.Modules.FinancialReports;
using Calritix.Bvas.Ui.Common;

namespace Calritix.Bvas.Ui.Views.Modules.FinancialReports;

public partial class InterimTrialBalanceView : UserControl
{
    /// <summary>
    /// Stays true after the first Loaded, so unloading and reloading the control does not reload
    /// the data.
    /// </summary>
    private bool _hasRequestedInitialLoad;

    public InterimTrialBalanceView(InterimTrialBalanceViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        BuildColumns();
        Module.Grid.ItemsSource = viewModel.Data.DefaultView;
        viewModel.Grid = Module.Grid;

        Loaded += InterimTrialBalanceView_Loaded;
    }

    private async void InterimTrialBalanceView_Loaded(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null || _hasRequestedInitialLoad)
        {
            return;
        }

        _hasRequestedInitialLoad = true;
        await ViewModel.InitializeAsync();
    }

    private InterimTrialBalanceViewModel? ViewModel => DataContext as InterimTrialBalanceViewModel;

    private void BuildColumns()
    {
        var headers = new[] { "MALİ YIL", "ŞİRKET/KURULUŞ ADI", "KURUM KODU", "DÜZENLEME TARİHİ", "HESAP KODU", "HESAP ADI", "BORÇ TUTARI (TL)", "ALACAK TUTARI (TL)", "BORÇ KALANI (TL)", "ALACAK KALANI (TL)" };
        foreach (var h in headers)
        {
            var c = new GridTextColumn { MappingName = ReportViewModel.ToMappingName(h), HeaderText = h, Width = 150 };
            // The four amount columns end in "(TL)" and are right-aligned; an ordinal match keeps
            // the check independent of the current culture.
            if (h.Contains("(TL)", System.StringComparison.Ordinal)) c.TextAlignment = System.Windows.TextAlignment.Right;
            Module.Grid.Columns.Add(c);
        }
    }
}
