/*
 * Registers the contact-preferences view model and control as transient, so each resolved control
 * gets a new view model.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Calritix.Platform.ContactPreferences.Ui;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddContactPreferencesUi(this IServiceCollection services)
    {
        services.AddTransient<ContactPreferencesViewModel>();
        services.AddTransient<ContactPreferencesControl>();
        return services;
    }
}
