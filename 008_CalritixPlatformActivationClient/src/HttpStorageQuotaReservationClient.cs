/*
 * Reserves storage quota for a run before writing and later reports the bytes actually written,
 * through two POSTs under a subscription. FinishAsync reports actualBytesWritten against a
 * reservation id. Neither call throws on refusal: a missing BaseAddress or a non-2xx status yields
 * null or false. Callers must therefore treat those values as a missing reservation or an
 * unrecorded finish.
 */
using System.Net.Http.Json;

namespace Calritix.Platform.ActivationClient;

/// <summary>
/// <see cref="IStorageQuotaReservationClient"/>'ın HTTP uygulaması.
/// Platform API'nin subscription storage-usage reservation rotalarını çağırır.
/// HttpClient.BaseAddress atanmamışsa çağrılar ağa çıkmadan no-op'a düşer
/// (rezervasyon için null, bitirme için false döner); reddedilen istekler de
/// aynı şekilde null/false ile sonuçlanır.
/// </summary>
public sealed class HttpStorageQuotaReservationClient : IStorageQuotaReservationClient
{
    private readonly HttpClient httpClient;

    public HttpStorageQuotaReservationClient(HttpClient httpClient)
    {
        this.httpClient = httpClient;
    }

    public async Task<StorageQuotaReservationResult?> ReserveAsync(
        Guid subscriptionId,
        string runId,
        long estimatedBytes,
        string machineFingerprint,
        CancellationToken cancellationToken = default)
    {
        if (httpClient.BaseAddress is null)
        {
            return null;
        }

        using var response = await httpClient.PostAsJsonAsync(
                $"/api/subscriptions/{subscriptionId:D}/storage-usage/reservations",
                new ReservationRequest(runId, estimatedBytes, machineFingerprint),
                cancellationToken)
            .ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        // A JSON null body also returns null, so null cannot tell a rejection apart from an empty
        // answer. Transport errors still throw.
        return await response.Content.ReadFromJsonAsync<StorageQuotaReservationResult>(cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<bool> FinishAsync(
        Guid subscriptionId,
        Guid reservationId,
        long actualBytesWritten,
        CancellationToken cancellationToken = default)
    {
        if (httpClient.BaseAddress is null)
        {
            return false;
        }

        using var response = await httpClient.PostAsJsonAsync(
                $"/api/subscriptions/{subscriptionId:D}/storage-usage/reservations/{reservationId:D}/finish",
                new FinishRequest(actualBytesWritten),
                cancellationToken)
            .ConfigureAwait(false);

        // The response body is not read; only the status code decides the result.
        return response.IsSuccessStatusCode;
    }

    /// <summary>
    /// These private records serialize camelCased, as runId, estimatedBytes, machineFingerprint and
    /// actualBytesWritten.
    /// </summary>
    private sealed record ReservationRequest(string RunId, long EstimatedBytes, string MachineFingerprint);

    private sealed record FinishRequest(long ActualBytesWritten);
}
