using Calritix.Backup.Application.Provisioning;
using Calritix.Backup.Application.Recovery;
using Calritix.Backup.Application.Security;
using Calritix.Backup.Infrastructure;
using Calritix.Backup.Infrastructure.Logging;
using Calritix.Backup.Infrastructure.Platform;
using Calritix.Platform.ActivationClient;
using Calritix.Platform.Common.Activation;
using Calritix.Platform.Common.Backup;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Calritix.Backup.Service;

/// <summary>
/// The service's composition: Program.cs runs it as a Windows service, a systemd unit or a console
/// process; tests start the same host in-process on their own folders.
/// </summary>
public static class BackupServiceHost
{
    public const string ServiceName = "Calritix Backup Service";

    public static HostApplicationBuilder CreateBuilder(string[] args, Action<BackupInfrastructureOptions>? configure = null)
    {
        var builder = Host.CreateApplicationBuilder(args);
        var services = builder.Services;
        services.AddWindowsService(options => options.ServiceName = ServiceName);
        services.AddSystemd();

        services.AddCalritixBackupInfrastructure(configure);
        services.AddSingleton<ILoggerProvider>(provider => new RollingFileLoggerProvider(
            Path.Combine(provider.GetRequiredService<BackupInfrastructureOptions>().DataRoot, "logs"),
            LogLevel.Information,
            "service"));

        services.TryAddSingleton<IMachineFingerprintProvider>(_ => OperatingSystem.IsWindows()
            ? new WindowsMachineFingerprintProvider()
            : new LinuxMacMachineFingerprintProvider());

        // The platform API clients take the provisioning file's base URL and API key, as the
        // applications register them.
        services.AddTransient<PlatformApiConnectivityHandler>();
        services.AddHttpClient<IPlatformValidationClient, HttpPlatformValidationClient>(ConfigurePlatformApiClient)
            .AddHttpMessageHandler<PlatformApiConnectivityHandler>();
        services.AddHttpClient<IPlatformStorageUsageClient, HttpPlatformStorageUsageClient>(ConfigurePlatformApiClient)
            .AddHttpMessageHandler<PlatformApiConnectivityHandler>();
        services.AddSingleton(provider => BuildKillSwitchOptions(provider.GetRequiredService<IProvisioningSettingsReader>().TryReadGeneralSettings()));
        // The connection-failure streak carries over restarts, as the applications keep theirs.
        services.AddSingleton<IActivationRuntimeStateStore>(provider => new ActivationRuntimeStateFileStore(
            Path.Combine(provider.GetRequiredService<BackupInfrastructureOptions>().DataRoot, "activation-runtime-state.json")));
        services.AddSingleton(provider => new KillSwitchEnforcer(
            provider.GetRequiredService<IPlatformValidationClient>(),
            provider.GetRequiredService<KillSwitchOptions>(),
            provider.GetRequiredService<IActivationRuntimeStateStore>().TryRead()?.ConsecutiveConnectivityFailures ?? 0));

        services.AddSingleton<ApplicationConfigCloudBackupService>();
        services.AddSingleton<CloudRecoveryCoordinator>();
        services.AddSingleton<ICloudRecoveryGate>(provider => provider.GetRequiredService<CloudRecoveryCoordinator>());
        services.AddSingleton<IPlatformStorageTargetReconciler, PlatformStorageTargetReconciler>();
        services.AddSingleton<IWindowsDefenderExclusionCoordinator, WindowsDefenderExclusionCoordinator>();
        services.AddSingleton<BackupServicePipeCommandDispatcher>();

        // The Worker records an interrupted run while it starts, before the command channel opens;
        // the channel then opens while the Worker waits for the gate, so the UI can reach the
        // service while it starts.
        services.AddHostedService<Worker>();
        services.AddHostedService<BackupServiceIpcServer>();
        services.AddHostedService<KillSwitchBackgroundCheckService>();
        services.AddHostedService<DatabaseCoverageBackgroundCheckService>();
        services.AddHostedService<DefenderExclusionStartupService>();
        return builder;
    }

    private static void ConfigurePlatformApiClient(IServiceProvider provider, HttpClient client)
    {
        var general = provider.GetRequiredService<IProvisioningSettingsReader>().TryReadGeneralSettings();
        if (general is not null && Uri.TryCreate(general.PlatformApiBaseUrl, UriKind.Absolute, out var baseUri))
        {
            client.BaseAddress = baseUri;
            if (!string.IsNullOrWhiteSpace(general.PlatformApiKey))
            {
                client.DefaultRequestHeaders.Add("X-Api-Key", general.PlatformApiKey);
            }
        }
    }

    /// <summary>FailOpen when the setting is missing or not a member name; at least one tolerated failure.</summary>
    private static KillSwitchOptions BuildKillSwitchOptions(ProvisioningGeneralSettings? general) => new()
    {
        Policy = Enum.TryParse<KillSwitchPolicy>(general?.KillSwitchPolicy, true, out var policy) ? policy : KillSwitchPolicy.FailOpen,
        MaxConsecutiveFailuresBeforeStop = general?.KillSwitchMaxConsecutiveFailuresBeforeStop is > 0
            ? general.KillSwitchMaxConsecutiveFailuresBeforeStop
            : 2,
    };
}
