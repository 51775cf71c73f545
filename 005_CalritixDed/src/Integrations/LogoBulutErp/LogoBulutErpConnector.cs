using Calritix.Ded.Integrations.Abstractions;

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
}
