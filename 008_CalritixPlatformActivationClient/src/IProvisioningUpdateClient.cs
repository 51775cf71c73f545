/*
 * Provisioning update contract keyed by product code: one call fetches version info, the other
 * fetches content.
 */
namespace Calritix.Platform.ActivationClient;

public interface IProvisioningUpdateClient
{
    Task<ProvisioningVersionInfo> GetVersionAsync(string productCode, CancellationToken cancellationToken = default);
    Task<ProvisioningContentResult> GetContentAsync(string productCode, CancellationToken cancellationToken = default);
}
