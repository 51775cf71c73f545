using Microsoft.Extensions.DependencyInjection;

namespace Calritix.Platform.Update.Ui;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddUpdateCheckUi(
        this IServiceCollection services,
        Func<IServiceProvider, UpdateCheckOptions> optionsFactory)
    {
        services.AddSingleton<UpdateCheckOptions>(optionsFactory);
        // One view model for the app: the startup check and the About page show the same status.
        services.AddSingleton<UpdateCheckViewModel>();
        // A WPF element can have only one parent, so every host view gets its own control.
        services.AddTransient<UpdateCheckControl>();
        return services;
    }
}
