/*
 * Reports the tenant id named in the stored activation license, but only after the license's RSA
 * signature verifies against the public key from the provisioning file. Any of these gives null: a
 * missing license file, missing settings or key, a failed signature, or a listed read, format or
 * crypto error. Null therefore means "no verified tenant" rather than signalling a specific error.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

using Calritix.Platform.Activation.Ui;
using Calritix.Platform.Common.Activation;

namespace Calritix.Bvas.Ui.Activation;

public sealed class BvsaCurrentTenantIdProvider : ICurrentTenantIdProvider
{
	private readonly BvsaProvisioningSettingsReader provisioningReader;

	public BvsaCurrentTenantIdProvider(BvsaProvisioningSettingsReader provisioningReader)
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

			// TenantId is parsed from the signed payload, and only after Verify has returned true.
			return ActivationLicenseClaims.FromJsonBytes(license.Payload).TenantId;
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or JsonException or CryptographicException)
		{
			return null;
		}
	}
}
