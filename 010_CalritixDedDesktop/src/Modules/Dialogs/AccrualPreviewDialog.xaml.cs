/*
 * Shows the accrual results for one year/month period in a grid with file and personnel counts,
 * and lets the user confirm or cancel before anything is saved. The caller passes in the list,
 * shows the dialog, and reads IsConfirmed after it closes. BtnExcel_Click writes the same list to
 * an .xlsx file through Syncfusion XlsIO and can then open that file. The export has three merged
 * title rows, a filtered header row and one row per item, and the company name comes from
 * application settings with a fixed fallback.
 */
using System.Windows;
using System.Windows.Controls;
using Calritix.Ded.Desktop.Data;
using Calritix.Ded.Desktop.Security;
using Calritix.Platform.MessageBox.Ui;

namespace Calritix.Ded.Desktop.Modules.Dialogs;

/// <summary>
/// Borç hakediş hesaplama sonuçlarını önizleme ekranı.
/// Kullanıcı inceledikten sonra "Yükle" ile sonucu kaydeder, "İptal" ile vazgeçer.
/// </summary>
public partial class AccrualPreviewDialog : Syncfusion.Windows.Shared.ChromelessWindow
{
    /// <summary>
    /// This is the caller's list itself, not a copy. The grid shows it and the Excel export reads
    /// it, so both always show the same items.
    /// </summary>
    private readonly List<AccrualBaslik> _liste;
    private readonly string _yil;
    private readonly string _ay;

    /// <summary>
    /// BtnYukle_Click sets this to true and BtnIptal_Click sets it to false. Closing the window any
    /// other way leaves the default false, so the caller saves only after an explicit
    /// BtnYukle_Click.
    /// </summary>
    public bool IsConfirmed { get; private set; }

    public AccrualPreviewDialog(List<AccrualBaslik> liste, string yil, string ay)
    {
        InitializeComponent();
        _liste = liste;
        _yil = yil;
        _ay = ay;

        var toplamDosya = liste.Count;
        // Personnel are counted by distinct SicilNo. For example, one person with three files adds
        // 3 to the file count but only 1 here.
        var toplamPersonel = liste.Select(x => x.SicilNo).Distinct().Count();

        txtBaslik.Text = $"{yil}/{ay} Dönemine Ait Lokal Kayıtlar";
        txtPersonelSayisi.Text = toplamPersonel.ToString("N0");
        txtDosyaSayisi.Text = toplamDosya.ToString("N0");

        previewGrid.ItemsSource = liste;

        // An empty list disables both confirming and exporting. BtnExcel_Click still checks the
        // count itself.
        btnYukle.IsEnabled = toplamDosya > 0;
        btnExcel.IsEnabled = toplamDosya > 0;
    }

    private void BtnYukle_Click(object sender, RoutedEventArgs e)
    {
        IsConfirmed = true;
        Close();
    }

    private void BtnIptal_Click(object sender, RoutedEventArgs e)
    {
        IsConfirmed = false;
        Close();
    }

    private void BtnExcel_Click(object sender, RoutedEventArgs e)
    {
        if (_liste.Count == 0)
        {
            AppMessageBox.Show("Dışa aktarılacak veri bulunamadı.", "Dışa Aktar",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var baslik = $"Borç Hakediş Hesaplama Önizleme {_yil}-{_ay}";

        // The proposed file name includes the current time to the minute, so two exports in the
        // same minute suggest the same name.
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Dışa aktar",
            Filter = "Excel Dosyası (*.xlsx)|*.xlsx",
            FileName = $"HesaplamaOnizleme-{_yil}-{_ay}-{DateTime.Now:yyyyMMdd-HHmm}.xlsx"
        };
        // ShowDialog returns bool?. Both cancel and close give a value other than true, and either
        // one ends the export without writing anything.
        if (dlg.ShowDialog() != true) return;

        try
        {
            // The engine is disposed at the end of the try block, after SaveAs has written the
            // file.
            using var engine = new Syncfusion.XlsIO.ExcelEngine();
            var app = engine.Excel;
            app.DefaultVersion = Syncfusion.XlsIO.ExcelVersion.Excel2016;
            var workbook = app.Workbooks.Create(1);
            var sheet = workbook.Worksheets[0];
            sheet.Name = "Onizleme";

            // This array holds eleven headers. Their order must match the cell writes for columns
            // 1 to 11 in the data loop below.
            var headers = new[] { "SİCİL NO", "AD SOYAD", "DOSYA NO", "DOSYA TİPİ", "SIRA", "TOPLAM DOSYA TUTARI", "KALAN BORÇ", "DÖNEM BÜTÇESİ", "ÖDEME BÜTÇESİ", "BU DÖNEM ÖDENEN", "ÖDEME SONRASI KALAN BORÇ" };
            var colCount = headers.Length;

            // Rows 1 to 3 are merged across all header columns for the title, company name and
            // creation time. Row 4 holds the headers and data starts at row 5.
            sheet.Range[1, 1, 1, colCount].Merge();
            sheet[1, 1].Text = baslik;
            sheet[1, 1].CellStyle.Font.Bold = true;
            sheet[1, 1].CellStyle.Font.Size = 18;
            sheet[1, 1].CellStyle.Font.RGBColor = System.Drawing.Color.FromArgb(27, 94, 32);
            sheet[1, 1].CellStyle.VerticalAlignment = Syncfusion.XlsIO.ExcelVAlign.VAlignCenter;
            sheet.SetRowHeight(1, 30);

            sheet.Range[2, 1, 2, colCount].Merge();
            sheet[2, 1].Text = GetFirmaAdi();
            sheet[2, 1].CellStyle.Font.Bold = true;
            sheet[2, 1].CellStyle.Font.Size = 14;

            sheet.Range[3, 1, 3, colCount].Merge();
            sheet[3, 1].Text = $"Oluşturma Tarihi : {DateTime.Now:d.M.yyyy HH:mm}";
            sheet[3, 1].CellStyle.Font.Size = 10;

            for (var c = 0; c < colCount; c++)
            {
                var headerRange = sheet[4, c + 1];
                headerRange.Text = headers[c];
                headerRange.CellStyle.Font.Bold = true;
                headerRange.CellStyle.Font.RGBColor = System.Drawing.Color.White;
                headerRange.CellStyle.Color = System.Drawing.Color.FromArgb(27, 94, 32);
            }

            // The auto-filter covers only the header row. Excel then applies it to the data rows
            // under it.
            sheet.AutoFilters.FilterRange = sheet.Range[4, 1, 4, colCount];

            var row = 5;
            foreach (var item in _liste)
            {
                sheet[row, 1].Text = item.SicilNo;
                sheet[row, 2].Text = item.AdSoyad;
                sheet[row, 3].Text = item.DosyaNo;
                sheet[row, 4].Text = item.DosyaTip;
                sheet[row, 5].Text = item.Sira;
                // Decimal amounts are cast to double for numeric cells. The format shows two
                // decimals with thousands separators, so 1234.5 appears as 1,234.50.
                sheet[row, 6].Number = (double)item.ToplamDosyaTutari; sheet[row, 6].NumberFormat = "#,##0.00";
                sheet[row, 7].Number = (double)item.Kalan; sheet[row, 7].NumberFormat = "#,##0.00";
                sheet[row, 8].Number = (double)item.DonemButcesi; sheet[row, 8].NumberFormat = "#,##0.00";
                sheet[row, 9].Number = (double)item.OdemeButcesi; sheet[row, 9].NumberFormat = "#,##0.00";
                sheet[row, 10].Number = (double)item.ToplamTutar; sheet[row, 10].NumberFormat = "#,##0.00";
                sheet[row, 11].Number = (double)item.OdemeSonrasiKalan; sheet[row, 11].NumberFormat = "#,##0.00";
                row++;
            }

            sheet.UsedRange.AutofitColumns();
            workbook.SaveAs(dlg.FileName);

            if (AppMessageBox.Show("Dışa aktarıldı. Dosya açılsın mı?", "Dışa Aktar",
                    MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                // UseShellExecute lets the operating system open the .xlsx in its associated
                // application, instead of trying to run the file as a program.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            // This catch covers both saving and opening the file. The error text is shown and the
            // dialog stays open.
            AppMessageBox.Show("Dışa aktarılırken hata:\n\n" + ex.Message, "Hata",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Returns ActivationCompanyName when it is not blank, and the fixed name otherwise. Any
    /// exception while reading the settings also falls back to the fixed name, so the export does
    /// not fail on settings.
    /// </summary>
    private static string GetFirmaAdi()
    {
        try
        {
            var settings = new ApplicationSettingsStore().Read();
            return !string.IsNullOrWhiteSpace(settings.ActivationCompanyName)
                ? settings.ActivationCompanyName : "Calritix Kesinti Takip";
        }
        catch { return "Calritix Kesinti Takip"; }
    }
}
