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
        return string.IsNullOrWhiteSpace(BaseUrl) ? null : $"{BaseUrl}/oauth/token";
    }
}
