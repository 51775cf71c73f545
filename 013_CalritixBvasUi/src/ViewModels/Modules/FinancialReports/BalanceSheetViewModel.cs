/*
 * Shows the balance sheet table, exporter code "4.3", for the chosen fiscal year in a bindable
 * DataTable. The constructor picks the matching exporter. RefreshAsync fetches the data, builds
 * the columns once, fills in formatted rows and sets the row count, status and timestamp.
 */
using System.Data;

using Calritix.Bvas.Core.Bvas;

using Calritix.Bvas.Ui.Common;

namespace Calritix.Bvas.Ui.ViewModels.Modules.FinancialReports;

public class BalanceSheetViewModel : ReportViewModel
{
    private const string TableCode = "4.3";
    private readonly IBvasTableExporter _exporter;

    public BalanceSheetViewModel(IEnumerable<IBvasTableExporter> exporters)
    {
        // Single throws when zero or several exporters carry this code, so a bad registration
        // fails at construction.
        _exporter = exporters.Single(e => e.TableCode == TableCode);
        Title = "Bilanço";
        CanFilterByFiscalYear = true;
        RefreshButtonText = "Getir";
    }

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
        BusyMessage = "Bilanço verisi getiriliyor...";
        Status = "Yükleniyor...";

        try
        {
            var tableData = await _exporter.GetDataAsync(FiscalYear);

            // Şema yalnızca ilk kez oluşturulur; mapping iki kez get edilmez.
            if (Data.Columns.Count == 0)
                foreach (var header in tableData.Headers)
                    Data.Columns.Add(ToMappingName(header), typeof(string));

            // This is read on every refresh, so a changed separator setting applies to the next
            // fetch.
            var decimalSeparator = GetService<Core.Interfaces.Settings.IApplicationSettingsStore>().Read().BvasDecimalSeparator;
            Data.Rows.Clear();
            foreach (var row in tableData.Rows)
                Data.Rows.Add(FormatRowForDisplay(tableData.Headers, row, decimalSeparator));

            ItemCount = Data.Rows.Count;
            UpdateActionAvailability();
            LastUpdateText = $"Son güncelleme: {DateTime.Now:dd.MM.yyyy HH:mm}";
            Status = ItemCount > 0 ? "Hazır" : "Kayıt bulunamadı";
        }
        catch (Exception ex)
        {
            // If the fetch throws, Data keeps the previous rows and only the status changes.
            Status = "Hata: " + ex.Message;
        }
        finally
        {
            // This clears the busy flag on success and failure alike.
            IsBusy = false;
        }
    }
}
