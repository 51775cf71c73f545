/*
 * Connects to a Logo j-HR On-Premise SQL Server database to read personnel, timesheet and
 * deduction data, and writes two kinds of output from it. The read methods take the SQL for a
 * query id from ErpQueryLoader under the "LogoJHROnPremise" type and run it through
 * ExecuteQueryAsync with named parameters, returning a DataTable. WriteOdemeListesiAsync turns a
 * result table into a one-sheet Excel payment list, and WriteErpExportFilesAsync turns grouped
 * deduction rows into one CSV per group, filling fixed columns from LogoJhrExportSettings. Both
 * writers are static and internal so the Logo connector can reuse them.
 */
using Calritix.Ded.Domain.Settings;
using Calritix.Ded.Integrations.Abstractions;
using ClosedXML.Excel;
using Microsoft.Data.SqlClient;
using System.Data;
using System.Globalization;
using System.Text;

namespace Calritix.Ded.Integrations.LogoJHROnPremise;

public sealed class LogoJHROnPremiseErpConnector : IErpConnector
{
    private readonly string _connectionString;
    private readonly string _queriesBaseDirectory;
    private readonly LogoJhrExportSettings _exportSettings;

    public string ErpType => "LogoJHROnPremise";

    /// <summary>
    /// Throws ArgumentNullException for a null, empty or whitespace-only connection string. Missing
    /// export settings fall back to a new LogoJhrExportSettings and a missing query directory to
    /// AppContext.BaseDirectory; both stay fixed for the instance's lifetime.
    /// </summary>
    public LogoJHROnPremiseErpConnector(
        string connectionString,
        LogoJhrExportSettings? exportSettings = null,
        string? queriesBaseDirectory = null)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
            throw new ArgumentNullException(nameof(connectionString));

        _connectionString = connectionString;
        _queriesBaseDirectory = queriesBaseDirectory ?? AppContext.BaseDirectory;
        _exportSettings = exportSettings ?? new LogoJhrExportSettings();
    }

    public async Task<DataTable> GetPersonelListesiAsync()
    {
        var sql = LoadSql("personel-listesi");
        return await ExecuteQueryAsync(sql);
    }

    public async Task<DataTable> GetPersonelBilgiAsync(string tc)
    {
        var sql = LoadSql("personel-bilgi");

        return await ExecuteQueryAsync(
            sql,
            new SqlParameter("@TC", tc));
    }

    public async Task<DataTable> GetPuantajNetAsync(string tc, string yil, string ay)
    {
        var sql = LoadSql("puantaj-net");

        return await ExecuteQueryAsync(
            sql,
            new SqlParameter("@TC", tc),
            new SqlParameter("@YIL", yil),
            new SqlParameter("@AY", ay));
    }

    public async Task<DataTable> GetKykTanimAsync()
    {
        var sql = LoadSql("kyk-tanim");

        return await ExecuteQueryAsync(sql);
    }

    public async Task<DataTable> GetKykKesintiTanimAsync()
    {
        var sql = LoadSql("kyk-kesinti-tanim");

        return await ExecuteQueryAsync(sql);
    }

    public async Task<DataTable> GetKykBrutOranAsync(string sicilNo, string yil, string ay)
    {
        var sql = LoadSql("kyk-brut-oran");

        return await ExecuteQueryAsync(
            sql,
            new SqlParameter("@SICILNO", sicilNo),
            new SqlParameter("@YIL", yil),
            new SqlParameter("@AY", ay));
    }

    public async Task<DataTable> GetPuantajKesintileriAsync(string yil, string ay)
    {
        var sql = LoadSql("karsilastirma-raporu");

        return await ExecuteQueryAsync(
            sql,
            new SqlParameter("@YIL", yil),
            new SqlParameter("@AY", ay));
    }

    /// <summary>
    /// Looks up the query under this connector's ErpType, "LogoJHROnPremise", with the query id and
    /// base directory, and keeps only its Sql text.
    /// </summary>
    private string LoadSql(string queryId)
    {
        var query = ErpQueryLoader.Load(
            ErpType,
            queryId,
            _queriesBaseDirectory);

        return query.Sql;
    }

    /// <summary>
    /// Each call opens its own connection, so calls share no connection state; the table is filled
    /// completely from the reader before reader, command and connection are disposed.
    /// </summary>
    private async Task<DataTable> ExecuteQueryAsync(string sql, params SqlParameter[] parameters)
    {
        var dt = new DataTable();

        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync();
        await using var command = new SqlCommand(sql, connection);

        // Queries running past 60 seconds fail with a timeout instead of waiting under the default
        // of 30.
        command.CommandTimeout = 60;

        command.Parameters.AddRange(parameters);

        await using var reader = await command.ExecuteReaderAsync();
        dt.Load(reader);

        return dt;
    }

    public Task<DataTable> GetKarsilastirmaRaporuAsync(string yil, string ay)
    {
        return GetPuantajKesintileriAsync(yil, ay);
    }

    public Task ExportOdemeListesiAsync(DataTable table, string filePath, string firmaAdi, string yil, string ay)
        => WriteOdemeListesiAsync(table, filePath, firmaAdi, yil, ay);

    /// <summary>
    /// Needs the columns Sirano, IcraDairesi, Tutar, BankaAdi, IBAN and Aciklama, because DataRow's
    /// string indexer throws for a missing column. The workbook is built and saved synchronously,
    /// so the returned task is already complete.
    /// </summary>
    internal static Task WriteOdemeListesiAsync(DataTable table, string filePath, string firmaAdi, string yil, string ay)
    {
        if (table == null)
            throw new ArgumentNullException(nameof(table), "Dışa aktarılacak veri bulunamadı.");

        try
        {
            using (var workbook = new XLWorkbook())
            {
                // Sheet layout: title, company and period on rows 1 to 3, row 4 left blank, column
                // headers on row 5, and data from row 6 down.
                var ws = workbook.Worksheets.Add("Ödeme Listesi");

                XLColor excelGreen = XLColor.FromHtml("#1B5E20");
                XLColor excelWhite = XLColor.White;

                // ── Başlık Blok ──
                ws.Cell(1, 1).Value = "Ödeme Listesi";
                ws.Cell(1, 1).Style.Font.Bold = true;
                ws.Cell(1, 1).Style.Font.FontSize = 14;
                ws.Cell(1, 1).Style.Font.FontColor = excelGreen;

                ws.Cell(2, 1).Value = firmaAdi;
                ws.Cell(2, 1).Style.Font.Bold = true;
                ws.Cell(2, 1).Style.Font.FontSize = 12;

                // The period is printed as given, for example "03/2024", and the document date is
                // today's date in d.M.yyyy form.
                ws.Cell(3, 1).Value =
                    $"Dönem: {ay}/{yil} | Belge Tarihi: {DateTime.Today:d.M.yyyy}";

                // ── Header Satırı ──
                string[] headers = { "Sıra No", "Firma Ünvanı", "Tutar", "Banka Adı", "İban", "Açıklama" };

                for (int col = 0; col < headers.Length; col++)
                {
                    var cell = ws.Cell(5, col + 1);
                    cell.Value = headers[col];
                    cell.Style.Font.Bold = true;
                    cell.Style.Font.FontColor = excelWhite;
                    cell.Style.Fill.BackgroundColor = excelGreen;
                }

                // Tutar is parsed with Turkish conventions, where "." groups thousands and ","
                // marks decimals, so "1.234,56" becomes 1234.56.
                var culture = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

                // ── Veri Satırları ──
                int r = 6;
                foreach (DataRow row in table.Rows)
                {
                    // A DBNull field prints as empty text, because DBNull.ToString() returns an
                    // empty string.
                    ws.Cell(r, 1).Value = row["Sirano"]?.ToString()   ?? string.Empty;
                    ws.Cell(r, 2).Value = row["IcraDairesi"]?.ToString()   ?? string.Empty;

                    // Tutar – string'i decimal'e çevir, sayı olarak yaz
                    if (decimal.TryParse(row["Tutar"]?.ToString(),
                        System.Globalization.NumberStyles.Any, culture, out var tutar))
                    {
                        // The parsed decimal is stored as a double so Excel treats it as a number,
                        // shown with thousands grouping and two decimals.
                        ws.Cell(r, 3).Value = (double)tutar;
                        ws.Cell(r, 3).Style.NumberFormat.Format = "#,##0.00";
                    }
                    else
                    {
                        // A null, DBNull or unparseable Tutar is written as 0.00 rather than left
                        // blank, which keeps every data cell in the column numeric.
                        ws.Cell(r, 3).Value = 0.0;
                        ws.Cell(r, 3).Style.NumberFormat.Format = "#,##0.00";
                    }

                    ws.Cell(r, 4).Value = row["BankaAdi"]?.ToString()   ?? string.Empty;
                    // IBAN – @ formatı: 1E+25'e dönüşmez
                    ws.Cell(r, 5).Value = row["IBAN"]?.ToString()   ?? string.Empty;
                    ws.Cell(r, 5).Style.NumberFormat.Format = "@";
                    ws.Cell(r, 6).Value = row["Aciklama"]?.ToString()   ?? string.Empty;

                    r++;
                }

                // ── İmza Satırı ──
                r += 2;
                // Leaves two blank rows after the data: with one data row on row 6, r is 7 after
                // the loop and the signatures land on row 9; column 4 stays empty.
                ws.Cell(r, 2).Value = "HAZIRLAYAN";
                ws.Cell(r, 2).Style.Font.Bold = true;
                ws.Cell(r, 3).Value = "KONTROL EDEN";
                ws.Cell(r, 3).Style.Font.Bold = true;
                ws.Cell(r, 5).Value = "MUHASEBE";
                ws.Cell(r, 5).Style.Font.Bold = true;
                ws.Cell(r, 6).Value = "ONAY";
                ws.Cell(r, 6).Style.Font.Bold = true;

                // ── Kolon genişlikleri ──
                ws.Column(1).Width = 8;
                ws.Column(2).Width = 35;
                ws.Column(3).Width = 14;
                ws.Column(4).Width = 20;
                ws.Column(5).Width = 30;
                ws.Column(6).Width = 50;

                // ── Kağıt ayarları ──
                ws.PageSetup.PageOrientation = XLPageOrientation.Landscape;
                ws.PageSetup.PaperSize = XLPaperSize.A4Paper;
                // PagesWide 1 with PagesTall 0 fits the sheet to one page across and lets it run
                // to as many pages down as it needs.
                ws.PageSetup.PagesTall = 0;
                ws.PageSetup.PagesWide = 1;

                workbook.SaveAs(filePath);

                return Task.CompletedTask;
            }
        }
        catch (Exception ex)
        {
            // Logs the message to the console and rethrows with the original stack, so callers
            // still receive the failure.
            Console.WriteLine("Excel Export Hatası (ClosedXML): " + ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Uses the settings fixed at construction; the static writer takes them as an argument so the
    /// Logo connector can pass its own.
    /// </summary>
    public Task CreateErpExportFilesAsync(
        string yil,
        string ay,
        IReadOnlyList<(string KesintiTipAdi, IReadOnlyList<(string Isyeri, string SicilNo, decimal Tutar, string AdSoyad)> Rows)> data,
        string outputRoot,
        string separator,
        string sayisalAyrac)
        => WriteErpExportFilesAsync(_exportSettings, yil, ay, data, outputRoot, separator, sayisalAyrac);

    internal static async Task WriteErpExportFilesAsync(
        LogoJhrExportSettings exportSettings,
        string yil,
        string ay,
        IReadOnlyList<(string KesintiTipAdi, IReadOnlyList<(string Isyeri, string SicilNo, decimal Tutar, string AdSoyad)> Rows)> data,
        string outputRoot,
        string separator,
        string sayisalAyrac)
    {
        // sayisalAyrac kullanıcı config'den geliyor olabilir; şimdilik sabit culture yaklaşımıyla gidiyoruz.
        _ = sayisalAyrac;

        // Creates the output folder and any missing parent folders before writing; an existing
        // folder is left as it is.
        Directory.CreateDirectory(outputRoot);

        // Export ayarları (Logo j-HR On-Premise)
        // Bu alanlar "boş/0" gönderilmesin: şirket bazlı zorunlu parametreler.
        var s = exportSettings;

        // Writes one CSV file per KesintiTipAdi group, named month + year + group. For example,
        // ay "03", yil "2024" and group "A" give "032024A.csv". A group with no rows still gets a
        // header-only file.
        foreach (var (kesintiTipAdi, rows) in data)
        {
            // The header has 18 columns and the last one is named after the group, for example "A
            // TUTAR"; each data row below must keep the same column order.
            var lines = new List<string>();
            lines.Add(string.Join(separator, new[]
            {
                "SİCİL NO",
                "AD",
                "SOYAD",
                "SSK",
                "VERGİ ÖDEME GÜNÜ",
                "TOPLAM ÇALIŞMA GÜNÜ",
                "EKSİK ÇALIŞMA NEDENİ",
                "İLAVE EDİLECEK VERGİ MATRAHI",
                "DÖNEM SIRA NUMARASI",
                "AR-GE SGK GÜN SAYISI",
                "AR-GE GV GÜN SAYISI",
                "İŞYERİ KODU",
                "İLAVE EDİLECEK AÜ MATRAHI",
                "TYP - Mesai",
                "NR - Normal Mesai",
                "GÜN",
                "SAAT",
                $"{kesintiTipAdi} TUTAR"
            }));

            // Only SicilNo, first name, surname, workplace code and Tutar change per row; the
            // other 13 columns repeat the same settings values for every employee in every file.
            foreach (var (isyeriKodu, sicilNo, tutar, adSoyad) in rows)
            {
                var (ad, soyad) = SplitAdSoyad(adSoyad);
                // Formats with two decimals and a Turkish decimal comma and no thousands grouping:
                // 1234.5 gives "1234,50".
                var tutarText = tutar.ToString("F2", CultureInfo.GetCultureInfo("tr-TR"));

                lines.Add(string.Join(separator, new[]
                {
                    sicilNo,
                    ad,
                    soyad,
                    s.SocialSecurityDays.ToString(),
                    s.TaxPaymentDays.ToString(),
                    s.TotalWorkingDays.ToString(),
                    s.AbsenceReasonCode.ToString(),
                    s.AdditionalTaxBase.ToString(),
                    s.PeriodSequenceNumber.ToString(),
                    s.RdSgkDays.ToString(),
                    s.RdIncomeTaxDays.ToString(),
                    isyeriKodu,
                    s.AdditionalMinWageBase.ToString(),
                    s.OvertimeHours.ToString(),
                    s.NormalWorkingHours.ToString(),
                    s.WorkingDays.ToString(),
                    s.WorkingHours.ToString(),
                    tutarText
                }));
            }

            // A file with the same name is overwritten, and the text is written in UTF-8.
            var filePath = Path.Combine(outputRoot, $"{ay}{yil}{kesintiTipAdi}.csv");
            await File.WriteAllLinesAsync(filePath, lines, Encoding.UTF8);
        }
    }

    /// <summary>
    /// The last word is the surname and the rest is the first name: "Ali Veli Yılmaz" gives ("Ali
    /// Veli", "Yılmaz"), "Ali" gives ("Ali", ""), and blank input gives two empty strings.
    /// </summary>
    private static (string ad, string soyad) SplitAdSoyad(string adSoyad)
    {
        if (string.IsNullOrWhiteSpace(adSoyad))
            return (string.Empty, string.Empty);

        var p = adSoyad.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (p.Length == 1) return (p[0], string.Empty);

        var soyad = p[^1];
        var ad = string.Join(" ", p[..^1]);
        return (ad, soyad);
    }
}
