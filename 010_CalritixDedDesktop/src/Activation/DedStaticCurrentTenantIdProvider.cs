/*
 * Reports the tenant id given at construction as the current tenant; the result is never null.
 */
using Calritix.Platform.Activation.Ui;
namespace Calritix.Ded.Desktop.Activation;
internal sealed class DedStaticCurrentTenantIdProvider(Guid tenantId) : ICurrentTenantIdProvider
{
    public Guid? TryGetCurrentTenantId() =>
        tenantId;
}
