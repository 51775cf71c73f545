/*
 * Client contract for the license server's activation flow. SubmitAsync sends a request, and the
 * OTP methods verify or resend a code keyed by a request id. CheckHealthAsync returns a bool
 * health check, and GetTenantSubscriptionsAsync lists a tenant's subscriptions for a product code.
 */
namespace Calritix.Platform.ActivationClient;

/// <summary>
/// License Server'a aktivasyon talebi gönderen istemci.
/// </summary>
public interface IActivationRequestClient
{
    Task<ActivationRequestSubmissionResult> SubmitAsync(ActivationRequestSubmission submission, CancellationToken cancellationToken = default);
    Task<bool> CheckHealthAsync(CancellationToken cancellationToken = default);
    Task<ActivationRequestSubmissionResult> VerifyOtpAsync(
        System.Guid requestId,
        string code,
        CancellationToken cancellationToken = default);
    Task ResendOtpAsync(
        System.Guid requestId,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the same request id and code as VerifyOtpAsync and returns the same result type, but
    /// is a separate call for the self-service user case.
    /// </summary>
    Task<ActivationRequestSubmissionResult> VerifySelfServiceUserOtpAsync(
        System.Guid requestId,
        string code,
        CancellationToken cancellationToken = default);

    /// <summary>Bayinin mevcut aboneliklerini sunucudan çeker.</summary>
    Task<System.Collections.Generic.IReadOnlyList<TenantSubscriptionForActivationOption>> GetTenantSubscriptionsAsync(
        System.Guid tenantId,
        string productCode,
        CancellationToken cancellationToken = default);
}
