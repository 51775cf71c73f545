using System.Security.Cryptography;
using System.Text.Json;
using Calritix.Backup.Application.Provisioning;
using Calritix.Platform.Activation.Ui;
using Calritix.Platform.Common.Activation;

namespace Calritix.Backup.Ui.Activation;

/// <summary>Reads the tenant id from the stored licence, only after its signature checks out.</summary>
public sealed class BackupCurrentTenantIdProvider : ICurrentTenantIdProvider
{
    private readonly IProvisioningSettingsReader provisioningReader;

    public BackupCurrentTenantIdProvider(IProvisioningSettingsReader provisioningReader)
    {
        this.provisioningReader = provisioningReader;
    }

    /// <summary>
    /// Null when there is no licence file, no provisioned public key, or the signature fails, so an
    /// unverified file never supplies a tenant id.
    /// </summary>
    public Guid? TryGetCurrentTenantId() => TryReadVerifiedClaims(provisioningReader)?.TenantId;

    /// <summary>Claims of the stored licence when it verifies against the provisioned key, else null.</summary>
    internal static ActivationLicenseClaims? TryReadVerifiedClaims(IProvisioningSettingsReader provisioningReader)
    {
        try
        {
            // A missing licence file returns null before the provisioning settings are read.
            if (!File.Exists(ActivationFileLocator.FilePath)) return null;

            var general = provisioningReader.TryReadGeneralSettings();
            if (general is null || string.IsNullOrWhiteSpace(general.ActivationPublicKeyPem)) return null;

            var license = ActivationLicenseFileFormat.Read(File.ReadAllBytes(ActivationFileLocator.FilePath));
            using var verifier = new RsaActivationLicenseVerifier(general.ActivationPublicKeyPem);
            return verifier.Verify(license) ? ActivationLicenseClaims.FromJsonBytes(license.Payload) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or JsonException or CryptographicException)
        {
            // An unreadable file, a bad format, bad JSON or a key error all count as "no verified
            // claims". Other exception types propagate.
            return null;
        }
    }
}
