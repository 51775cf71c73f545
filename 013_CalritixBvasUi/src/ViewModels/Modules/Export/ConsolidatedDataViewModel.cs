/*
 * Loads the ledger table from the one exporter registered under table code "4.6" into a
 * string-column DataTable for display, filtered by fiscal year and Ay. The constructor picks the
 * exporter and sets up the filters. RefreshAsync needs Ay to be set. It fetches the result and
 * builds the columns from the headers on the first fetch. It then replaces all rows, formatted
 * with the decimal separator from the application settings.
 */
using System.Data;
using Calritix.Bvas.Core.Bvas;
using Calritix.Bvas.Core.Interfaces.Settings;
using Calritix.Bvas.Ui.Common;

namespace Calritix.Bvas.Ui.ViewModels.Modules.Export;

public class ConsolidatedDataViewModel : ReportViewModel
{
    private const string TableCode = "4.6";

    private readonly IBvasTableExporter _exporter;

    public DataTable Data { get; } = new();

    protected override IBvasTableExporter? Exporter => _exporter;

    public ConsolidatedDataViewModel(IEnumerable<IBvasTableExporter> exporters)
    {
        // Single throws unless exactly one injected exporter has this code, so the view model
        // cannot be built otherwise.
        _exporter = exporters.Single(e => e.TableCode == TableCode);

        Title = "Birleştirilmiş Veriler Defteri";
        CanFilterByFiscalYear = true;
        CanFilterByAy = true;
        RefreshButtonText = "Getir";
    }

    public override async Task InitializeAsync()
    {
        await base.InitializeAsync();
        Status = "Mali yıl ve ay seçip Getir'e basın.";
    }

    public override async Task RefreshAsync()
    {
        if (Ay is null)
        {
            Status = "Lütfen bir ay seçin.";
            return;
        }

        IsBusy = true;
        BusyMessage = "Birleştirilmiş veriler defteri getiriliyor...";
        Status = "Yükleniyor...";
        try
        {
            var result = await _exporter.GetDataAsync(FiscalYear, default, Ay);

            // Columns are only created while the table has none; later refreshes keep the first
            // header set and only replace rows.
            if (Data.Columns.Count == 0)
            {
                foreach (var header in result.Headers)
                {
                    Data.Columns.Add(ToMappingName(header), typeof(string));
                }
            }

            // The separator is read again on every refresh, so a changed setting applies on the
            // next fetch.
            var decimalSeparator = GetService<IApplicationSettingsStore>().Read().BvasDecimalSeparator;

            Data.Rows.Clear();
            foreach (var row in result.Rows)
            {
                Data.Rows.Add(FormatRowForDisplay(result.Headers, row, decimalSeparator));
            }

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
