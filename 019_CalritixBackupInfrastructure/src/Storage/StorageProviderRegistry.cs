/*
 * Maps a provider kind to the registered provider that handles it, reports per-kind capabilities,
 * and builds the object keys that providers receive.
 */
using Calritix.Backup.Application.Storage;
using Calritix.Backup.Shared.Configuration;
using Calritix.Backup.Shared.Storage;

namespace Calritix.Backup.Infrastructure.Storage;

/// <summary>
/// Resolve scans from the end of the list, so a provider registered later wins over an earlier one
/// for the same kind. A kind no provider handles throws NotSupportedException.
/// </summary>
public sealed class StorageProviderResolver : IStorageProviderResolver
{
    private readonly IReadOnlyList<IStorageProvider> providers;

    public StorageProviderResolver(IEnumerable<IStorageProvider> providers)
    {
        // The enumerable is copied once, so repeated Resolve calls see a fixed list.
        this.providers = providers.ToList();
    }

    public IStorageProvider Resolve(StorageProviderKind provider)
        => providers.LastOrDefault(item => item.SupportedKinds.Contains(provider))
           ?? throw new NotSupportedException($"{provider} hedefi bu kurulumda desteklenmiyor.");
}

public sealed class StorageProviderCapabilityRegistry : IStorageProviderCapabilityRegistry
{
    /// <summary>S3-compatible targets offer Object Lock, Azure immutability policies, local and network folders write protection; cloud drives nothing.</summary>
    public StorageProviderCapabilities Get(StorageProviderKind provider)
        => new(provider is not (StorageProviderKind.OneDrive or StorageProviderKind.OneDriveBusiness or StorageProviderKind.GoogleDrive));
}

/// <summary>Builds object keys: [tenants/{tenant}/][{application}/]{template}/{file}, with {runId}, {yyyy}, {MM}, {dd} filled from the run.</summary>
public static class ObjectKeyBuilder
{
    public const string DefaultTemplate = "{yyyy}/{MM}/{dd}/{runId}";

    /// <summary>
    /// Dates come from the UTC start time, so a run started shortly after local midnight east of
    /// UTC files under the previous day. {runId} is matched ignoring case, while the date tokens
    /// match only exactly as written.
    /// </summary>
    public static string Build(StorageTargetOptions target, string runId, DateTimeOffset startedAt, string fileName)
    {
        var options = target.ObjectKey;
        var utc = startedAt.UtcDateTime;
        var template = string.IsNullOrWhiteSpace(options.Template) ? DefaultTemplate : options.Template;
        var body = template
            .Replace("{runId}", runId, StringComparison.OrdinalIgnoreCase)
            .Replace("{yyyy}", utc.ToString("yyyy"), StringComparison.Ordinal)
            .Replace("{MM}", utc.ToString("MM"), StringComparison.Ordinal)
            .Replace("{dd}", utc.ToString("dd"), StringComparison.Ordinal);
        var segments = new List<string>();
        // The tenant prefix is added only when partitioning is on and a tenant id is set.
        if (options.UseTenantPartition && !string.IsNullOrWhiteSpace(options.TenantId))
        {
            segments.Add("tenants");
            segments.Add(options.TenantId);
        }

        segments.Add(options.ApplicationSegment);
        segments.Add(body);
        segments.Add(fileName);
        // Every piece is split on slashes and trimmed, and empty, "." and ".." segments are
        // dropped. With the default template, application "app", run "r7" and file "db.bak", the
        // key is app/yyyy/MM/dd/r7/db.bak with the date digits filled in; a blank application
        // segment disappears.
        return string.Join('/', segments
            .SelectMany(segment => segment.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .Where(segment => segment is not ("." or "..")));
    }
}
