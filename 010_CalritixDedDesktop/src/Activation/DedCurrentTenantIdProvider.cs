using System.Security.Cryptography;
using System.Text.Json;
using Calritix.Platform.Activation.Ui;
using Calritix.Platform.Common.Activation;

namespace Calritix.Ded.Desktop.Activation;

/// <summary>
/// Reads the tenant id from the stored licence, only after its signature verifies against the
/// provisioned public key.
/// </summary>
public sealed class DedCurrentTenantIdProvider : ICurrentTenantIdProvider
{
    private readonly DedProvisioningSettingsReader provisioningReader;

    public DedCurrentTenantIdProvider(DedProvisioningSettingsReader provisioningReader)
    {
        this.provisioningReader = provisioningReader;
    }

    public Guid? TryGetCurrentTenantId()
    {
        try
        {
            if (!File.Exists(ActivationFileLocator.FilePath)) return null;

            var general = provisioningReader.TryReadGeneralSettings();
            if (general is null || string.IsNullOrWhiteSpace(general.ActivationPublicKeyPem)) return null;

            var license = ActivationLicenseFileFormat.Read(File.ReadAllBytes(ActivationFileLocator.FilePath));
            using var verifier = new RsaActivationLicenseVerifier(general.ActivationPublicKeyPem);
            if (!verifier.Verify(license)) return null;

            return ActivationLicenseClaims.FromJsonBytes(license.Payload).TenantId;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or JsonException or CryptographicException)
        {
            return null;
        }
    }
}
