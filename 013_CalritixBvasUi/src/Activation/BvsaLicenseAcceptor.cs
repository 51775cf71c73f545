/*
 * Stores a license received from activation only if it verifies against the provisioning public
 * key, writing it in the license file format into the activation folder. Unlike the readers, it
 * throws InvalidOperationException when the key is unavailable or the signature fails, and
 * file-write errors propagate. The work is synchronous, and the method returns an
 * already-completed task.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Calritix.Platform.Activation.Ui;
using Calritix.Platform.Common.Activation;

namespace Calritix.Bvas.Ui.Activation;

public sealed class BvsaLicenseAcceptor : IActivationLicenseAcceptor
{
	private readonly BvsaProvisioningSettingsReader provisioningReader;

	public BvsaLicenseAcceptor(BvsaProvisioningSettingsReader provisioningReader)
	{
		this.provisioningReader = provisioningReader;
	}

	public Task AcceptAsync(ActivationLicense license, CancellationToken cancellationToken = default)
	{
		var general = provisioningReader.TryReadGeneralSettings();
		if (general is null || string.IsNullOrWhiteSpace(general.ActivationPublicKeyPem))
		{
			throw new InvalidOperationException("Provizyon dosyasından aktivasyon açık anahtarı okunamadı - imza doğrulanamadığı için lisans kaydedilmedi.");
		}

		// The verifier is disposed before any file is touched. A rejected license therefore leaves
		// any existing license file unchanged.
		using (var verifier = new RsaActivationLicenseVerifier(general.ActivationPublicKeyPem))
		{
			if (!verifier.Verify(license))
			{
				throw new InvalidOperationException("Aktivasyon dosyasının imzası geçersiz - lisans kaydedilmedi.");
			}
		}

		Directory.CreateDirectory(ActivationFileLocator.Directory);
		File.WriteAllBytes(ActivationFileLocator.FilePath, ActivationLicenseFileFormat.Write(license));
		return Task.CompletedTask;
	}
}
