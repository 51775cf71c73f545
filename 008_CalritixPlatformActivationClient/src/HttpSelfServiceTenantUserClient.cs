/*
 * Lists a tenant's users, and changes the role or status of a single user or removes them, over
 * HTTP. Each mutating call carries the acting user's email: in the JSON body for role and status
 * changes, and in the query string for deletion, since the DELETE sends no body. Every method
 * checks the status through EnsureSuccessAsync before reading anything, and the methods that
 * return data deserialize it before the response is disposed. Error translation matches the
 * contact client: detail, then title, then the status line, each thrown as
 * InvalidOperationException.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Calritix.Platform.ActivationClient;

/// <summary>
/// <see cref="ISelfServiceTenantUserClient"/>'ın HTTP/JSON uygulaması.
/// <see cref="HttpSelfServiceTenantContactClient"/> ile aynı HTTP istemci
/// deseni: verilen <see cref="HttpClient"/> taban adresi üzerinden Platform API
/// (activation self-service users bölümü) rotalarını çağırır:
/// GET /api/tenants/{tenantId}/self-service-users,
/// POST /api/tenants/{tenantId}/self-service-users/{userId}/role,
/// POST /api/tenants/{tenantId}/self-service-users/{userId}/status,
/// DELETE /api/tenants/{tenantId}/self-service-users/{userId}?actingUserEmail=.
///
/// Tenant'ın kendi kullanıcı/rol yönetimine hizmet eden yüzey.
/// </summary>
public sealed class HttpSelfServiceTenantUserClient : ISelfServiceTenantUserClient
{
    private readonly HttpClient httpClient;

    public HttpSelfServiceTenantUserClient(HttpClient httpClient)
    {
        this.httpClient = httpClient;
    }

    public async Task<IReadOnlyList<SelfServiceTenantUser>> ListUsersAsync(
        Guid tenantId,
        CancellationToken cancellationToken = default)
    {
        using var response = await httpClient.GetAsync(
            $"/api/tenants/{tenantId}/self-service-users",
            cancellationToken).ConfigureAwait(false);

        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        // Unlike the single-object calls, a JSON null body becomes an empty list rather than an
        // exception, so callers can enumerate the result without a null check.
        return await response.Content.ReadFromJsonAsync<List<SelfServiceTenantUser>>(cancellationToken).ConfigureAwait(false)
               ?? new List<SelfServiceTenantUser>();
    }

    public async Task<SelfServiceTenantUser> SetRoleAsync(
        Guid tenantId,
        Guid userId,
        string actingUserEmail,
        bool isTenantAdmin,
        CancellationToken cancellationToken = default)
    {
        // Under the web serializer defaults the body goes out camelCased, as actingUserEmail and
        // isTenantAdmin.
        using var response = await httpClient.PostAsJsonAsync(
                $"/api/tenants/{tenantId}/self-service-users/{userId}/role",
                new
                {
                    ActingUserEmail = actingUserEmail,
                    IsTenantAdmin = isTenantAdmin
                },
                cancellationToken)
            .ConfigureAwait(false);

        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<SelfServiceTenantUser>(cancellationToken).ConfigureAwait(false)
               ?? throw new InvalidOperationException("Platform API boş yanıt döndü.");
    }

    public async Task<SelfServiceTenantUser> SetStatusAsync(
        Guid tenantId,
        Guid userId,
        string actingUserEmail,
        bool isActive,
        string? note,
        CancellationToken cancellationToken = default)
    {
        // A null note is still written as "note": null, because the default web serializer options
        // do not skip null properties.
        using var response = await httpClient.PostAsJsonAsync(
                $"/api/tenants/{tenantId}/self-service-users/{userId}/status",
                new
                {
                    ActingUserEmail = actingUserEmail,
                    IsActive = isActive,
                    Note = note
                },
                cancellationToken)
            .ConfigureAwait(false);

        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<SelfServiceTenantUser>(cancellationToken).ConfigureAwait(false)
               ?? throw new InvalidOperationException("Platform API boş yanıt döndü.");
    }

    public async Task DeleteUserAsync(
        Guid tenantId,
        Guid userId,
        string actingUserEmail,
        CancellationToken cancellationToken = default)
    {
        using var response = await httpClient.DeleteAsync(
            $"/api/tenants/{tenantId}/self-service-users/{userId}?actingUserEmail={Uri.EscapeDataString(actingUserEmail)}",
            cancellationToken).ConfigureAwait(false);

        // A successful delete returns nothing, and any body the server sends is never read.
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// This is a copy of the contact client's check, so a change to error handling has to be made
    /// in each copy to keep the clients consistent.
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

        // Only JsonException is caught here, so the InvalidOperationException thrown for detail or
        // title escapes to the caller. A plain-text body ends at the status-line message below.
        try
        {
            using var document = await response.Content
                .ReadFromJsonAsync<JsonDocument>(cancellationToken)
                .ConfigureAwait(false);

            // Worked case: {"detail":"  ","title":"Forbidden"} skips the blank detail and throws
            // Forbidden.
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

        // This is reached for a non-object root, a JSON null body, a blank or missing detail and
        // title, or unparsable text. The message then holds the numeric code and reason phrase,
        // such as 404 Not Found.
        throw new InvalidOperationException(fallbackMessage);
    }
}
