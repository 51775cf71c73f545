/*
 * Reads and updates a tenant's contact preferences. Updates carry the acting user's email and
 * require a contact person and a preferred method, while phone and email stay optional.
 */
namespace Calritix.Platform.ActivationClient;

/// <summary>License Server'ın tenant iletişim tercihi endpoint'lerini çağıran istemci.</summary>
public interface ISelfServiceTenantContactClient
{
    Task<SelfServiceTenantContactPreferences> GetAsync(Guid tenantId, CancellationToken cancellationToken = default);

    Task<SelfServiceTenantContactPreferences> UpdateAsync(
        Guid tenantId,
        string actingUserEmail,
        string contactPersonName,
        string? contactPhone,
        string? contactEmail,
        string preferredContactMethod,
        CancellationToken cancellationToken = default);
}
