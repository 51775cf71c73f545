using System.Security.Cryptography;
using System.Text.Json;
using Calritix.Ded.Desktop.Services;
using Calritix.Platform.ActivationClient;
using Calritix.Platform.Common.Paths;

namespace Calritix.Ded.Desktop.Activation;

/// <summary>
/// Gives the platform part of the provisioning file (API, licence key, kill-switch, update feed,
/// product). Decoding is shared with ProvisioningSettingsService.
/// </summary>
public sealed class DedProvisioningSettingsReader
{
    /// <summary>
    /// A missing, unreadable or corrupt file gives null, so every caller treats it as unprovisioned.
    /// </summary>
    public ProvisioningGeneralSettings? TryReadGeneralSettings()
    {
        var path = CalritixAppPaths.GetProvisioningFilePath();
        try
        {
            if (!File.Exists(path)) return null;
            var general = ProvisioningSettingsService.ReadFile(path).General;
            if (general is null) return null;

            return new ProvisioningGeneralSettings(
                general.PlatformApiBaseUrl,
                general.PlatformApiKey,
                general.ActivationPublicKeyPem,
                general.KillSwitchPolicy,
                general.KillSwitchMaxConsecutiveFailuresBeforeStop,
                general.VelopackUpdateFeedUrl,
                general.ProductCode,
                general.ProductVersion);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or FormatException or InvalidDataException or CryptographicException or JsonException)
        {
            return null;
        }
    }
}
