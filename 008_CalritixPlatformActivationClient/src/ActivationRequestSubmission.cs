namespace Calritix.Platform.ActivationClient;

/// <summary>
/// Body of POST /api/activation-requests, serialized with web defaults; also kept as the pending
/// and draft submission JSON and sent as the offline delivery attachment.
/// </summary>
public sealed record ActivationRequestSubmission(
    string ProductCode,
    string CompanyName,
    string ContactEmail,
    string? ActivationKey,
    string? UserFullName,
    string? UserEmail,
    string? UserPhone,
    string? MachineName,
    string MachineFingerprint,
    string? LegalName,
    string? EntityType,
    string? TaxOrNationalId,
    string? TaxOffice,
    string? ContactPersonName,
    string? ContactPhone,
    string? PreferredContactMethod,
    string? CountryIso2Code,
    string? ProvinceName,
    string? DistrictName,
    string? PostalCode,
    string? AddressLine,
    bool BillingSameAsContactAddress,
    string? BillingCountryIso2Code,
    string? BillingProvinceName,
    string? BillingDistrictName,
    string? BillingPostalCode,
    string? BillingAddressLine,
    Guid? SubscriptionId,
    string? SubscriptionKey);
