/*
 * Wraps outgoing HTTP calls so that transport failures surface as InvalidOperationException with a
 * readable message, keeping the original exception as the inner exception.
 */
namespace Calritix.Platform.ActivationClient;

public sealed class PlatformApiConnectivityHandler : DelegatingHandler
{
    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        try
        {
            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException exception)
        {
            // GetLeftPart(Authority) keeps only scheme, host and port, so the message omits path
            // and query.
            throw new InvalidOperationException(
                $"Platform API'ye ulaşılamadı ({request.RequestUri?.GetLeftPart(UriPartial.Authority)}). Sunucunun çalıştığından ve adresin/ayarların doğru olduğundan emin olun.",
                exception);
        }
        catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            // This is reached only when the caller's token was not cancelled, so it treats the
            // cancellation as a timeout; cancellations the caller asked for pass through
            // unchanged.
            throw new InvalidOperationException(
                $"Platform API isteği zaman aşımına uğradı ({request.RequestUri?.GetLeftPart(UriPartial.Authority)}). Sunucuya ulaşılamıyor olabilir.",
                exception);
        }
    }
}
