/*
 * Outcome of a subscription purchase launch, carrying only whether it completed.
 */
namespace Calritix.Platform.Activation.Ui;

public sealed record SubscriptionPurchaseLaunchResult(bool Completed);
