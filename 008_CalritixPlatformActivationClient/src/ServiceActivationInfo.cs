/*
 * Immutable activation data for a tenant; the subscription and machine ids default to null when
 * omitted.
 */
using System;

namespace Calritix.Platform.ActivationClient;

public sealed record ServiceActivationInfo(
    Guid TenantId,
    string ActivatedUserEmail,
    Guid? SubscriptionId = null,
    Guid? TenantMachineId = null);
