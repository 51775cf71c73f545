/*
 * Posts a validation request to the Platform API and returns the deserialized validation result.
 */
using System.Net.Http.Json;

namespace Calritix.Platform.ActivationClient;

public sealed class HttpPlatformValidationClient : IPlatformValidationClient
{
    private readonly HttpClient httpClient;

    public HttpPlatformValidationClient(HttpClient httpClient)
    {
        this.httpClient = httpClient;
    }

    public async Task<PlatformValidationResult> ValidateAsync(PlatformValidationRequest request, CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await httpClient.PostAsJsonAsync("/api/validate", request, cancellationToken).ConfigureAwait(false);
        // Non-success surfaces as HttpRequestException from the status alone; any server error
        // body is not read.
        response.EnsureSuccessStatusCode();

        // A body deserializing to null is turned into an exception, so callers always get a result
        // or an exception.
        return await response.Content.ReadFromJsonAsync<PlatformValidationResult>(cancellationToken).ConfigureAwait(false)
               ?? throw new InvalidOperationException("Platform API boş yanıt döndü.");
    }
}
