/*
 * Registers the tenant-users view model and control as transient, so each resolution builds a new
 * pair.
 */
using Microsoft.Extensions.DependencyInjection;
namespace Calritix.Platform.TenantUsers.Ui;
public static class ServiceCollectionExtensions { public static IServiceCollection AddTenantUsersUi(this IServiceCollection services){services.AddTransient<TenantUsersViewModel>();services.AddTransient<TenantUsersControl>();return services;} }
