using System.Globalization;
using System.Text;

using Calritix.Bvas.Core.Bvas;
using Calritix.Bvas.Core.Entities;
using Calritix.Bvas.Core.Erp;
using Calritix.Bvas.Core.Interfaces.Companies;
using Calritix.Bvas.Core.Interfaces.Persistence;
using Calritix.Bvas.Core.Interfaces.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.XlsIO;

namespace Calritix.Bvas.Ui.Common;

/// <summary>
/// Base of the BVAS table preview screens: fiscal year / period / month filters, the "Getir"
/// button and the BVAS output of the screen's own exporter.
/// </summary>
public abstract partial class ReportViewModel : BaseViewModel
{
    [ObservableProperty]
    private bool canFilterByFiscalYear;

    [ObservableProperty]
    private bool canFilterByDonem;

    [ObservableProperty]
    private bool canFilterByAy;

    [ObservableProperty]
    private string refreshButtonText = "Yenile";

    [ObservableProperty]
    private int fiscalYear = DateTime.Now.Year;

    [ObservableProperty]
    private int? donem;

    [ObservableProperty]
    private int? ay;

    protected abstract IBvasTableExporter? Exporter { get; }

    public IReadOnlyList<DonemOption> DonemOptions => DonemOption.All;

    public IReadOnlyList<AyOption> AyOptions => AyOption.All;

    /// <summary>Set by the view to the grid that shows the preview rows.</summary>
    public SfDataGrid? Grid { get; set; }

    public override Task InitializeAsync()
    {
        FiscalYear = GetService<IApplicationSettingsStore>().Read().ActiveFiscalYear;
        if (CanFilterByDonem && Donem is null)
            Donem = DonemOption.GetDefault();
        if (CanFilterByAy && Ay is null)
            Ay = AyOption.GetDefault();
        UpdateActionAvailability();
        return base.InitializeAsync();
    }

    /// <summary>
    /// Output can be produced once the preview has rows and the screen has an exporter.
    /// </summary>
    protected void UpdateActionAvailability()
    {
        CanGenerateBvasOutput = Exporter is not null && ItemCount > 0;
        CanExportCsv = ItemCount > 0;
        CanExportExcel = ItemCount > 0;
    }

    /// <summary>
    /// Writes the screen's table for the selected year (and period or month) into
    /// &lt;output&gt;\&lt;year&gt;\v&lt;version&gt;_&lt;title&gt; and records it in the submission history.
    /// </summary>
    public override async Task GenerateBvasOutputAsync()
    {
        var exporter = Exporter;
        if (exporter is null)
            return;

        var settings = GetService<IApplicationSettingsStore>().Read();
        if (string.IsNullOrWhiteSpace(settings.BvasOutputFolderPath))
        {
            Status = "Önce Genel Ayarlar'dan BVAS Çıktı Klasörü seçilmeli.";
            return;
        }

        var companyId = GetService<ICurrentCompanyContext>().CompanyId;
        var batchRepository = GetService<IBvasSubmissionBatchRepository>();
        // The month-based 4.6 ledger takes its month through the same parameter as the quarter.
        var period = CanFilterByAy ? Ay : CanFilterByDonem ? Donem : null;

        IsBusy = true;
        BusyMessage = "BVAS çıktısı oluşturuluyor...";
        try
        {
            var version = await batchRepository.GetNextVersionAsync(companyId, FiscalYear);
            var outputFolder = Path.Combine(settings.BvasOutputFolderPath, FiscalYear.ToString(CultureInfo.InvariantCulture), $"v{version}_{SanitizeForPath(Title)}");
            Directory.CreateDirectory(outputFolder);

            var result = await exporter.ExportAsync(FiscalYear, outputFolder, default, period);
            Status = result.Status == BvasSubmissionItemStatus.Error
                ? $"BVAS çıktısı oluşturulamadı: {result.ErrorMessage}"
                : $"BVAS çıktısı oluşturuldu: {result.FileName} ({result.RowCount} satır).";

            var batch = new BvasSubmissionBatch
            {
                FiscalYear = FiscalYear,
                PeriodLabel = Title,
                Version = version,
                Status = result.Status == BvasSubmissionItemStatus.Error ? BvasSubmissionBatchStatus.Failed : BvasSubmissionBatchStatus.Created,
                BatchType = BvasSubmissionBatchType.Tekli,
                OutputFolderPath = outputFolder,
                CreatedAtUtc = DateTime.UtcNow,
                CreatedBy = Environment.UserName
            };
            var batchId = await batchRepository.CreateAsync(companyId, batch);
            await batchRepository.AddItemsAsync(batchId,
            [
                new BvasSubmissionBatchItem
                {
                    BatchId = batchId,
                    TableCode = result.TableCode,
                    TableName = result.TableName,
                    FileName = result.FileName,
                    RowCount = result.RowCount,
                    Status = result.Status,
                    ErrorMessage = result.ErrorMessage,
                    GeneratedAtUtc = DateTime.UtcNow
                }
            ]);
        }
        catch (Exception ex)
        {
            Status = "BVAS çıktısı oluşturulamadı: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Column name for a BVAS header: Turkish letters folded to ASCII, every other character run
    /// turned into one '_', e.g. "N-2 YILI (TL)" gives "N_2_YILI_TL".
    /// </summary>
    public static string ToMappingName(string header)
    {
        var builder = new StringBuilder(header.Length);
        var pendingSeparator = false;
        foreach (var ch in header.Trim())
        {
            var folded = ch switch
            {
                'ç' or 'Ç' => 'C',
                'ğ' or 'Ğ' => 'G',
                'ı' or 'I' or 'İ' or 'i' => 'I',
                'ö' or 'Ö' => 'O',
                'ş' or 'Ş' => 'S',
                'ü' or 'Ü' => 'U',
                _ => char.ToUpperInvariant(ch)
            };

            if (folded is >= 'A' and <= 'Z' or >= '0' and <= '9')
            {
                if (pendingSeparator && builder.Length > 0)
                    builder.Append('_');
                pendingSeparator = false;
                builder.Append(folded);
            }
            else
            {
                pendingSeparator = true;
            }
        }

        return builder.Length == 0 ? "_" : builder.ToString();
    }

    /// <summary>
    /// Amount columns (headers with "(TL)") are shown with thousand grouping; the exporter's
    /// decimal separator is kept. Other values pass through.
    /// </summary>
    protected static object[] FormatRowForDisplay(string[] headers, string[] row, string decimalSeparator)
    {
        var separator = string.IsNullOrEmpty(decimalSeparator) ? "." : decimalSeparator;
        var format = new NumberFormatInfo
        {
            NumberDecimalSeparator = separator,
            NumberGroupSeparator = separator == "," ? "." : ",",
            NegativeSign = "-"
        };

        var values = new object[row.Length];
        for (var i = 0; i < row.Length; i++)
        {
            var value = row[i] ?? string.Empty;
            if (i < headers.Length
                && headers[i].Contains("(TL)", StringComparison.Ordinal)
                && decimal.TryParse(value, NumberStyles.Number, format, out var amount))
            {
                value = amount.ToString("#,##0.00", format);
            }

            values[i] = value;
        }

        return values;
    }

    /// <summary>
    /// Writes an empty Excel template: one sheet named after the table with the template headers
    /// in bold on row 1.
    /// </summary>
    public static void BuildManualErpTemplateFile(string path, ManualErpTemplateDefinition template)
    {
        using var excelEngine = new ExcelEngine();
        excelEngine.Excel.DefaultVersion = ExcelVersion.Xlsx;

        var workbook = excelEngine.Excel.Workbooks.Create(1);
        var sheet = workbook.Worksheets[0];
        sheet.Name = template.TableName.Length > 31 ? template.TableName[..31] : template.TableName;

        for (var i = 0; i < template.Headers.Count; i++)
            sheet.Range[1, i + 1].Text = template.Headers[i];

        var headerRange = sheet.Range[1, 1, 1, Math.Max(1, template.Headers.Count)];
        headerRange.CellStyle.Font.Bold = true;
        headerRange.CellStyle.Borders.LineStyle = ExcelLineStyle.Thin;
        sheet.Range["A2"].FreezePanes();
        sheet.UsedRange.AutofitColumns();

        workbook.SaveAs(path);
    }

    private static string SanitizeForPath(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return new string(value.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }
}
