/*
 * Shows the final trial balance, exporter code "4.9", for the chosen fiscal year. One exporter is
 * chosen at construction. Each RefreshAsync then fetches the data, creates columns on the first
 * call only, refills the formatted rows and reports the row count in the status.
 */
using System.Data;

using Calritix.Bvas.Core.Bvas;

using Calritix.Bvas.Ui.Common;

namespace Calritix.Bvas.Ui.ViewModels.Modules.FinancialReports;

public class FinalTrialBalanceViewModel : ReportViewModel
{
    private const string TableCode = "4.9";
    private readonly IBvasTableExporter _exporter;

    public FinalTrialBalanceViewModel(IEnumerable<IBvasTableExporter> exporters)
    {
        _exporter = exporters.Single(e => e.TableCode == TableCode);
        Title = "Kesin Mizan";
        CanFilterByFiscalYear = true;
        RefreshButtonText = "Getir";
    }

    /// <summary>
    /// The same instance is reused for the view model's lifetime; refreshes clear and refill its
    /// rows rather than replacing the table.
    /// </summary>
    public DataTable Data { get; } = new();

    protected override IBvasTableExporter Exporter => _exporter;

    public override async Task InitializeAsync()
    {
        await base.InitializeAsync();
        Status = "Mali yıl seçip Getir'e basın.";
    }

    public override async Task RefreshAsync()
    {
        IsBusy = true;
        BusyMessage = "Kesin mizan verisi getiriliyor...";
        Status = "Yükleniyor...";

        try
        {
            var tableData = await _exporter.GetDataAsync(FiscalYear);

            // Şema yalnızca ilk kez oluşturulur; mapping iki kez get edilmez.
            if (Data.Columns.Count == 0)
                foreach (var header in tableData.Headers)
                    Data.Columns.Add(ToMappingName(header), typeof(string));

            var decimalSeparator = GetService<Core.Interfaces.Settings.IApplicationSettingsStore>().Read().BvasDecimalSeparator;
            // Clearing before adding keeps rows from an earlier fiscal year out of the new result.
            Data.Rows.Clear();
            foreach (var row in tableData.Rows)
                Data.Rows.Add(FormatRowForDisplay(tableData.Headers, row, decimalSeparator));

            ItemCount = Data.Rows.Count;
            UpdateActionAvailability();
            LastUpdateText = $"Son güncelleme: {DateTime.Now:dd.MM.yyyy HH:mm}";
            // An empty result is not an error: zero rows only sets the no-records text.
            Status = ItemCount > 0 ? "Hazır" : "Kayıt bulunamadı";
        }
        catch (Exception ex)
        {
            Status = "Hata: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
