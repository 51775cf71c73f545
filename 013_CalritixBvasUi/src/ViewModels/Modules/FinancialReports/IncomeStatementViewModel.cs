/*
 * Shows the income statement, exporter code "4.4", for the chosen fiscal year in a DataTable. Its
 * columns come from the first response's headers, and its rows are replaced on each refresh.
 * Settings supply the decimal separator used when each row is formatted for display.
 */
using System.Data;

using Calritix.Bvas.Core.Bvas;

using Calritix.Bvas.Ui.Common;

namespace Calritix.Bvas.Ui.ViewModels.Modules.FinancialReports;

public class IncomeStatementViewModel : ReportViewModel
{
    private const string TableCode = "4.4";
    private readonly IBvasTableExporter _exporter;

    public IncomeStatementViewModel(IEnumerable<IBvasTableExporter> exporters)
    {
        // Exactly one exporter is picked from all injected ones; none or duplicates for "4.4" make
        // Single throw.
        _exporter = exporters.Single(e => e.TableCode == TableCode);
        Title = "Gelir Tablosu";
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
        // The busy state is set before the await, so it stays visible while the fetch runs.
        BusyMessage = "Gelir tablosu verisi getiriliyor...";
        Status = "Yükleniyor...";

        try
        {
            var tableData = await _exporter.GetDataAsync(FiscalYear);

            // Şema yalnızca ilk kez oluşturulur; mapping iki kez get edilmez.
            if (Data.Columns.Count == 0)
                foreach (var header in tableData.Headers)
                    Data.Columns.Add(ToMappingName(header), typeof(string));

            var decimalSeparator = GetService<Core.Interfaces.Settings.IApplicationSettingsStore>().Read().BvasDecimalSeparator;
            Data.Rows.Clear();
            foreach (var row in tableData.Rows)
                Data.Rows.Add(FormatRowForDisplay(tableData.Headers, row, decimalSeparator));

            // The count is taken from Data after the fill, so it equals the rows actually added.
            ItemCount = Data.Rows.Count;
            UpdateActionAvailability();
            LastUpdateText = $"Son güncelleme: {DateTime.Now:dd.MM.yyyy HH:mm}";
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
