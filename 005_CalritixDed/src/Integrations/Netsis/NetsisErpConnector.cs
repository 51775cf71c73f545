/*
 * Reads data from a Netsis ERP SQL Server database and writes export files from it. Each query
 * method loads a named SQL text through ErpQueryLoader, keyed by the ERP type "Netsis" and the
 * queries base directory. It then runs that SQL with named parameters on a fresh connection and
 * returns all rows as a DataTable. CreateErpExportFilesAsync writes one delimited text file per
 * deduction type. ExportOdemeListesiAsync renders a payment DataTable into an Excel sheet with a
 * title block, data rows and a signature line.
 */
using System.Data;
using System.Globalization;
using Calritix.Ded.Integrations.Abstractions;
using ClosedXML.Excel;
using Microsoft.Data.SqlClient;

namespace Calritix.Ded.Integrations.Netsis;

/// <summary>Netsis 3 (MSSQL) ERP bağlantı adaptörü.</summary>
public sealed class NetsisErpConnector : IErpConnector
{
    private readonly string _connectionString;
    private readonly string _queriesBaseDirectory;

    public string ErpType => "Netsis";

    public NetsisErpConnector(string connectionString, string? queriesBaseDirectory = null)
    {
        // Blank or whitespace-only strings are rejected as well as null, all with
        // ArgumentNullException.
        if (string.IsNullOrWhiteSpace(connectionString))
            throw new ArgumentNullException(nameof(connectionString));

        _connectionString = connectionString;
        // Without an explicit directory, query files are looked up relative to the application's
        // base directory.
        _queriesBaseDirectory = queriesBaseDirectory ?? AppContext.BaseDirectory;
    }

    public async Task<DataTable> GetPersonelListesiAsync()
    {
        var sql = LoadSql("personel-listesi");
        return await ExecuteQueryAsync(sql);
    }

    public async Task<DataTable> GetPersonelBilgiAsync(string tc)
    {
        var sql = LoadSql("personel-bilgi");
        // The @TC name has to match the placeholder inside the loaded SQL text; the value travels
        // as a parameter and is never spliced into the query.
        return await ExecuteQueryAsync(sql, new SqlParameter("@TC", tc));
    }

    public async Task<DataTable> GetPuantajNetAsync(string tc, string yil, string ay)
    {
        var sql = LoadSql("puantaj-net");
        // Year and month are passed as strings, so SqlClient infers a string SQL type for them.
        return await ExecuteQueryAsync(sql, new SqlParameter("@TC", tc), new SqlParameter("@YIL", yil), new SqlParameter("@AY", ay));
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
        return await ExecuteQueryAsync(sql, new SqlParameter("@SICILNO", sicilNo), new SqlParameter("@YIL", yil), new SqlParameter("@AY", ay));
    }

    public async Task<DataTable> GetPuantajKesintileriAsync(string yil, string ay)
    {
        // This runs the karsilastirma-raporu query; GetKarsilastirmaRaporuAsync delegates here, so
        // both methods return the same result.
        var sql = LoadSql("karsilastirma-raporu");
        return await ExecuteQueryAsync(sql, new SqlParameter("@YIL", yil), new SqlParameter("@AY", ay));
    }

    public async Task CreateErpExportFilesAsync(string yil, string ay, IReadOnlyList<(string KesintiTipAdi, IReadOnlyList<(string Isyeri, string SicilNo, decimal Tutar, string AdSoyad)> Rows)> data, string outputRoot, string separator, string sayisalAyrac)
    {
        // Creates the folder if it is missing; WriteAllLinesAsync overwrites any existing file
        // with the same name.
        Directory.CreateDirectory(outputRoot);

        foreach (var (tag, items) in data)
        {
            // Amounts are formatted with eight decimals in the invariant culture, which has no
            // group separator, before the decimal mark is swapped. For example, 1234.5 with
            // sayisalAyrac "," becomes 1234,50000000.
            var lines = items.Select(s =>
            {
                // Ondalık ayraç sistem ayarına göre
                var amountStr = s.Tutar.ToString("F8", CultureInfo.InvariantCulture)
                    .Replace(".", sayisalAyrac)
                    .Replace(",", sayisalAyrac);
                // Workplace and registry number are written as they are, so a separator inside
                // either field shifts the columns of the import line.
                return $"{s.Isyeri}{separator}{s.SicilNo}{separator}{amountStr}";
            }).ToList();

            // The file name is month, then year, then the deduction type name, with nothing
            // between them. Two entries with the same type name write to the same file, and the
            // later one wins.
            var fileName = $"{ay}{yil}{tag}.txt";
            // Encoding.UTF8 writes a byte-order mark at the start of each file.
            await File.WriteAllLinesAsync(Path.Combine(outputRoot, fileName), lines, System.Text.Encoding.UTF8);
        }
    }

    private string LoadSql(string queryId)
    {
        // The loader is called on every query, so this instance caches no SQL text.
        var entry = ErpQueryLoader.Load(ErpType, queryId, _queriesBaseDirectory);
        return entry.Sql;
    }

    private async Task<DataTable> ExecuteQueryAsync(string sql, params SqlParameter[] parameters)
    {
        var table = new DataTable();
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync();

        await using var command = new SqlCommand(sql, connection);
        command.Parameters.AddRange(parameters);
        // CommandTimeout is in seconds, so a query is abandoned after 60 s; opening the connection
        // follows the connection string's own timeout.
        command.CommandTimeout = 60;

        await using var reader = await command.ExecuteReaderAsync();
        // Load reads the whole result set, so every row is buffered in memory before the
        // connection is disposed.
        table.Load(reader);
        return table;
    }

    public Task<DataTable> GetKarsilastirmaRaporuAsync(string yil, string ay) => GetPuantajKesintileriAsync(yil, ay);

    /// <summary>
    /// The work runs synchronously and a completed task is returned; the file is written before the
    /// method returns.
    /// </summary>
    public Task ExportOdemeListesiAsync(DataTable table, string filePath, string firmaAdi, string yil, string ay)
    {
        if (table == null) throw new ArgumentNullException(nameof(table), "Veri tablosu boş olamaz.");

        try
        {
            using var workbook = new XLWorkbook();
            var worksheet = workbook.Worksheets.Add("Ödeme Listesi");

            // --- BAŞLIK ALANLARI ---
            var koyuYesil = XLColor.FromHtml("#1B5E20");
            var beyaz = XLColor.White;

            worksheet.Cell(1, 1).Value = "Ödeme Listesi";
            worksheet.Cell(1, 1).Style.Font.Bold = true;
            worksheet.Cell(1, 1).Style.Font.FontSize = 14;
            worksheet.Cell(1, 1).Style.Font.FontColor = koyuYesil;

            worksheet.Cell(2, 1).Value = firmaAdi;
            worksheet.Cell(2, 1).Style.Font.Bold = true;
            worksheet.Cell(2, 1).Style.Font.FontSize = 12;

            // The document date is today's local date in d.M.yyyy form and does not depend on the
            // period passed in.
            worksheet.Cell(3, 1).Value = $"Dönem: {ay}/{yil} | Belge Tarihi : {DateTime.Today:d.M.yyyy}";

            // --- TABLO BAŞLIKLARI (Satır 5) ---
            string[] headers = { "Sıra No", "Firma Ünvanı", "Tutar", "Banka Adı", "İban", "Açıklama" };
            for (int i = 0; i < headers.Length; i++)
            {
                var cell = worksheet.Cell(5, i + 1);
                cell.Value = headers[i];
                cell.Style.Font.Bold = true;
                cell.Style.Font.FontColor = beyaz;
                cell.Style.Fill.BackgroundColor = koyuYesil;
            }

            // --- VERİLERİ YAZDIR (Satır 6 ve sonrası) ---
            var culture = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
            // Headers sit on row 5 with row 4 left blank, so data starts at row 6.
            int currentRow = 6;

            // Each row must carry Sirano, IcraDairesi, Tutar, BankaAdi, IBAN and Aciklama columns,
            // because indexing a missing column throws.
            foreach (System.Data.DataRow row in table.Rows)
            {
                worksheet.Cell(currentRow, 1).Value = row["Sirano"]?.ToString() ?? string.Empty;
                worksheet.Cell(currentRow, 2).Value = row["IcraDairesi"]?.ToString() ?? string.Empty;

                // Tutar Excel'in toplayabilmesi ve biçimlendirebilmesi için double olarak gönderilmelidir
                if (decimal.TryParse(row["Tutar"]?.ToString(), System.Globalization.NumberStyles.Any, culture, out var parsedTutar))
                {
                    // Tutar is parsed as Turkish-formatted text, so "1.234,56" becomes 1234.56 and
                    // is stored as a number Excel can sum.
                    worksheet.Cell(currentRow, 3).Value = (double)parsedTutar;
                    worksheet.Cell(currentRow, 3).Style.NumberFormat.Format = "#,##0.00";
                }
                else
                {
                    // A DBNull amount (which becomes an empty string) or any unparseable text is
                    // written as 0 with the same number format.
                    worksheet.Cell(currentRow, 3).Value = 0d;
                    worksheet.Cell(currentRow, 3).Style.NumberFormat.Format = "#,##0.00";
                }

                worksheet.Cell(currentRow, 4).Value = row["BankaAdi"]?.ToString() ?? string.Empty;
                worksheet.Cell(currentRow, 5).Value = row["IBAN"]?.ToString() ?? string.Empty;
                worksheet.Cell(currentRow, 6).Value = row["Aciklama"]?.ToString() ?? string.Empty;

                currentRow++;
            }

            // --- İMZA ALANLARI ---
            currentRow += 1;
            // One blank row follows the last data row: with data on rows 6 and 7, the signature
            // labels land on row 9.
            worksheet.Cell(currentRow, 1).Value = "HAZIRLAYAN";
            worksheet.Cell(currentRow, 1).Style.Font.Bold = true;

            worksheet.Cell(currentRow, 2).Value = "KONTROL EDEN";
            worksheet.Cell(currentRow, 2).Style.Font.Bold = true;

            worksheet.Cell(currentRow, 4).Value = "MUHASEBE";
            worksheet.Cell(currentRow, 4).Style.Font.Bold = true;

            worksheet.Cell(currentRow, 6).Value = "ONAY";
            worksheet.Cell(currentRow, 6).Style.Font.Bold = true;

            // --- SAYFA VE SÜTUN AYARLARI ---
            worksheet.Column(1).Width = 8;
            worksheet.Column(2).Width = 35;
            worksheet.Column(3).Width = 14;
            worksheet.Column(4).Width = 20;
            worksheet.Column(5).Width = 30;
            worksheet.Column(6).Width = 50;

            worksheet.PageSetup.PageOrientation = XLPageOrientation.Landscape;
            worksheet.PageSetup.PaperSize = XLPaperSize.A4Paper;
            // PagesTall 0 with PagesWide 1 fits all columns onto one page width and lets rows run
            // over as many pages as needed.
            worksheet.PageSetup.PagesTall = 0;
            worksheet.PageSetup.PagesWide = 1;

            workbook.SaveAs(filePath);

            return Task.CompletedTask;
        }
        catch (Exception ex)
        {
            // The error is printed to the console and then rethrown unchanged, so the caller still
            // receives it.
            Console.WriteLine("ClosedXML Export Hatası: " + ex.Message);
            throw;
        }
    }
}
