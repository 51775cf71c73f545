/*
 * Code-behind for a consolidated data grid. The constructor builds fixed text columns, binds the
 * grid to the view model's data table default view, and hands the grid to the view model. Only the
 * first Loaded event triggers InitializeAsync.
 */
using Calritix.Bvas.Ui.Common;
using Calritix.Bvas.Ui.ViewModels.Modules.Export;
using Syncfusion.UI.Xaml.Grid;
using System.Windows;
using System.Windows.Controls;

namespace Calritix.Bvas.Ui.Views.Modules.Export;

public partial class ConsolidatedDataView : UserControl
{
    /// <summary>
    /// Set on the first Loaded event, before the await, so later or overlapping Loaded events never
    /// call InitializeAsync again.
    /// </summary>
    private bool _hasRequestedInitialLoad;

    public ConsolidatedDataView(ConsolidatedDataViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        BuildColumns();

        Module.Grid.ItemsSource = viewModel.Data.DefaultView;
        viewModel.Grid = Module.Grid;

        Loaded += ConsolidatedDataView_Loaded;
    }

    private ConsolidatedDataViewModel? ViewModel => DataContext as ConsolidatedDataViewModel;

    private async void ConsolidatedDataView_Loaded(object sender, RoutedEventArgs e)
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
        // Each header is both the column title and, through ReportViewModel.ToMappingName, the
        // mapping name, so the data table's column names must match that conversion of these exact
        // strings.
        string[] headers =
        [
            "MALİ YIL", "ŞİRKET/KURULUŞ ADI", "KURUM KODU", "VERGİ KİMLİK NO",
            "MUHASEBE BİRİMİ ADI", "MUHASEBE BİRİMİ KODU",
            "YEVMİYE TARİHİ", "YEVMİYE NUMARASI",
            "HESAP ADI", "HESAP KODU", "BORÇ (TL)", "ALACAK (TL)",
            "İLGİLİNİN ADI, SOYADI", "İLGİLİNİN T.C./ VERGİ KİMLİK NO",
            "İLGİLİNİN BANKA ŞUBE ADI", "İLGİLİNİN BANKA HESAP NUMARASI (IBAN)",
            "İLGİLİNİN BAĞLI OLDUĞU VERGİ DAİRESİ", "AÇIKLAMA VE EKLER (BELGE DÜZENLEME NEDENİ)",
            "İŞLEM TİPİ"
        ];

        foreach (var header in headers)
        {
            var column = new GridTextColumn
            {
                MappingName = ReportViewModel.ToMappingName(header),
                HeaderText = header,
                Width = 150
            };

            // Only headers containing the literal "(TL)", such as "BORÇ (TL)" and "ALACAK (TL)",
            // are right-aligned; the check is ordinal and case-sensitive.
            if (header.Contains("(TL)", StringComparison.Ordinal))
            {
                column.TextAlignment = TextAlignment.Right;
            }

            Module.Grid.Columns.Add(column);
        }
    }
}
