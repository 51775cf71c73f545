/*
 * Registers the membership view model and control as transient, so every resolve yields a new
 * instance.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Calritix.Platform.Membership.Ui;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddSelfServiceMembershipUi(this IServiceCollection services)
    {
        services.AddTransient<MembershipViewModel>();
        services.AddTransient<MembershipControl>();
        return services;
    }
}
