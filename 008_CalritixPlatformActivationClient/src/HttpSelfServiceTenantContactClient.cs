/*
 * Reads and updates a tenant's own contact preferences over HTTP with JSON bodies. Each public
 * method sends one request to a path relative to the injected HttpClient and passes the response
 * through EnsureSuccessAsync. Only after that check does it deserialize the body, so a rejected
 * call reaches the caller as an InvalidOperationException carrying the server's text rather than
 * as a parse error. Both calls share the stored HttpClient, and its BaseAddress must be set for
 * the relative paths to resolve.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Calritix.Platform.ActivationClient;

/// <summary>
/// <see cref="ISelfServiceTenantContactClient"/>'ın HTTP/JSON uygulaması.
/// Verilen <see cref="HttpClient"/> taban adresi üzerinden Platform API
/// {activation} rotalarını çağırır:
/// GET/PUT /api/tenants/{tenantId}/self-service-contact-preferences.
///
/// Tenant'ın kendi iletişim tercihlerine hizmet eden yüzey.
/// </summary>
public sealed class HttpSelfServiceTenantContactClient : ISelfServiceTenantContactClient
{
    private readonly HttpClient httpClient;

    public HttpSelfServiceTenantContactClient(HttpClient httpClient)
    {
        this.httpClient = httpClient;
    }

    public async Task<SelfServiceTenantContactPreferences> GetAsync(
        Guid tenantId,
        CancellationToken cancellationToken = default)
    {
        // The leading slash makes the path resolve against the host root of BaseAddress, so a path
        // segment in BaseAddress such as /platform/ is not kept.
        using var response = await httpClient.GetAsync(
            $"/api/tenants/{tenantId}/self-service-contact-preferences",
            cancellationToken).ConfigureAwait(false);

        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        // The body is deserialized while the response is still undisposed. A JSON null body is
        // turned into an exception, so callers never receive null.
        return await response.Content.ReadFromJsonAsync<SelfServiceTenantContactPreferences>(cancellationToken).ConfigureAwait(false)
               ?? throw new InvalidOperationException("Platform API boş yanıt döndü.");
    }

    public async Task<SelfServiceTenantContactPreferences> UpdateAsync(
        Guid tenantId,
        string actingUserEmail,
        string contactPersonName,
        string contactPhone,
        string contactEmail,
        string preferredContactMethod,
        CancellationToken cancellationToken = default)
    {
        // The anonymous object is serialized with the web defaults of the System.Net.Http.Json
        // helpers, so its properties go out camelCased, for example actingUserEmail.
        using var response = await httpClient.PutAsJsonAsync(
                $"/api/tenants/{tenantId}/self-service-contact-preferences",
                new
                {
                    ActingUserEmail = actingUserEmail,
                    ContactPersonName = contactPersonName,
                    ContactPhone = contactPhone,
                    ContactEmail = contactEmail,
                    PreferredContactMethod = preferredContactMethod
                },
                cancellationToken)
            .ConfigureAwait(false);

        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<SelfServiceTenantContactPreferences>(cancellationToken).ConfigureAwait(false)
               ?? throw new InvalidOperationException("Platform API boş yanıt döndü.");
    }

    /// <summary>
    /// Returns quietly on a 2xx status and otherwise always throws InvalidOperationException. It
    /// prefers the body's non-blank detail string, then its non-blank title, then the status line;
    /// for example, a 409 whose body is {"title":"Conflict"} throws with the message Conflict.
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

        // Bazı red yolları gövde boş + Content-Length 0 ile dönüyor. Gövde
        // uzunluğu 0 ise gövde okunup ayrıştırılmadan doğrudan fallback
        // mesajı atılır; uzunluğu bilinmeyen (chunked) gövde okunur.
        if (response.Content.Headers.ContentLength is 0)
        {
            throw new InvalidOperationException(fallbackMessage);
        }

        // Exceptions thrown inside this block are InvalidOperationException, not JsonException, so
        // they pass the catch and reach the caller unchanged.
        try
        {
            using var document = await response.Content
                .ReadFromJsonAsync<JsonDocument>(cancellationToken)
                .ConfigureAwait(false);

            // A JSON null body yields a null document, and an array or scalar root is skipped;
            // both fall through to the status-line message.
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

        throw new InvalidOperationException(fallbackMessage);
    }
}
