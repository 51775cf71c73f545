/*
 * Checks the update client for a newer version of a product's provisioning file and installs it
 * over the local file. The version is probed first, and content is downloaded only when that
 * version exceeds localVersion. The listed network, cancellation, I/O and access failures become
 * NoUpdate, so the caller only ever sees an update or no update.
 */
namespace Calritix.Platform.ActivationClient;

public sealed class ProvisioningUpdateChecker
{
    private readonly IProvisioningUpdateClient client;

    public ProvisioningUpdateChecker(IProvisioningUpdateClient client)
    {
        this.client = client;
    }

    public async Task<ProvisioningUpdateResult> CheckAndApplyAsync(
        string productCode,
        string localFilePath,
        int localVersion,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var version = await client.GetVersionAsync(productCode, cancellationToken).ConfigureAwait(false);
            if (version.Version <= localVersion)
            {
                return ProvisioningUpdateResult.NoUpdate;
            }
            var content = await client.GetContentAsync(productCode, cancellationToken).ConfigureAwait(false);
            // The downloaded version is checked again, and blank content is never written. For
            // example, with local 3, a probe of 4 and content at 3, the result is NoUpdate.
            if (content.Version <= localVersion || string.IsNullOrWhiteSpace(content.EncFileContent))
            {
                return ProvisioningUpdateResult.NoUpdate;
            }
            // The content goes to a ".new" sibling first, so a failed write leaves the existing
            // file untouched until the move replaces it.
            var tempPath = localFilePath + ".new";
            await File.WriteAllTextAsync(tempPath, content.EncFileContent, cancellationToken).ConfigureAwait(false);
            File.Move(tempPath, localFilePath, overwrite: true);
            return ProvisioningUpdateResult.Applied(content.Version);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return ProvisioningUpdateResult.NoUpdate;
        }
    }
}

public sealed record ProvisioningUpdateResult(bool Updated, int? NewVersion)
{
    public static ProvisioningUpdateResult NoUpdate { get; } = new(false, null);

    public static ProvisioningUpdateResult Applied(int newVersion) => new(true, newVersion);
}
