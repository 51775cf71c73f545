/*
 * Shows the interim trial balance, exporter code "4.8", which unlike the other reports needs both
 * a fiscal year and a period (Donem). RefreshAsync refuses to run without a period. It then passes
 * both values to the exporter and fills the DataTable the same way: columns from the first
 * response, rows refilled with the configured decimal separator.
 */
using System.Data;

using Calritix.Bvas.Core.Bvas;

using Calritix.Bvas.Ui.Common;

namespace Calritix.Bvas.Ui.ViewModels.Modules.FinancialReports;

public class InterimTrialBalanceViewModel : ReportViewModel
{
    private const string TableCode = "4.8";
    private readonly IBvasTableExporter _exporter;

    public InterimTrialBalanceViewModel(IEnumerable<IBvasTableExporter> exporters)
    {
        _exporter = exporters.Single(e => e.TableCode == TableCode);
        Title = "Geçici Mizan";
        CanFilterByFiscalYear = true;
        CanFilterByDonem = true;
        RefreshButtonText = "Getir";
    }

    public DataTable Data { get; } = new();

    protected override IBvasTableExporter Exporter => _exporter;

    public override async Task InitializeAsync()
    {
        await base.InitializeAsync();
        Status = "Mali yıl ve dönem seçip Getir'e basın.";
    }

    public override async Task RefreshAsync()
    {
        // Returning here skips IsBusy entirely, so no busy state is shown when the period is
        // missing.
        if (!Donem.HasValue)
        {
            Status = "Lütfen bir dönem seçin.";
            return;
        }

        IsBusy = true;
        BusyMessage = "Geçici mizan verisi getiriliyor...";
        Status = "Yükleniyor...";

        try
        {
            // Donem is passed by name, and the check above guarantees it has a value here.
            var tableData = await _exporter.GetDataAsync(FiscalYear, donem: Donem);

            // Şema yalnızca ilk kez oluşturulur; mapping iki kez get edilmez.
            if (Data.Columns.Count == 0)
                foreach (var header in tableData.Headers)
                    Data.Columns.Add(ToMappingName(header), typeof(string));

            var decimalSeparator = GetService<Core.Interfaces.Settings.IApplicationSettingsStore>().Read().BvasDecimalSeparator;
            Data.Rows.Clear();
            foreach (var row in tableData.Rows)
                Data.Rows.Add(FormatRowForDisplay(tableData.Headers, row, decimalSeparator));

            ItemCount = Data.Rows.Count;
            UpdateActionAvailability();
            LastUpdateText = $"Son güncelleme: {DateTime.Now:dd.MM.yyyy HH:mm}";
            Status = ItemCount > 0 ? "Hazır" : "Kayıt bulunamadı";
        }
        catch (ArgumentException ex)
        {
            Status = ex.Message;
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
