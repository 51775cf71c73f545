/*
 * Runs one remote operation in a retry loop. Each attempt gets its own timeout linked to the
 * caller's token. Transient failures wait RetryDelaySeconds and try again up to RetryCount more
 * times, and a timeout left after the retries becomes TimeoutException.
 */
using System.Net;
using Calritix.Backup.Shared.Configuration;

namespace Calritix.Backup.Infrastructure.Storage;

/// <summary>The target's transfer settings applied to one remote request: a timeout per attempt and retries with a delay.</summary>
internal static class RemoteTransfer
{
    public static async Task<T> RunAsync<T>(TransferOptions transfer, Func<CancellationToken, Task<T>> operation, CancellationToken cancellationToken)
    {
        // Attempts count from 0, so RetryCount 2 allows up to three tries.
        for (var attempt = 0; ; attempt++)
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // A non-positive TimeoutSeconds falls back to 300 seconds per attempt.
            timeout.CancelAfter(TimeSpan.FromSeconds(transfer.TimeoutSeconds > 0 ? transfer.TimeoutSeconds : 300));
            try
            {
                return await operation(timeout.Token).ConfigureAwait(false);
            }
            catch (Exception exception) when (attempt < transfer.RetryCount && !cancellationToken.IsCancellationRequested && IsTransient(exception))
            {
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(0, transfer.RetryDelaySeconds)), cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Reached when the per-attempt timeout fired and no retry is left.
                throw new TimeoutException($"Uzak hedef {transfer.TimeoutSeconds} saniye içinde yanıt vermedi.");
            }
        }
    }

    public static Task RunAsync(TransferOptions transfer, Func<CancellationToken, Task> operation, CancellationToken cancellationToken)
        => RunAsync(transfer, async token =>
        {
            await operation(token).ConfigureAwait(false);
            return true;
        }, cancellationToken);

    /// <summary>
    /// Transient means a network error with no status, a 408, a 429 or a 5xx response, or an IO
    /// fault, timeout or cancellation; anything else fails at once.
    /// </summary>
    private static bool IsTransient(Exception exception) => exception switch
    {
        HttpRequestException { StatusCode: null or HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests or >= HttpStatusCode.InternalServerError } => true,
        IOException or TimeoutException or OperationCanceledException => true,
        _ => false,
    };
}
