/*
 * Starts a subscription purchase for a tenant and product code and returns the launch result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Calritix.Platform.Activation.Ui;

public interface ISubscriptionPurchaseLauncher
{
  Task<SubscriptionPurchaseLaunchResult> LaunchAsync(Guid tenantId, string productCode, CancellationToken cancellationToken = default);
}
