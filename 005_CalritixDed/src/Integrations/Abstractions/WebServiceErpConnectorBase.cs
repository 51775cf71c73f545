using System.Data;
using System.Globalization;
using Calritix.Ded.Integrations.LogoJHROnPremise;
using Calritix.Ded.Domain.Settings;

namespace Calritix.Ded.Integrations.Abstractions;

/// <summary>
/// Web servis tabanlı ERP'ler için taban sınıf. Token, X-Api-Key ve JSON satırlarının DataTable'a
/// çevrilmesi BVAS'ın ortak taban sınıfından gelir; her sorgu kimliği servisten
/// GET {BaseUrl}/{queryId}?parametreler olarak istenir.
/// </summary>
public abstract class WebServiceErpConnectorBase : Calritix.Bvas.Integration.Abstractions.WebServiceErpConnectorBase, IErpConnector
{
    protected WebServiceErpConnectorBase(string baseUrl, string companyCode, string userName, string password, string apiKey = "", string apiSecret = "")
        : base(baseUrl, companyCode, userName, password, apiKey, apiSecret)
    {
    }

    // Every data method GETs its query id from the service, with the caller's values as query
    // parameters.
    public virtual Task<DataTable> GetPersonelListesiAsync() =>
        QueryAsync("personel-listesi");

    public virtual Task<DataTable> GetPersonelBilgiAsync(string tc) =>
        QueryAsync("personel-bilgi", ("TC", tc));

    public virtual Task<DataTable> GetPuantajNetAsync(string tc, string yil, string ay) =>
        QueryAsync("puantaj-net", ("TC", tc), ("YIL", yil), ("AY", ay));

    public virtual Task<DataTable> GetKykTanimAsync() =>
        QueryAsync("kyk-tanim");

    public virtual Task<DataTable> GetKykKesintiTanimAsync() =>
        QueryAsync("kyk-kesinti-tanim");

    public virtual Task<DataTable> GetKykBrutOranAsync(string sicilNo, string yil, string ay) =>
        QueryAsync("kyk-brut-oran", ("SICILNO", sicilNo), ("YIL", yil), ("AY", ay));

    public virtual Task<DataTable> GetPuantajKesintileriAsync(string yil, string ay) =>
        QueryAsync("karsilastirma-raporu", ("YIL", yil), ("AY", ay));

    public virtual Task<DataTable> GetKarsilastirmaRaporuAsync(string yil, string ay) => GetPuantajKesintileriAsync(yil, ay);

    /// <summary>Ödeme listesi ERP'den bağımsız bir Excel dosyasıdır; Logo ailesinin yazıcısı kullanılır.</summary>
    public virtual Task ExportOdemeListesiAsync(DataTable table, string filePath, string firmaAdi, string yil, string ay)
        => LogoJHROnPremiseErpConnector.WriteOdemeListesiAsync(table, filePath, firmaAdi, yil, ay);

    /// <summary>Dönem aktarım dosyaları Logo j-HR içe aktarım biçiminde (varsayılan ayarlarla) yazılır.</summary>
    public virtual Task CreateErpExportFilesAsync(
        string yil,
        string ay,
        IReadOnlyList<(string KesintiTipAdi, IReadOnlyList<(string Isyeri, string SicilNo, decimal Tutar, string AdSoyad)> Rows)> data,
        string outputRoot,
        string separator,
        string sayisalAyrac)
        => LogoJHROnPremiseErpConnector.WriteErpExportFilesAsync(new LogoJhrExportSettings(), yil, ay, data, outputRoot, separator, sayisalAyrac);

    /// <summary>Sorgu kimliğini servisten GET ile ister; parametreler sorgu dizesine eklenir.</summary>
    public override async Task<DataTable> ExecuteQueryAsync(string queryId, IReadOnlyDictionary<string, object>? parameters = null, CancellationToken ct = default)
    {
        var query = parameters is null || parameters.Count == 0
            ? string.Empty
            : "?" + string.Join("&", parameters.Select(p =>
                $"{Uri.EscapeDataString(p.Key)}={Uri.EscapeDataString(Convert.ToString(p.Value, CultureInfo.InvariantCulture) ?? string.Empty)}"));

        using var response = await GetAsync(queryId + query, ct);
        return await ResponseToDataTableAsync(response, ct);
    }

    protected Task<DataTable> QueryAsync(string queryId, params (string Name, string Value)[] parameters)
        => ExecuteQueryAsync(queryId, parameters.ToDictionary(p => p.Name, p => (object)p.Value));
}
