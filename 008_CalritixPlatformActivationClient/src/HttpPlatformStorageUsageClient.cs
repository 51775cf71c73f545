/*
 * Asks for storage usage of one subscription on one machine with a single GET and deserializes the
 * body straight into the result type.
 */
using System.Net.Http.Json;

namespace Calritix.Platform.ActivationClient;

/// <summary>
/// Platform API'nin cihaz-başı depolama durumu endpoint'ini
/// (<c>GET /api/subscriptions/{id}/storage-usage</c>) çağırır. BaseAddress ayarlanmamışsa
/// ya da yanıt başarısızsa <c>null</c> döner.
/// </summary>
public sealed class HttpPlatformStorageUsageClient : IPlatformStorageUsageClient
{
    private readonly HttpClient httpClient;

    public HttpPlatformStorageUsageClient(HttpClient httpClient)
    {
        this.httpClient = httpClient;
    }

    public async Task<PlatformStorageUsageResult?> GetStorageUsageAsync(Guid subscriptionId, string machineFingerprint, CancellationToken cancellationToken = default)
    {
        // Checked first because sending a relative path without a BaseAddress would make GetAsync
        // throw.
        if (httpClient.BaseAddress is null)
        {
            return null;
        }

        // The D format writes the GUID as hyphenated hex digits; the fingerprint is escaped to
        // stay one query value.
        string path = $"/api/subscriptions/{subscriptionId:D}/storage-usage?machineFingerprint={Uri.EscapeDataString(machineFingerprint)}";
        using HttpResponseMessage response = await httpClient.GetAsync(path, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        // Network failures and malformed JSON are not caught here and still propagate to the
        // caller.
        return await response.Content.ReadFromJsonAsync<PlatformStorageUsageResult>(cancellationToken).ConfigureAwait(false);
    }
}
