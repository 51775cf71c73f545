/*
 * Immutable records that carry self-service subscription renewal, agreement version, region,
 * tenant contact, tenant user and self-activation challenge and result data.
 */
namespace Calritix.Platform.ActivationClient;

public sealed record SelfServiceRenewResult(
    Guid SubscriptionId,
    DateTimeOffset? EndDate,
    DateTimeOffset? RenewalDate);

public sealed record SelfServiceAgreementVersion(
    Guid Id,
    Guid ProductId,
    string VersionLabel,
    string Text,
    DateTimeOffset PublishedAtUtc);

public sealed record SelfServiceRegionOption(Guid Id, string Name);

public sealed record SelfServiceTenantContactPreferences(
    string ContactPersonName,
    string ContactPhone,
    string ContactEmail,
    string PreferredContactMethod);

public sealed record SelfServiceTenantUser(
    Guid Id,
    string FullName,
    string Email,
    bool IsTenantAdmin,
    bool IsActive,
    DateTimeOffset RegisteredAtUtc)
{
    /// <summary>
    /// The two flags become fixed display strings, with no localisation lookup.
    /// </summary>
    public string IsTenantAdminText => IsTenantAdmin ? "Evet" : "Hayır";
    public string IsActiveText => IsActive ? "Aktif" : "Pasif";
    /// <summary>
    /// Formats the date as day.month.four-digit-year in the offset the value already holds, without
    /// converting it to local time, and drops the time part.
    /// </summary>
    public string RegisteredAtUtcText => RegisteredAtUtc.ToString("dd.MM.yyyy");
}

/// <summary>
/// The challenge id and expiry time come back with the OTP that was sent to the given email.
/// </summary>
public sealed record TenantSelfActivationOtpChallenge(
    Guid ChallengeId,
    DateTimeOffset ExpiresAtUtc,
    string SentToEmail);

public sealed record TenantSelfActivationResult(
    string SignedPayloadBase64,
    string ActivationKey);
