/*
 * Shows a comparison report DataTable for one year/month period in a grid and exports it to Excel.
 * The grid binds to the table's DefaultView and generates its columns automatically.
 * ReportGrid_AutoGeneratingColumn replaces each decimal, double or float column with a
 * right-aligned column formatted to two decimals. BtnExport_Click asks for a path and calls
 * ExportToExcel, which writes a title block, a header row made from the column names, and each
 * cell by its runtime type. It then offers to open the saved file.
 */
using System.Data;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Calritix.Ded.Desktop.Security;
using Calritix.Platform.MessageBox.Ui;

namespace Calritix.Ded.Desktop.Modules.Dialogs;

/// <summary>
/// ERP karşılaştırma raporu görüntüleme ve Excel'e aktarım dialogu.
/// </summary>
public partial class ErpComparisonDialog : Syncfusion.Windows.Shared.ChromelessWindow
{
    private readonly DataTable _table;
    private readonly string _yil;
    private readonly string _ay;

    public ErpComparisonDialog(DataTable table, string yil, string ay)
    {
        InitializeComponent();
        _table = table;
        _yil = yil;
        _ay = ay;

        txtBaslik.Text = $"ERP Karşılaştırma Raporu — {yil}/{ay}";
        txtKayitSayisi.Text = table.Rows.Count.ToString("N0");
        // The grid is bound to the table's DefaultView, so the grid rows are DataRowView items
        // over the same table that ExportToExcel reads.
        reportGrid.ItemsSource = table.DefaultView;
    }

    /// <summary>
    /// The event fires once per generated column. Integer and text columns keep their default
    /// column. For floating and decimal columns the header is kept and an N2 binding is added.
    /// FindResource throws if RightAlignedCellStyle is missing.
    /// </summary>
    private void ReportGrid_AutoGeneratingColumn(object? sender, DataGridAutoGeneratingColumnEventArgs e)
    {
        if (e.PropertyType == typeof(decimal) || e.PropertyType == typeof(double) || e.PropertyType == typeof(float))
        {
            e.Column = new DataGridTextColumn
            {
                Header = e.Column.Header,
                Binding = new System.Windows.Data.Binding(e.PropertyName) { StringFormat = "{0:N2}" },
                ElementStyle = (Style)FindResource("RightAlignedCellStyle")
            };
        }
    }

    private void BtnKapat_Click(object sender, RoutedEventArgs e) => Close();

    private void BtnExport_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Excel Aktar",
            Filter = "Excel Dosyası (*.xlsx)|*.xlsx",
            FileName = $"ERPKarsilastirma-{_yil}{_ay}-{DateTime.Now:HHmm}.xlsx"
        };
        if (dlg.ShowDialog() != true) return;

        try
        {
            ExportToExcel(_table, dlg.FileName, $"ERP Karşılaştırma Raporu — {_yil}/{_ay}");

            var open = AppMessageBox.Show(
                "Excel dosyası oluşturuldu. Dosya açılsın mı?", "Dışa Aktar",
                MessageBoxButton.YesNo, MessageBoxImage.Information);
            if (open == MessageBoxResult.Yes)
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppMessageBox.Show($"Dışa aktarma hatası:\n\n{ex.Message}", "Hata",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private static void ExportToExcel(DataTable table, string filePath, string title)
    {
        using var engine = new Syncfusion.XlsIO.ExcelEngine();
        var app = engine.Excel;
        app.DefaultVersion = Syncfusion.XlsIO.ExcelVersion.Excel2016;
        var workbook = app.Workbooks.Create(1);
        var sheet = workbook.Worksheets[0];
        sheet.Name = "ERP Karşılaştırma";

        var green = System.Drawing.Color.FromArgb(27, 94, 32);
        // At least one column is always used. This keeps the merges and the filter range valid
        // when the table has no columns.
        var colCount = Math.Max(table.Columns.Count, 1);

        // Başlık
        sheet.Range[1, 1, 1, colCount].Merge();
        sheet[1, 1].Text = title;
        sheet[1, 1].CellStyle.Font.Bold = true;
        sheet[1, 1].CellStyle.Font.Size = 16;
        sheet[1, 1].CellStyle.Font.RGBColor = green;
        sheet.SetRowHeight(1, 28);

        string firmaAdi;
        // The company name follows the same rule as GetFirmaAdi in AccrualPreviewDialog: use the
        // setting when it is not blank, otherwise use the fixed name. It also falls back on any
        // exception.
        try { var settings = new ApplicationSettingsStore().Read(); firmaAdi = !string.IsNullOrWhiteSpace(settings.ActivationCompanyName) ? settings.ActivationCompanyName : "Calritix Kesinti Takip"; }
        catch { firmaAdi = "Calritix Kesinti Takip"; }

        sheet.Range[2, 1, 2, colCount].Merge();
        sheet[2, 1].Text = firmaAdi;
        sheet[2, 1].CellStyle.Font.Bold = true;
        sheet[2, 1].CellStyle.Font.Size = 13;

        sheet.Range[3, 1, 3, colCount].Merge();
        sheet[3, 1].Text = $"Oluşturma Tarihi : {DateTime.Now:d.M.yyyy HH:mm}";
        sheet[3, 1].CellStyle.Font.Size = 10;

        // Kolon başlıkları (satır 5)
        for (var c = 0; c < table.Columns.Count; c++)
        {
            // Headers go in row 5 and row 4 stays empty. Data rows therefore start at row 6, one
            // row lower than in the accrual preview export.
            var cell = sheet[5, c + 1];
            cell.Text = table.Columns[c].ColumnName;
            cell.CellStyle.Font.Bold = true;
            cell.CellStyle.Color = green;
            cell.CellStyle.Font.RGBColor = System.Drawing.Color.White;
        }

        sheet.AutoFilters.FilterRange = sheet.Range[5, 1, 5, colCount];

        // Veri (satır 6+)
        for (var r = 0; r < table.Rows.Count; r++)
        {
            var dataRow = table.Rows[r];
            for (var c = 0; c < table.Columns.Count; c++)
            {
                var cell = sheet[6 + r, c + 1];
                var val = dataRow[c];
                // DBNull values are left as blank cells.
                if (val == DBNull.Value) continue;
                // Integer values are written as plain numbers, for example 42 stays 42. Decimal,
                // double and float values get two decimals, so 1234.5 becomes 1,234.50. Any other
                // type, such as strings or dates, is written as text through ToString.
                if (val is decimal or double or float or int or long)
                {
                    cell.Number = Convert.ToDouble(val);
                    if (val is decimal or double or float) cell.NumberFormat = "#,##0.00";
                }
                else cell.Text = val.ToString();
            }
        }

        sheet.UsedRange.AutofitColumns();
        // The print layout is landscape A4, scaled to fit one page wide.
        sheet.PageSetup.Orientation = Syncfusion.XlsIO.ExcelPageOrientation.Landscape;
        sheet.PageSetup.PaperSize = Syncfusion.XlsIO.ExcelPaperSize.PaperA4;
        sheet.PageSetup.IsFitToPage = true;
        sheet.PageSetup.FitToPagesWide = 1;

        // SaveAs throws on write failures. BtnExport_Click catches that and shows the error
        // message.
        workbook.SaveAs(filePath);
    }
}
