/*
 * Operations on the application database, each driven by connection settings: verify, create,
 * migrate, ensure, and build a connection string. Only BuildConnectionString is synchronous, and
 * it returns text.
 */
using Calritix.Bvas.Core.Settings;

namespace Calritix.Bvas.Core.Interfaces.Persistence;

public interface IApplicationDatabaseProvisioner
{
    Task<DatabaseConnectionTestResult> VerifyConnectionAsync(DatabaseConnectionSettings settings, CancellationToken ct = default);

    Task CreateDatabaseAsync(DatabaseConnectionSettings settings, CancellationToken ct = default);

    Task MigrateAsync(DatabaseConnectionSettings settings, CancellationToken ct = default);

    Task EnsureAsync(DatabaseConnectionSettings settings, CancellationToken ct = default);

    string BuildConnectionString(DatabaseConnectionSettings settings);
}
