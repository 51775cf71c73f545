using Calritix.Ded.Integrations.Abstractions;

namespace Calritix.Ded.Integrations.Dia;

/// <summary>
/// Dia ERP web servisi bağlantısı. Her veri metodu sorgu kimliğini servisten GET ile ister.
/// </summary>
public sealed class DiaErpConnector : WebServiceErpConnectorBase
{
    public override string ErpType => "Dia";

    public DiaErpConnector(string baseUrl, string companyCode, string userName, string password, string apiKey = "", string apiSecret = "")
        : base(baseUrl, companyCode, userName, password, apiKey, apiSecret)
    {
    }

    protected override string? GetTokenUrl() =>
        string.IsNullOrWhiteSpace(BaseUrl) ? null : $"{BaseUrl}/oauth/token";
}
