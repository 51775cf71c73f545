using Calritix.Backup.Shared.Storage;

namespace Calritix.Backup.Application.Storage.Operations;

/// <summary>
/// Largest object each provider accepts in one request; bigger artefacts must go up in parts
/// (chunked or multipart upload). Null means no such limit (local and network folders).
/// </summary>
public static class StorageProviderChunkingLimits
{
    private const long MiB = 1024L * 1024;
    private const long GiB = 1024 * MiB;

    public static long? GetMaximumSinglePutBytes(StorageProviderKind provider) => provider switch
    {
        StorageProviderKind.LocalFileSystem or StorageProviderKind.NetworkShareSmb => null,
        StorageProviderKind.AzureBlob => 5000 * MiB,
        StorageProviderKind.OneDrive or StorageProviderKind.OneDriveBusiness => 250 * MiB,
        StorageProviderKind.GoogleDrive => 5 * MiB,
        _ => 5 * GiB,
    };

    public static string DescribeMaximumSinglePutSize(StorageProviderKind provider)
        => GetMaximumSinglePutBytes(provider) is { } bytes
            ? bytes >= GiB ? $"{bytes / GiB} GB" : $"{bytes / MiB} MB"
            : "Sınırsız";
}
