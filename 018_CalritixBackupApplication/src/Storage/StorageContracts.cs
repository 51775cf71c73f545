/*
 * Declares storage access. A provider serves one or more storage kinds and tests, uploads,
 * downloads, deletes or checks objects by key on a configured target, and the resolver maps a kind
 * to its provider. A capability registry reports whether each kind supports immutability. An
 * interactive authenticator connects an account and returns its refresh token, expiry and label.
 */
using Calritix.Backup.Shared.Configuration;
using Calritix.Backup.Shared.Storage;

namespace Calritix.Backup.Application.Storage;

public interface IStorageProvider
{
    /// <summary>
    /// A collection, so one provider may serve several kinds, and the resolver can return the same
    /// instance for different kinds.
    /// </summary>
    IReadOnlyCollection<StorageProviderKind> SupportedKinds { get; }

    /// <summary>Throws when the target cannot be reached or written; NotSupportedException when the provider cannot be tested.</summary>
    Task TestAsync(StorageTargetOptions target, CancellationToken cancellationToken = default);

    Task UploadAsync(StorageTargetOptions target, string objectKey, string sourceFilePath, CancellationToken cancellationToken = default);

    Task DownloadAsync(StorageTargetOptions target, string objectKey, string destinationFilePath, CancellationToken cancellationToken = default);

    Task DeleteAsync(StorageTargetOptions target, string objectKey, CancellationToken cancellationToken = default);

    Task<bool> ExistsAsync(StorageTargetOptions target, string objectKey, CancellationToken cancellationToken = default);
}

public interface IStorageProviderResolver
{
    IStorageProvider Resolve(StorageProviderKind provider);
}

public sealed record StorageProviderCapabilities(bool SupportsImmutability);

public interface IStorageProviderCapabilityRegistry
{
    StorageProviderCapabilities Get(StorageProviderKind provider);
}

public sealed record StorageAccountConnectResult(bool Succeeded, string Message, string? RefreshToken, DateTimeOffset? ExpiresAtUtc, string? AccountLabel);

public interface IInteractiveStorageAuthenticator
{
    Task<StorageAccountConnectResult> ConnectAsync(StorageTargetOptions target, CancellationToken cancellationToken = default);
}
