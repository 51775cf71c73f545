using Calritix.Ded.Integrations.Abstractions;
using System.Data;

namespace Calritix.Ded.Integrations.LogoJHR;

/// <summary>
/// Logo j-HR Bulut API connector implementation.
/// </summary>
public sealed class LogoJHRConnector : WebServiceErpConnectorBase
{
    public override string ErpType => "LogoJHR";

    public LogoJHRConnector(string baseUrl, string companyCode, string userName, string password, string apiKey = "", string apiSecret = "")
        : base(baseUrl, companyCode, userName, password, apiKey, apiSecret)
    {
    }
    /// <summary>
    /// The token endpoint is BaseUrl with "/oauth/token" appended, so BaseUrl must not end with a
    /// slash. A blank BaseUrl yields null rather than a malformed URL.
    /// </summary>
    protected override string? GetTokenUrl()
    {
        // Logo j-HR bulut: BaseUrl zaten https://erpapi.logo.com.tr ise tam URL'yi verelim
        return string.IsNullOrWhiteSpace(BaseUrl) ? (string?)null : $"{BaseUrl}/oauth/token";
    }

    /// <summary>
    /// Every data method GETs its query id from the service, with the caller's values as query
    /// parameters.
    /// </summary>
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
