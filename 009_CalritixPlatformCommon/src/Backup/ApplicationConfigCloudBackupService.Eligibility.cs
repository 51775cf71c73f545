using Calritix.Platform.Common.Activation;

namespace Calritix.Platform.Common.Backup;

public sealed partial class ApplicationConfigCloudBackupService
{
    /// <summary>
    /// A snapshot can be kept only when the licence names a storage server with its bucket and
    /// credentials; every S3 call reads these four values.
    /// </summary>
    public static bool IsEligible(ActivationLicenseClaims? claims) =>
        claims is not null
        && !string.IsNullOrWhiteSpace(claims.StorageServerEndpoint)
        && !string.IsNullOrWhiteSpace(claims.StorageServerBucketName)
        && !string.IsNullOrWhiteSpace(claims.StorageServerAccessKey)
        && !string.IsNullOrWhiteSpace(claims.StorageServerSecretKey);
}
