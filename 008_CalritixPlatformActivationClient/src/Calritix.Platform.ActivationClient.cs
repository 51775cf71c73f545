/*
 * Declares two immutable records for the activation client: one holds the outcome of submitting an
 * activation request, and the other holds the activation state kept between runs.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace Calritix.Platform.ActivationClient;

/// <summary>
/// Only RequestId and Status are required; every other member defaults to null or false, so a
/// result may carry just an identifier and a status.
/// </summary>
public sealed record ActivationRequestSubmissionResult(
    Guid RequestId,
    string Status,
    Guid? TenantId = null,
    Guid? ActivationDocumentId = null,
    string? SignedPayloadBase64 = null,
    string? ActivationKey = null,
    bool IsTenantAdmin = false,
    bool RequiresSubscriptionSelection = false,
    string? SubscriptionKey = null,
    bool RequiresUserOtp = false);

/// <summary>
/// Every member has a default, so a parameterless construction yields an empty state; because this
/// is a record, changes are made by copying with a with-expression.
/// </summary>
public sealed record ActivationRuntimeState(
    string? ActivatedUserEmail = null,
    int ConsecutiveConnectivityFailures = 0,
    string? PendingSubmissionJson = null,
    DateTimeOffset? PendingSubmittedAtUtc = null,
    Guid? PendingRequestId = null,
    string? ActivationKey = null,
    bool IsTenantAdmin = false,
    int LocalProvisioningFileVersion = 0,
    string? DraftSubmissionJson = null,
    string? SubscriptionKey = null,
    bool PendingRequestIsSelfServiceUser = false,
    string? LocalContactPersonName = null,
    string? LocalContactPhone = null,
    string? LocalPreferredContactMethod = null,
    string? LocalContactEmail = null);
