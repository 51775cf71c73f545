/*
 * Wraps a host platform's self-service membership HTTP API in typed async methods covering
 * catalog, regions, agreements, subscriptions, payments and user invites. Each public method
 * builds a relative URL from its ids, sends a GET or a POST with a JSON, multipart or empty body,
 * and passes the response through EnsureSuccessAsync before reading any JSON. EnsureSuccessAsync
 * turns every non-2xx status into an InvalidOperationException whose message comes from the error
 * body when possible. Two private records hold the wire shapes of the renew and list responses,
 * which are then mapped into the public result types.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Calritix.Platform.ActivationClient;

/// <summary>
/// HTTP tabanlı self-servis üyelik istemcisi. Konak API'ına giden istekleri
/// typed surface'e sarar.
///
/// Boş gövdeli 2xx yanıtları (Pause/Resume/Cancel/InviteUser)
/// <c>ReadFromJsonAsync</c>'a girmez; yalnızca başarı durumu denetlenir.
/// </summary>
public sealed class HttpSelfServiceMembershipClient : ISelfServiceMembershipClient
{
    /// <summary>
    /// The injected client is shared by every call and is not disposed here; because all request
    /// paths are relative, it needs a BaseAddress set by whoever creates it.
    /// </summary>
    private readonly HttpClient httpClient;

    /// <summary>
    /// The client is stored without a null check, so a null argument fails only at the first
    /// request.
    /// </summary>
    public HttpSelfServiceMembershipClient(HttpClient httpClient)
    {
        this.httpClient = httpClient;
    }

    public async Task<SelfServiceProductCatalog> GetCatalogAsync(string productCode, CancellationToken cancellationToken = default)
    {
        // Escaping keeps the code inside one path segment, for example "A B/C" becomes
        // "A%20B%2FC"; a null productCode throws ArgumentNullException before any request is sent.
        var safe = Uri.EscapeDataString(productCode);
        using var response = await httpClient.GetAsync($"/api/products/by-code/{safe}/self-service-catalog", cancellationToken).ConfigureAwait(false);
        // The status check runs before deserialization so that an error body is never parsed as a
        // catalog; the using on the response releases it after the body has been read.
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        // A body that is the JSON literal null deserializes to null and becomes an exception here,
        // so callers never get a null catalog.
        return await response.Content.ReadFromJsonAsync<SelfServiceProductCatalog>(cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Platform API boş yanıt döndü.");
    }

    public async Task<SelfServiceSubscriptionResult> CreateSubscriptionAsync(
        Guid tenantId,
        Guid productId,
        int? storageGigabytesBaseline,
        int? userLimit,
        string billingCycle,
        Guid? acceptedAgreementVersionId,
        Guid? regionId = default,
        CancellationToken cancellationToken = default)
    {
        // The anonymous object is serialized with the web defaults of System.Net.Http.Json, so
        // property names go out camelCase and null optional values such as regionId are written as
        // JSON null rather than left out.
        using var response = await httpClient.PostAsJsonAsync(
            $"/api/tenants/{tenantId}/self-service-subscriptions",
            new
            {
                productId,
                storageGigabytesBaseline,
                userLimit,
                billingCycle,
                acceptedAgreementVersionId,
                regionId,
            },
            cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<SelfServiceSubscriptionResult>(cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Platform API boş yanıt döndü.");
    }

    public async Task<IReadOnlyList<SelfServiceRegionOption>> GetRegionsAsync(CancellationToken cancellationToken = default)
    {
        using var response = await httpClient.GetAsync("/api/regions/self-service", cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        // Unlike the other reads, a null body yields an empty list instead of an exception.
        return await response.Content.ReadFromJsonAsync<IReadOnlyList<SelfServiceRegionOption>>(cancellationToken).ConfigureAwait(false)
            ?? Array.Empty<SelfServiceRegionOption>();
    }

    public async Task<SelfServicePaymentStatus> SetPaymentMethodAsync(
        Guid tenantId,
        Guid paymentId,
        string method,
        string reference,
        CancellationToken cancellationToken = default)
    {
        // The payment method and reference strings are forwarded unchecked; any validation comes
        // from the server's status and error body.
        using var response = await httpClient.PostAsJsonAsync(
            $"/api/tenants/{tenantId}/self-service-subscriptions/payments/{paymentId}/method",
            new
            {
                method,
                reference,
            },
            cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<SelfServicePaymentStatus>(cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Platform API boş yanıt döndü.");
    }

    public async Task UploadPaymentDocumentAsync(Guid tenantId, Guid paymentId, string filePath, CancellationToken cancellationToken = default)
    {
        // The file opens before any request, so a missing path throws FileNotFoundException
        // without contacting the API, and await using closes the file even when the upload fails.
        await using var fileStream = File.OpenRead(filePath);
        using var fileContent = new StreamContent(fileStream);
        // The part is always labelled octet-stream whatever the file's extension.
        fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // The form field is named "file", and only the file name is sent, so a path like
        // "C:\docs\receipt.pdf" is sent as "receipt.pdf".
        using var form = new MultipartFormDataContent
        {
            { fileContent, "file", Path.GetFileName(filePath) },
        };
        using var response = await httpClient.PostAsync(
            $"/api/tenants/{tenantId}/self-service-subscriptions/payments/{paymentId}/documents",
            form,
            cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<SelfServicePaymentOptions> GetPaymentOptionsAsync(CancellationToken cancellationToken = default)
    {
        using var response = await httpClient.GetAsync("/api/self-service-payment-options", cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<SelfServicePaymentOptions>(cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Platform API boş yanıt döndü.");
    }

    /// <inheritdoc />
    /// <remarks>
    /// İstek gövdesiz gönderilir.
    /// </remarks>
    public async Task<OnlineCheckoutSession> CreateOnlineCheckoutSessionAsync(Guid tenantId, Guid paymentId, CancellationToken cancellationToken = default)
    {
        // Passing null content sends the POST with no body; the path ids alone identify the
        // payment.
        using var response = await httpClient.PostAsync(
            $"/api/tenants/{tenantId}/self-service-subscriptions/payments/{paymentId}/online-checkout-session",
            content: null,
            cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<OnlineCheckoutSession>(cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Platform API boş yanıt döndü.");
    }

    public async Task<SelfServiceMembershipStatus> GetMembershipStatusAsync(Guid tenantId, string productCode, CancellationToken cancellationToken = default)
    {
        var safe = Uri.EscapeDataString(productCode);
        // The query value is escaped so that a code like "a&b" is sent as "a%26b" and cannot split
        // into a second parameter.
        using var response = await httpClient.GetAsync($"/api/tenants/{tenantId}/self-service-membership-status?productCode={safe}", cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<SelfServiceMembershipStatus>(cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Platform API boş yanıt döndü.");
    }

    public async Task<SelfServiceRenewResult> RenewAsync(Guid tenantId, Guid subscriptionId, CancellationToken cancellationToken = default)
    {
        using var response = await httpClient.PostAsync(
            $"/api/tenants/{tenantId}/self-service-subscriptions/{subscriptionId}/renew",
            content: null,
            cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        // The response is read into the private wire record and copied into the public result with
        // only the id, end date and renewal date.
        var body = await response.Content.ReadFromJsonAsync<SelfServiceRenewResponseBody>(cancellationToken).ConfigureAwait(false);
        return body is null
            ? throw new InvalidOperationException("Platform API boş yanıt döndü.")
            : new SelfServiceRenewResult(body.SubscriptionId, body.EndDate, body.RenewalDate);
    }

    public async Task<SelfServiceSubscriptionResult> AddCapacityAsync(Guid tenantId, Guid subscriptionId, int additionalGigabytes, CancellationToken cancellationToken = default)
    {
        // The requested gigabytes go out without a range check, and the reply uses the same result
        // shape as subscription creation.
        using var response = await httpClient.PostAsJsonAsync(
            $"/api/tenants/{tenantId}/self-service-subscriptions/{subscriptionId}/add-capacity",
            new { additionalGigabytes },
            cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<SelfServiceSubscriptionResult>(cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Platform API boş yanıt döndü.");
    }

    public async Task PauseSubscriptionAsync(Guid tenantId, Guid subscriptionId, CancellationToken cancellationToken = default)
    {
        using var response = await httpClient.PostAsync(
            $"/api/tenants/{tenantId}/self-service-subscriptions/{subscriptionId}/pause",
            content: null,
            cancellationToken).ConfigureAwait(false);
        // Gövdesiz başarı (204) okunmaz, bkz. sınıf özeti.
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task ResumeSubscriptionAsync(Guid tenantId, Guid subscriptionId, CancellationToken cancellationToken = default)
    {
        using var response = await httpClient.PostAsync(
            $"/api/tenants/{tenantId}/self-service-subscriptions/{subscriptionId}/resume",
            content: null,
            cancellationToken).ConfigureAwait(false);
        // Bkz. PauseSubscriptionAsync — gövdesiz başarı okunmaz.
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<SelfServiceSubscriptionSummary>> ListSubscriptionsAsync(Guid tenantId, CancellationToken cancellationToken = default)
    {
        using var response = await httpClient.GetAsync($"/api/tenants/{tenantId}/self-service-subscriptions", cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        // A null list becomes empty, and ToList builds the mapped list at once so the result does
        // not depend on a deferred Select.
        var items = await response.Content.ReadFromJsonAsync<IReadOnlyList<SelfServiceSubscriptionSummaryBody>>(cancellationToken).ConfigureAwait(false);
        // The mapping is positional, so changing the order of either record's parameters can swap
        // same-typed values such as EndDate and RenewalDate without any compile error.
        return (items ?? Array.Empty<SelfServiceSubscriptionSummaryBody>())
            .Select(item => new SelfServiceSubscriptionSummary(
                item.SubscriptionId,
                item.ProductId,
                item.ProductName,
                item.Status,
                item.StorageQuotaBytes,
                item.StartDate,
                item.EndDate,
                item.RenewalDate,
                item.PriceAmount,
                item.PriceCurrency,
                item.BillingCycle,
                item.UserLimit))
            .ToList();
    }

    public async Task CancelSubscriptionAsync(Guid tenantId, Guid subscriptionId, CancellationToken cancellationToken = default)
    {
        using var response = await httpClient.PostAsync(
            $"/api/tenants/{tenantId}/self-service-subscriptions/{subscriptionId}/cancel",
            content: null,
            cancellationToken).ConfigureAwait(false);
        // Bkz. PauseSubscriptionAsync — gövdesiz başarı okunmaz.
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task InviteUserAsync(Guid tenantId, Guid subscriptionId, string email, CancellationToken cancellationToken = default)
    {
        // The address is sent as given; a rejected address surfaces as the exception from
        // EnsureSuccessAsync.
        using var response = await httpClient.PostAsJsonAsync(
            $"/api/tenants/{tenantId}/self-service-subscriptions/{subscriptionId}/invite-user",
            new { email },
            cancellationToken).ConfigureAwait(false);
        // Bkz. PauseSubscriptionAsync — gövdesiz başarı okunmaz.
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<SelfServiceAgreementVersion?> GetAgreementAsync(Guid productId, CancellationToken cancellationToken = default)
    {
        using var response = await httpClient.GetAsync($"/api/products/{productId}/self-service-agreement", cancellationToken).ConfigureAwait(false);
        // 204 counts as success, so it is checked before EnsureSuccessAsync; reading its empty
        // body as JSON would throw, so null is returned to mean no agreement.
        if (response.StatusCode == HttpStatusCode.NoContent)
        {
            return null;
        }

        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        // There is no null check here, so a JSON null body also returns null and looks the same to
        // the caller as a 204.
        return await response.Content.ReadFromJsonAsync<SelfServiceAgreementVersion>(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Every non-2xx response ends in an InvalidOperationException, and the message is picked in
    /// order detail, title, fallback: a 409 with {"title":"Conflict","detail":"Quota exceeded"}
    /// gives "Quota exceeded", and {"detail":" ","title":"Conflict"} gives "Conflict".
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        // Gövdesiz ya da uzunluğu bilinmeyen yanıtta genel mesaj; aksi halde JSON gövdedeki
        // "detail", yoksa "title" alanı mesaj olarak kullanılır.
        var fallbackMessage = $"Platform API isteği reddetti: {(int)response.StatusCode} {response.ReasonPhrase}";
        // Zero length means there is nothing to parse; a chunked or otherwise length-less error
        // body is still read, so its JSON details are not lost.
        if (response.Content.Headers.ContentLength is 0)
        {
            throw new InvalidOperationException(fallbackMessage);
        }

        // The exceptions thrown inside this block are InvalidOperationException, so the
        // JsonException catch below does not swallow them and they reach the caller.
        try
        {
            // The parsed document is disposed when the block exits, including when one of the
            // message exceptions is thrown from inside it.
            using var doc = await response.Content.ReadFromJsonAsync<JsonDocument>(cancellationToken).ConfigureAwait(false);
            // A root that is an array, string or number skips both lookups and goes to the
            // fallback.
            if (doc is not null && doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                // A detail that is not a string, or that is blank, is ignored, and the title is
                // tried next.
                if (doc.RootElement.TryGetProperty("detail", out var detail) && detail.ValueKind == JsonValueKind.String)
                {
                    var detailMessage = detail.GetString();
                    if (!string.IsNullOrWhiteSpace(detailMessage))
                    {
                        throw new InvalidOperationException(detailMessage);
                    }
                }

                if (doc.RootElement.TryGetProperty("title", out var title) && title.ValueKind == JsonValueKind.String)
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
            // Gövde JSON değil (ör. plain text) — generic fallback'a düş.
        }

        // Reached when the body has no usable detail or title or is not JSON; for example, a 502
        // with an HTML page gives "Platform API isteği reddetti: 502 Bad Gateway".
        throw new InvalidOperationException(fallbackMessage);
    }

    /// <summary>
    /// The wire shape of each list item; the web defaults match its property names to the JSON
    /// case-insensitively.
    /// </summary>
    private sealed record SelfServiceSubscriptionSummaryBody(
        Guid SubscriptionId,
        Guid ProductId,
        string ProductName,
        string Status,
        long StorageQuotaBytes,
        DateTimeOffset? StartDate,
        DateTimeOffset? EndDate,
        DateTimeOffset? RenewalDate,
        decimal? PriceAmount,
        string? PriceCurrency,
        string? BillingCycle,
        int? UserLimit);

    /// <summary>
    /// The wire shape of the renew response, read only to build SelfServiceRenewResult.
    /// </summary>
    private sealed record SelfServiceRenewResponseBody(
        Guid SubscriptionId,
        string Status,
        DateTimeOffset? EndDate,
        DateTimeOffset? RenewalDate);
}
