/*
 * Wraps the Platform API's activation-request endpoints over an injected HttpClient: submitting a
 * request, verifying and resending OTP codes, checking health and listing a tenant's
 * subscriptions. Every path is relative, so each request depends on the client's BaseAddress. All
 * calls except the health check send non-success responses through EnsureSuccessAsync, which
 * throws InvalidOperationException carrying the server's detail or title text when present. The
 * health check instead catches any exception, appends a diagnostic line to a log file and reports
 * false.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Calritix.Platform.ActivationClient;

public sealed class HttpActivationRequestClient : IActivationRequestClient
{
    /// <summary>
    /// Never disposed here; BaseAddress and other configuration come from whoever constructs this
    /// class.
    /// </summary>
    private readonly HttpClient httpClient;

    public HttpActivationRequestClient(HttpClient httpClient)
    {
        this.httpClient = httpClient;
    }

    public async Task<ActivationRequestSubmissionResult> SubmitAsync(ActivationRequestSubmission submission, CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await httpClient.PostAsJsonAsync("/api/activation-requests", submission, cancellationToken).ConfigureAwait(false);
        // Status is checked before reading, so an error body is never deserialized as a submission
        // result.
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        // A body that deserializes to null, such as the JSON literal null, is reported as an empty
        // response.
        return await response.Content.ReadFromJsonAsync<ActivationRequestSubmissionResult>(cancellationToken).ConfigureAwait(false)
               ?? throw new InvalidOperationException("Platform API boş yanıt döndü.");
    }

    public async Task<bool> CheckHealthAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using HttpResponseMessage response = await httpClient.GetAsync("/api/health", cancellationToken).ConfigureAwait(false);
            // True only for a 2xx status; any other status returns false without logging.
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            // Tanılama amaçlı: BaseAddress'i ve istisna mesajını bir dosyaya logla.
            LogHealthCheckDiagnostics(ex);
            // Every exception lands here, cancellation included, so a cancelled check returns
            // false instead of throwing.
            return false;
        }
    }

    /// <summary>
    /// Appends one line per failure: local timestamp with offset, the BaseAddress or a placeholder
    /// when it is unset, and the exception's full type name and message.
    /// </summary>
    private void LogHealthCheckDiagnostics(Exception ex)
    {
        try
        {
            string diagnosticsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Calritix", "ActivationClient");
            // Does nothing when the folder already exists, so repeated failures just append to the
            // same file.
            Directory.CreateDirectory(diagnosticsFolder);
            string logPath = Path.Combine(diagnosticsFolder, "activation-health-diagnostics.log");
            string baseAddress = httpClient.BaseAddress?.ToString() ?? "(BaseAddress ayarlanmamış/null)";
            File.AppendAllText(
                logPath,
                $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} CheckHealthAsync başarısız - " +
                $"BaseAddress: {baseAddress} - İstisna: {ex.GetType().FullName}: {ex.Message}" +
                Environment.NewLine);
        }
        catch
        {
            // Tanılama log'u asla asıl hata akışını bozmamalı.
        }
    }

    /// <summary>
    /// The code is posted as a JSON object with a single code property; on success the updated
    /// submission result is returned.
    /// </summary>
    public async Task<ActivationRequestSubmissionResult> VerifyOtpAsync(Guid requestId, string code, CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await httpClient.PostAsJsonAsync($"/api/activation-requests/{requestId}/verify-client-otp", new { code }, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<ActivationRequestSubmissionResult>(cancellationToken).ConfigureAwait(false)
               ?? throw new InvalidOperationException("Platform API boş yanıt döndü.");
    }

    /// <summary>
    /// Posts with no body; the response content is ignored and only success matters.
    /// </summary>
    public async Task ResendOtpAsync(Guid requestId, CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await httpClient.PostAsync($"/api/activation-requests/{requestId}/resend-client-otp", content: null, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Same request and response shape as VerifyOtpAsync, but against the self-service user
    /// endpoint.
    /// </summary>
    public async Task<ActivationRequestSubmissionResult> VerifySelfServiceUserOtpAsync(Guid requestId, string code, CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await httpClient
            .PostAsJsonAsync($"/api/activation-requests/{requestId}/verify-self-service-user-otp", new { code }, cancellationToken)
            .ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<ActivationRequestSubmissionResult>(cancellationToken).ConfigureAwait(false)
               ?? throw new InvalidOperationException("Platform API boş yanıt döndü.");
    }

    public async Task<IReadOnlyList<TenantSubscriptionForActivationOption>> GetTenantSubscriptionsAsync(Guid tenantId, string productCode, CancellationToken cancellationToken = default)
    {
        // The product code is escaped so characters like & or spaces stay inside the query value,
        // e.g. "A&B" becomes "A%26B"; a null code makes Uri.EscapeDataString throw.
        string url = $"/api/activation-requests/tenants/{tenantId}/subscriptions?productCode={Uri.EscapeDataString(productCode)}";
        using HttpResponseMessage response = await httpClient.GetAsync(url, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        // Unlike the other methods, a null body yields an empty list rather than an exception.
        return await response.Content.ReadFromJsonAsync<List<TenantSubscriptionForActivationOption>>(cancellationToken).ConfigureAwait(false)
               ?? new List<TenantSubscriptionForActivationOption>();
    }

    /// <summary>
    /// Picks the exception message in order: a non-blank string detail, then a non-blank string
    /// title, then the status fallback.
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        // For example a 404 response with reason "Not Found" gives a message ending in "404 Not
        // Found".
        string fallbackMessage = $"Platform API isteği reddetti: {(int)response.StatusCode} {response.ReasonPhrase}";

        // Hata body'sinde `detail` ya da `title` alanı varsa onu okunabilir mesaj olarak
        // fırlat; aksi hâlde (boş/bilinmeyen body) ham status mesajına düş.
        if (response.Content.Headers.ContentLength is 0)
        {
            // Only an explicit zero length skips parsing; an unknown length still attempts to read
            // JSON.
            throw new InvalidOperationException(fallbackMessage);
        }

        try
        {
            using JsonDocument? payload = await response.Content.ReadFromJsonAsync<JsonDocument>(cancellationToken).ConfigureAwait(false);
            // Arrays, primitives and a null payload skip the field lookup and reach the fallback.
            if (payload is { RootElement.ValueKind: JsonValueKind.Object } document)
            {
                if (document.RootElement.TryGetProperty("detail", out JsonElement detail) &&
                    detail.ValueKind == JsonValueKind.String)
                {
                    string? detailText = detail.GetString();
                    if (!string.IsNullOrWhiteSpace(detailText))
                    {
                        // InvalidOperationException is not caught by the JsonException handler
                        // below, so it leaves the method.
                        throw new InvalidOperationException(detailText);
                    }
                }

                if (document.RootElement.TryGetProperty("title", out JsonElement title) &&
                    title.ValueKind == JsonValueKind.String)
                {
                    string? titleText = title.GetString();
                    if (!string.IsNullOrWhiteSpace(titleText))
                    {
                        throw new InvalidOperationException(titleText);
                    }
                }
            }
        }
        catch (JsonException)
        {
            // Body okunabilir JSON değilse ham status mesajına düş.
        }

        // Reached when the body is not a JSON object, lacks a usable detail or title, or is not
        // valid JSON.
        throw new InvalidOperationException(fallbackMessage);
    }
}
