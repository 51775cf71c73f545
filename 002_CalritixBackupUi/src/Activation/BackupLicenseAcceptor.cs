using Calritix.Backup.Application.Provisioning;
using Calritix.Platform.Activation.Ui;
using Calritix.Platform.Common.Activation;

namespace Calritix.Backup.Ui.Activation;

/// <summary>Saves a licence only after it verifies against the provisioning public key.</summary>
public sealed class BackupLicenseAcceptor : IActivationLicenseAcceptor
{
    private readonly IProvisioningSettingsReader provisioningReader;

    public BackupLicenseAcceptor(IProvisioningSettingsReader provisioningReader)
    {
        this.provisioningReader = provisioningReader;
    }

    public Task AcceptAsync(ActivationLicense license, CancellationToken cancellationToken = default)
    {
        // Without a provisioned key, the licence is refused rather than written unverified.
        var general = provisioningReader.TryReadGeneralSettings();
        if (general is null || string.IsNullOrWhiteSpace(general.ActivationPublicKeyPem))
        {
            throw new InvalidOperationException("Provizyon dosyasından aktivasyon açık anahtarı okunamadı - imza doğrulanamadığı için lisans kaydedilmedi.");
        }

        using (var verifier = new RsaActivationLicenseVerifier(general.ActivationPublicKeyPem))
        {
            if (!verifier.Verify(license))
            {
                throw new InvalidOperationException("Aktivasyon dosyasının imzası geçersiz - lisans kaydedilmedi.");
            }
        }

        // Creates the folder on first activation. Any earlier licence file is overwritten.
        Directory.CreateDirectory(ActivationFileLocator.Directory);
        File.WriteAllBytes(ActivationFileLocator.FilePath, ActivationLicenseFileFormat.Write(license));
        return Task.CompletedTask;
    }
}
