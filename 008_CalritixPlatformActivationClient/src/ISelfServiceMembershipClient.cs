/*
 * Client contract for self-service membership on the license server, with most calls keyed by
 * tenant id. Lookups cover the product catalog, regions, payment options and agreement versions.
 * Subscription creation and payment handling are split into separate calls, with payment calls
 * naming both tenant and payment ids. Renew, add-capacity, pause, resume, cancel and invite calls
 * each target an existing subscription id within the tenant.
 */
namespace Calritix.Platform.ActivationClient;

/// <summary>
/// License Server'ın self-servis üyelik endpoint'lerini çağıran istemci.
/// </summary>
public interface ISelfServiceMembershipClient
{
    Task<SelfServiceProductCatalog> GetCatalogAsync(string productCode, CancellationToken cancellationToken = default);
    /// <summary>
    /// Only the billing cycle is a required string here. The storage baseline, user limit and
    /// accepted agreement version are nullable, and the region defaults to null when omitted.
    /// </summary>
    Task<SelfServiceSubscriptionResult> CreateSubscriptionAsync(
        Guid tenantId,
        Guid productId,
        int? storageGigabytesBaseline,
        int? userLimit,
        string billingCycle,
        Guid? acceptedAgreementVersionId,
        Guid? regionId = null,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<SelfServiceRegionOption>> GetRegionsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Sets how the payment identified by the tenant and payment id is made, with an optional
    /// reference, and returns the resulting payment status.
    /// </summary>
    Task<SelfServicePaymentStatus> SetPaymentMethodAsync(
        Guid tenantId,
        Guid paymentId,
        string method,
        string? reference,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Uploads a local file, given by path, as a document for the same tenant and payment pair.
    /// </summary>
    Task UploadPaymentDocumentAsync(
        Guid tenantId,
        Guid paymentId,
        string filePath,
        CancellationToken cancellationToken = default);

    Task<SelfServicePaymentOptions> GetPaymentOptionsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Opens an online checkout session for an existing payment rather than for a subscription.
    /// </summary>
    Task<OnlineCheckoutSession> CreateOnlineCheckoutSessionAsync(
        Guid tenantId,
        Guid paymentId,
        CancellationToken cancellationToken = default);

    Task<SelfServiceMembershipStatus> GetMembershipStatusAsync(
        Guid tenantId,
        string productCode,
        CancellationToken cancellationToken = default);

    Task<SelfServiceRenewResult> RenewAsync(
        Guid tenantId,
        Guid subscriptionId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Adds whole gigabytes to an existing subscription and returns the same result type as
    /// CreateSubscriptionAsync.
    /// </summary>
    Task<SelfServiceSubscriptionResult> AddCapacityAsync(
        Guid tenantId,
        Guid subscriptionId,
        int additionalGigabytes,
        CancellationToken cancellationToken = default);

    /// <summary>Ürün için sözleşme sürümünü getirir.</summary>
    Task<SelfServiceAgreementVersion> GetAgreementAsync(
        Guid productId,
        CancellationToken cancellationToken = default);

    /// <summary>Aboneliği geçici olarak durdurur.</summary>
    Task PauseSubscriptionAsync(
        Guid tenantId,
        Guid subscriptionId,
        CancellationToken cancellationToken = default);

    /// <summary>Dondurulmuş aboneliği yeniden başlatır.</summary>
    Task ResumeSubscriptionAsync(
        Guid tenantId,
        Guid subscriptionId,
        CancellationToken cancellationToken = default);

    /// <summary>Bayinin aboneliklerini listeler.</summary>
    Task<IReadOnlyList<SelfServiceSubscriptionSummary>> ListSubscriptionsAsync(
        Guid tenantId,
        CancellationToken cancellationToken = default);

    /// <summary>Aboneliği iptal eder.</summary>
    Task CancelSubscriptionAsync(
        Guid tenantId,
        Guid subscriptionId,
        CancellationToken cancellationToken = default);

    /// <summary>Aboneliğe kullanıcı davet eder.</summary>
    Task InviteUserAsync(
        Guid tenantId,
        Guid subscriptionId,
        string email,
        CancellationToken cancellationToken = default);
}
