/*
 * Builds the application's generic host. Configuration is read from appsettings.json beside the
 * executable, optionally overlaid by a development file, Serilog takes its settings from that
 * configuration, and the database and application services are registered.
 */
using Calritix.Platform.ActivationClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Serilog;
using Calritix.Bvas.Data.Extensions;

namespace Calritix.Bvas.Ui.Infrastructure;

public static class HostBuilderFactory
{
    public static IHost Create(
        ProvisioningGeneralSettings? provisioningGeneral = null,
        int initialConsecutiveConnectivityFailures = 0) =>
        Host.CreateDefaultBuilder()
            .ConfigureAppConfiguration(config =>
            {
                config.SetBasePath(AppContext.BaseDirectory);
                config.AddJsonFile("appsettings.json", optional: false, reloadOnChange: true);
                // Added after the base file so its matching keys win; if this file is absent it is
                // skipped, whereas a missing appsettings.json makes Build throw.
                config.AddJsonFile("appsettings.Development.json", optional: true, reloadOnChange: true);
            })
            .UseSerilog((ctx, logger) =>
            {
                logger.ReadFrom.Configuration(ctx.Configuration);
            })
            .ConfigureServices((ctx, services) =>
            {
                services.AddDatabase(ctx.Configuration);
                DependencyInjection.AddApplication(services, provisioningGeneral, initialConsecutiveConnectivityFailures);
            })
            .Build();
}
