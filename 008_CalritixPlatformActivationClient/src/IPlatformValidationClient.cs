/*
 * Contract that sends a platform validation request and returns its result.
 */
namespace Calritix.Platform.ActivationClient;

public interface IPlatformValidationClient
{
    Task<PlatformValidationResult> ValidateAsync(
        PlatformValidationRequest request,
        CancellationToken cancellationToken = default);
}
