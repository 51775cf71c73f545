/*
 * Picks the backup provider for an engine kind, checks that each enabled source's selected
 * databases still exist on its server, and holds the listing flow that every engine provider
 * inherits. DatabaseCoverageChecker loads the configuration, resolves each source's provider and
 * calls ListDatabasesAsync. That method calls the engine's ListServerDatabasesAsync, filters and
 * sorts the names, and turns failures into an unsuccessful DatabaseListResult. The checker then
 * looks for the configured names in that list, ignoring case. Cancellation is the only exception
 * that passes through either layer.
 */
using Calritix.Backup.Application.Configuration;
using Calritix.Backup.Application.Databases;
using Calritix.Backup.Shared.Databases;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Calritix.Backup.Infrastructure.Databases;

public sealed class DatabaseProviderResolver : IDatabaseProviderResolver
{
    private readonly IReadOnlyList<IDatabaseBackupProvider> providers;

    public DatabaseProviderResolver(IEnumerable<IDatabaseBackupProvider> providers)
    {
        // The injected sequence is copied once, so Resolve can search it on every call without
        // enumerating the container's collection again.
        this.providers = providers.ToList();
    }

    /// <summary>
    /// An unknown kind throws NotSupportedException. Because the checker calls Resolve inside its
    /// try, that exception marks the source as unreachable instead of ending the whole check.
    /// </summary>
    public IDatabaseBackupProvider Resolve(DatabaseProviderKind provider)
        => providers.LastOrDefault(item => item.Kind == provider)
           ?? throw new NotSupportedException($"{provider} veritabanı bu kurulumda desteklenmiyor.");
}

/// <summary>
/// Lists each enabled source's databases and names the selected ones the server no longer has.
/// A source whose server cannot be reached is left out, so an outage is not taken for dropped databases.
/// </summary>
public sealed class DatabaseCoverageChecker : IDatabaseCoverageChecker
{
    private readonly IBackupConfigurationStore configurationStore;
    private readonly IDatabaseProviderResolver resolver;
    private readonly ILogger<DatabaseCoverageChecker> logger;

    public DatabaseCoverageChecker(IBackupConfigurationStore configurationStore, IDatabaseProviderResolver resolver, ILogger<DatabaseCoverageChecker>? logger = null)
    {
        this.configurationStore = configurationStore;
        this.resolver = resolver;
        // The logger is optional; the null logger lets the checker be built without any logging
        // setup.
        this.logger = logger ?? NullLogger<DatabaseCoverageChecker>.Instance;
    }

    /// <summary>
    /// Returns one result for each enabled source whose listing succeeded. Disabled and unreachable
    /// sources add no entry, so an empty result can also mean that no server answered.
    /// </summary>
    public async Task<IReadOnlyList<DatabaseCoverageCheckResult>> CheckAllAsync(CancellationToken cancellationToken = default)
    {
        var configuration = await configurationStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        var results = new List<DatabaseCoverageCheckResult>();
        foreach (var source in configuration.DatabaseSources.Where(source => source.IsEnabled))
        {
            DatabaseListResult list;
            try
            {
                list = await resolver.Resolve(source.Provider).ListDatabasesAsync(source, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                list = new DatabaseListResult(false, [], exception.Message);
            }

            if (!list.Succeeded)
            {
                logger.LogWarning("Veritabanı kapsam kontrolü: {Source} kaynağına bağlanılamadı: {Message}", source.Name, list.Message);
                continue;
            }

            // Example: configured [Sales, hr] against a server list [HR, Stock] gives missing
            // [Sales], because hr matches HR when case is ignored.
            var missing = source.Connection.DatabaseNames
                .Where(name => !list.Databases.Contains(name, StringComparer.OrdinalIgnoreCase))
                .ToList();
            results.Add(new DatabaseCoverageCheckResult(source.Id, source.Name, list.Databases, missing));
        }

        return results;
    }
}

/// <summary>
/// Shared flow of every provider: a listing failure becomes an unsuccessful result carrying the
/// engine's own message. Engines the editor treats as single-database answer only with the
/// database names they were probed with, and only those the server has.
/// </summary>
public abstract class DatabaseBackupProviderBase : IDatabaseBackupProvider
{
    public abstract DatabaseProviderKind Kind { get; }

    /// <summary>
    /// This is true by default, so the server list is narrowed to the configured names.
    /// MySqlDatabaseBackupProvider sets it to false and returns every non-system database instead.
    /// </summary>
    protected virtual bool ListsProbedDatabasesOnly => true;

    public async Task<DatabaseListResult> ListDatabasesAsync(DatabaseSourceOptions source, CancellationToken cancellationToken = default)
    {
        try
        {
            var names = await ListServerDatabasesAsync(source, cancellationToken).ConfigureAwait(false);
            // When a source has no configured names, the filter is skipped and the full server
            // list is returned.
            if (ListsProbedDatabasesOnly && source.Connection.DatabaseNames.Count > 0)
            {
                names = names.Where(name => source.Connection.DatabaseNames.Contains(name, StringComparer.OrdinalIgnoreCase)).ToList();
            }

            // Names are sorted ordinally with case ignored, so "b" and "B" sort next to each
            // other.
            return new DatabaseListResult(true, names.OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToList(), null);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Engine errors, such as a failed connection in a probe, become Succeeded false with
            // the exception's message; cancellation is rethrown to the caller.
            return new DatabaseListResult(false, [], exception.Message);
        }
    }

    public abstract Task<Application.Databases.Operations.DatabaseBackupResult> BackupAsync(DatabaseSourceOptions source, string databaseName, string workingDirectory, CancellationToken cancellationToken = default);

    protected abstract Task<IReadOnlyList<string>> ListServerDatabasesAsync(DatabaseSourceOptions source, CancellationToken cancellationToken);

    /// <summary>
    /// A blank or whitespace host falls back to localhost; any other host is trimmed.
    /// </summary>
    protected static string HostOrLocal(DatabaseSourceOptions source)
        => string.IsNullOrWhiteSpace(source.Connection.Host) ? "localhost" : source.Connection.Host.Trim();

    /// <summary>
    /// The backup timeout, clamped to 5–30 seconds, also serves as the connect timeout for listing:
    /// 600 gives 30 and 0 gives 5.
    /// </summary>
    protected static int ConnectTimeoutSeconds(DatabaseSourceOptions source) => Math.Clamp(source.BackupCommandTimeoutSeconds, 5, 30);
}
