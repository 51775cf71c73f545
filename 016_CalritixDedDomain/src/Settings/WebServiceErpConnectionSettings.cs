/*
 * Credentials and endpoints for an ERP reached over a web service; each field is a string that
 * starts empty rather than null.
 */
namespace Calritix.Ded.Domain.Settings;

public sealed class WebServiceErpConnectionSettings
{
    public string BaseUrl { get; set; } = string.Empty;

    public string CompanyCode { get; set; } = string.Empty;

    public string UserName { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;

    public string ApiKey { get; set; } = string.Empty;

    /// <summary>
    /// Unlike the fields above it, this has no flat alias on ApplicationSettings.
    /// </summary>
    public string ApiSecret { get; set; } = string.Empty;

    public string TokenUrl { get; set; } = string.Empty;

    public string Scope { get; set; } = string.Empty;
}
