/*
 * Registers the activation UI pieces with Microsoft dependency injection in three independent
 * groups: the activation request form, the tenant renewal dialog, and the tenant admin status
 * refresher. Options records and providers are singletons, while view models, controls and dialogs
 * are transient, so each resolve builds a fresh view and view model.
 */
using Calritix.Platform.ActivationClient;
using Calritix.Platform.Common.Activation;
using Microsoft.Extensions.DependencyInjection;

namespace Calritix.Platform.Activation.Ui;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddActivationRequestUi(
        this IServiceCollection services,
        ActivationRequestFormOptions options)
    {
        services.AddSingleton(options);
        services.AddSingleton<IActivationFileImporter, ActivationLicenseFileImporter>();
        services.AddSingleton<IMachineFingerprintProvider, WindowsMachineFingerprintProvider>();
        services.AddTransient<ActivationRequestViewModel>();
        services.AddTransient<ActivationRequestControl>();
        return services;
    }

    public static IServiceCollection AddTenantActivationRenewalUi(
        this IServiceCollection services,
        TenantActivationRenewalDialogOptions dialogOptions)
    {
        services.AddSingleton(dialogOptions);
        services.AddSingleton<IMachineFingerprintProvider, WindowsMachineFingerprintProvider>();
        services.AddTransient<TenantActivationRenewalViewModel>();
        services.AddTransient<TenantActivationRenewalControl>();
        services.AddTransient<TenantActivationRenewalDialog>();
        // The factory lets callers open a new dialog each time without holding the container, and
        // each call resolves a fresh transient dialog.
        services.AddTransient<Func<TenantActivationRenewalDialog>>(provider =>
            () => provider.GetRequiredService<TenantActivationRenewalDialog>());

        return services;
    }

    public static IServiceCollection AddTenantAdminStatusRefresherUi(this IServiceCollection services)
    {
        services.AddTransient<ITenantAdminStatusRefresher, TenantAdminStatusRefresher>();
        return services;
    }
}
