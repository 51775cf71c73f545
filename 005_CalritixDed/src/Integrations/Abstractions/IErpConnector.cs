/*
 * Declares what an ERP connector offers: reads that return DataTables of personnel, timesheet and
 * deduction data, filtered by identity number, sicil number, year and month strings, plus two
 * operations that write files.
 */
using System.Data;

namespace Calritix.Ded.Integrations.Abstractions;

/// <summary>
/// Kesinti Takip'in ERP'den okuduğu personel/puantaj verileri ve ERP'ye yazdığı dosyalar.
/// </summary>
public interface IErpConnector
{
    string ErpType { get; }

    Task<DataTable> GetPersonelListesiAsync();

    Task<DataTable> GetPersonelBilgiAsync(string tc);

    Task<DataTable> GetPuantajNetAsync(string tc, string yil, string ay);

    Task<DataTable> GetKykTanimAsync();

    Task<DataTable> GetKykKesintiTanimAsync();

    Task<DataTable> GetKykBrutOranAsync(string sicilNo, string yil, string ay);

    Task<DataTable> GetPuantajKesintileriAsync(string yil, string ay);

    Task<DataTable> GetKarsilastirmaRaporuAsync(string yil, string ay);

    Task ExportOdemeListesiAsync(DataTable table, string filePath, string firmaAdi, string yil, string ay);

    /// <summary>
    /// Each entry of data groups the rows of one deduction type name, and every row carries
    /// workplace, sicil number, amount and name.
    /// </summary>
    Task CreateErpExportFilesAsync(
        string yil,
        string ay,
        IReadOnlyList<(string KesintiTipAdi, IReadOnlyList<(string Isyeri, string SicilNo, decimal Tutar, string AdSoyad)> Rows)> data,
        string outputRoot,
        string separator,
        string sayisalAyrac);
}
