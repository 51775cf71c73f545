/*
 * Immutable positional record grouping the platform API address and key, the activation public key
 * PEM, the kill-switch policy and failure limit, the Velopack update feed, and the product code
 * and version.
 */
namespace Calritix.Platform.ActivationClient;
public sealed record ProvisioningGeneralSettings(string PlatformApiBaseUrl, string PlatformApiKey, string ActivationPublicKeyPem, string KillSwitchPolicy, int KillSwitchMaxConsecutiveFailuresBeforeStop, string VelopackUpdateFeedUrl, string ProductCode, string ProductVersion);
