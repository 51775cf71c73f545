using Calritix.Ded.Integrations.Abstractions;
using System.Data;

namespace Calritix.Ded.Integrations.LogoBulutErp;

/// <summary>
/// Logo Bulut ERP web servisi bağlantısı. Her veri metodu sorgu kimliğini servisten GET ile ister.
/// </summary>
public sealed class LogoBulutErpConnector : WebServiceErpConnectorBase
{
    public override string ErpType => "LogoBulutErp";

    public LogoBulutErpConnector(string baseUrl, string companyCode, string userName, string password, string apiKey = "", string apiSecret = "")
        : base(baseUrl, companyCode, userName, password, apiKey, apiSecret)
    {
    }

    protected override string? GetTokenUrl() =>
        string.IsNullOrWhiteSpace(BaseUrl) ? null : $"{BaseUrl}/oauth/token";

    public override Task<DataTable> GetPersonelListesiAsync() =>
        QueryAsync("personel-listesi");

    public override Task<DataTable> GetPersonelBilgiAsync(string tc) =>
        QueryAsync("personel-bilgi", ("TC", tc));

    public override Task<DataTable> GetPuantajNetAsync(string tc, string yil, string ay) =>
        QueryAsync("puantaj-net", ("TC", tc), ("YIL", yil), ("AY", ay));

    public override Task<DataTable> GetKykTanimAsync() =>
        QueryAsync("kyk-tanim");

    public override Task<DataTable> GetKykKesintiTanimAsync() =>
        QueryAsync("kyk-kesinti-tanim");

    public override Task<DataTable> GetKykBrutOranAsync(string sicilNo, string yil, string ay) =>
        QueryAsync("kyk-brut-oran", ("SICILNO", sicilNo), ("YIL", yil), ("AY", ay));

    public override Task<DataTable> GetPuantajKesintileriAsync(string yil, string ay) =>
        QueryAsync("karsilastirma-raporu", ("YIL", yil), ("AY", ay));
}
