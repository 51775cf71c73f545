/*
 * Fetches a product's provisioning version and its provisioning content as two independent GETs.
 * Neither call depends on the other having run. Both throw HttpRequestException for a non-success
 * status and InvalidOperationException when the body deserializes to null.
 */
using System.Net.Http.Json;

namespace Calritix.Platform.ActivationClient;

public sealed class HttpProvisioningUpdateClient : IProvisioningUpdateClient
{
    private readonly HttpClient httpClient;

    public HttpProvisioningUpdateClient(HttpClient httpClient)
    {
        this.httpClient = httpClient;
    }

    /// <summary>
    /// The product code is escaped into the path, so "a/b" becomes "a%2Fb" and stays a single path
    /// segment.
    /// </summary>
    public async Task<ProvisioningVersionInfo> GetVersionAsync(string productCode, CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await httpClient.GetAsync($"/api/products/{Uri.EscapeDataString(productCode)}/provisioning/version", cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        return await response.Content.ReadFromJsonAsync<ProvisioningVersionInfo>(cancellationToken).ConfigureAwait(false)
               ?? throw new InvalidOperationException("Platform API boş yanıt döndü.");
    }

    /// <summary>
    /// Same escaping and error handling as GetVersionAsync, against the content endpoint.
    /// </summary>
    public async Task<ProvisioningContentResult> GetContentAsync(string productCode, CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await httpClient.GetAsync($"/api/products/{Uri.EscapeDataString(productCode)}/provisioning/content", cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        return await response.Content.ReadFromJsonAsync<ProvisioningContentResult>(cancellationToken).ConfigureAwait(false)
               ?? throw new InvalidOperationException("Platform API boş yanıt döndü.");
    }
}
