using Calritix.Bvas.Core.Interfaces.Persistence;
using Calritix.Bvas.Integration;
using Calritix.Bvas.Integration.Persistence;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Calritix.Bvas.Data.Extensions;

public static class DatabaseServiceCollectionExtensions
{
    /// <summary>
    /// Registers the application database access: the connection comes from the user's settings
    /// (IApplicationSettingsStore), not from configuration, so <paramref name="configuration"/> adds
    /// nothing.
    /// </summary>
    public static IServiceCollection AddDatabase(this IServiceCollection services, IConfiguration configuration)
    {
        services.TryAddSingleton<IApplicationDbConnectionFactory, ApplicationDbConnectionFactory>();
        services.TryAddSingleton<IApplicationDatabaseProvisioner, ApplicationDatabaseProvisioner>();
        return services;
    }
}
