/*
 * Runs tenant self-activation as a two-step OTP exchange. RequestOtpAsync asks the Platform API to
 * issue a challenge. ConfirmAsync then sends the challenge id with the entered code, the product
 * code and an optional machine fingerprint. Both calls check the status through EnsureSuccessAsync
 * before deserializing, so a rejected step reaches the caller as an InvalidOperationException
 * carrying the server's detail or title text.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Calritix.Platform.ActivationClient;

/// <summary>
/// The class stores nothing between the two calls beyond the injected HttpClient, so the caller
/// must keep the challenge id it later passes to ConfirmAsync.
/// </summary>
public sealed class HttpTenantSelfActivationClient : ITenantSelfActivationClient
{
    private readonly HttpClient httpClient;

    public HttpTenantSelfActivationClient(HttpClient httpClient)
    {
        this.httpClient = httpClient;
    }

    public async Task<TenantSelfActivationOtpChallenge> RequestOtpAsync(
        Guid tenantId,
        CancellationToken cancellationToken = default)
    {
        // Passing null content sends the POST with no body; the tenant id in the path is all the
        // request carries.
        using var response = await httpClient.PostAsync(
            $"/api/tenant-self-activation/{tenantId}/request-otp",
            null,
            cancellationToken).ConfigureAwait(false);

        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<TenantSelfActivationOtpChallenge>(cancellationToken).ConfigureAwait(false)
               ?? throw new InvalidOperationException("Platform API boş yanıt döndü.");
    }

    public async Task<TenantSelfActivationResult> ConfirmAsync(
        Guid tenantId,
        Guid challengeId,
        string code,
        string productCode,
        string? machineFingerprint = null,
        CancellationToken cancellationToken = default)
    {
        // An omitted fingerprint is sent as "machineFingerprint": null, because the web serializer
        // defaults keep null properties.
        using var response = await httpClient.PostAsJsonAsync(
                $"/api/tenant-self-activation/{tenantId}/confirm",
                new
                {
                    ChallengeId = challengeId,
                    Code = code,
                    ProductCode = productCode,
                    MachineFingerprint = machineFingerprint
                },
                cancellationToken)
            .ConfigureAwait(false);

        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        // The body is read before the response is disposed at method end, and a JSON null body
        // throws rather than returning null.
        return await response.Content.ReadFromJsonAsync<TenantSelfActivationResult>(cancellationToken).ConfigureAwait(false)
               ?? throw new InvalidOperationException("Platform API boş yanıt döndü.");
    }

    /// <summary>
    /// Uses the same translation as the other clients: a 2xx returns, and anything else throws,
    /// with detail taking precedence over title and both over the status line.
    /// </summary>
    private static async Task EnsureSuccessAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var fallbackMessage =
            $"Platform API isteği reddetti: {(int)response.StatusCode} {response.ReasonPhrase}";

        // HttpSelfServiceTenantContactClient ile aynı: bazı red yolları gövde
        // boş + Content-Length 0 ile dönüyor; bu durumda gövde
        // okuma/ayrıştırma denemeden doğrudan fallback mesajı atılır.
        if (response.Content.Headers.ContentLength is 0)
        {
            throw new InvalidOperationException(fallbackMessage);
        }

        try
        {
            using var document = await response.Content
                .ReadFromJsonAsync<JsonDocument>(cancellationToken)
                .ConfigureAwait(false);

            // A chunked or unknown-length body reaches here and is parsed. An empty one raises
            // JsonException and ends at the status line.
            if (document is { RootElement.ValueKind: JsonValueKind.Object })
            {
                if (document.RootElement.TryGetProperty("detail", out var detail)
                    && detail.ValueKind == JsonValueKind.String)
                {
                    var detailMessage = detail.GetString();
                    if (!string.IsNullOrWhiteSpace(detailMessage))
                    {
                        throw new InvalidOperationException(detailMessage);
                    }
                }

                if (document.RootElement.TryGetProperty("title", out var title)
                    && title.ValueKind == JsonValueKind.String)
                {
                    var titleMessage = title.GetString();
                    if (!string.IsNullOrWhiteSpace(titleMessage))
                    {
                        throw new InvalidOperationException(titleMessage);
                    }
                }
            }
        }
        catch (JsonException)
        {
            // Gövde JSON değilse (ör. düz metin) sabit mesajla düş.
        }

        // Every non-success path that did not already throw a server message ends here.
        throw new InvalidOperationException(fallbackMessage);
    }
}
