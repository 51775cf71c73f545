/*
 * Reads the provisioning file and returns its General section as ProvisioningGeneralSettings. It
 * returns null when the file is absent, has no General section, or fails any check. The file is
 * Base64 text whose bytes are a four-byte ASCII magic, a 16-byte IV, AES-CBC ciphertext and a
 * trailing 32-byte HMAC-SHA256 over everything before it. Encryption and MAC keys are both derived
 * from MasterKey under distinct purpose labels, and the MAC is checked before any decryption.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

using Calritix.Platform.ActivationClient;
using Calritix.Platform.Common.Paths;

namespace Calritix.Bvas.Ui.Activation;

public sealed class BvsaProvisioningSettingsReader
{
	/// <summary>Product code the application uses when the provisioning file names none.</summary>
	public const string DefaultProductCode = "bvas";

	/// <summary>
	/// Serves only as input to GetDerivedKey and is never used directly as a cipher or MAC key.
	/// </summary>
	private static readonly byte[] MasterKey = Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=");
	private static readonly byte[] MagicBytes = Encoding.ASCII.GetBytes("APV1");
	/// <summary>
	/// Case-insensitive matching accepts any property casing in the JSON. Properties the JSON omits
	/// keep the defaults declared in ProvisioningGeneralOptions.
	/// </summary>
	private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

	private static string ProvisioningFilePath => CalritixAppPaths.GetProvisioningFilePath();

	public ProvisioningGeneralSettings? TryReadGeneralSettings()
	{
		var path = ProvisioningFilePath;
		try
		{
			if (!File.Exists(path)) return null;
			var data = ReadFile(path);
			if (data.General is null) return null;

			return new ProvisioningGeneralSettings(
				data.General.PlatformApiBaseUrl,
				data.General.PlatformApiKey,
				data.General.ActivationPublicKeyPem,
				data.General.KillSwitchPolicy,
				data.General.KillSwitchMaxConsecutiveFailuresBeforeStop,
				data.General.VelopackUpdateFeedUrl,
				data.General.ProductCode,
				data.General.ProductVersion);
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or FormatException or InvalidDataException or CryptographicException or JsonException)
		{
			return null;
		}
	}

	private static ProvisioningData ReadFile(string path)
	{
		// Trim removes a trailing newline or spaces that would otherwise make the Base64 decode
		// throw FormatException.
		var encoded = File.ReadAllText(path, Encoding.UTF8).Trim();
		var fileBytes = Convert.FromBase64String(encoded);

		// The minimum size is 4 magic + 16 IV + 1 + 32 MAC = 53 bytes. Ciphertexts that pass this
		// check but are not whole 16-byte blocks still fail later in the PKCS7 decrypt.
		if (fileBytes.Length < MagicBytes.Length + 16 + 1 + 32) throw new InvalidDataException("Provisioning dosyası geçersiz veya bozulmuş.");
		if (!fileBytes[..MagicBytes.Length].AsSpan().SequenceEqual(MagicBytes)) throw new InvalidDataException("Provisioning dosyası tanınmıyor (magic bytes uyuşmuyor).");

		var encKey = GetDerivedKey("enc");
		var macKey = GetDerivedKey("mac");

		// The signed range covers magic, IV and ciphertext, so a change to any of them alters the
		// expected MAC.
		var signedSpan = fileBytes[..^32];
		var providedMac = fileBytes[^32..];

		using (var hmac = new HMACSHA256(macKey))
		{
			var expectedMac = hmac.ComputeHash(signedSpan);
			// FixedTimeEquals takes the same time wherever the two 32-byte values differ.
			if (!CryptographicOperations.FixedTimeEquals(expectedMac, providedMac)) throw new CryptographicException("Provisioning dosyası imzası geçersiz.");
		}

		var iv = fileBytes[MagicBytes.Length..(MagicBytes.Length + 16)];
		// The ciphertext runs from byte 20 up to the MAC. For example, a 116-byte file gives 116 -
		// 20 - 32 = 64 bytes, which is four AES blocks.
		var ciphertext = fileBytes[(MagicBytes.Length + 16)..^32];

		byte[] plainTextBytes;
		using (var aes = Aes.Create())
		{
			aes.Key = encKey;
			aes.IV = iv;
			aes.Mode = CipherMode.CBC;
			aes.Padding = PaddingMode.PKCS7;

			using var decryptor = aes.CreateDecryptor();
			// A wrong key or bad padding throws CryptographicException here, which
			// TryReadGeneralSettings turns into null.
			plainTextBytes = decryptor.TransformFinalBlock(ciphertext, 0, ciphertext.Length);
		}

		try
		{
			return JsonSerializer.Deserialize<ProvisioningData>(Encoding.UTF8.GetString(plainTextBytes), JsonOptions) ?? throw new InvalidDataException("Provisioning dosyası JSON formatı geçersiz.");
		}
		finally
		{
			// The decrypted bytes include the platform API key. They are zeroed even when
			// deserialization throws, but the string built from them is not cleared.
			CryptographicOperations.ZeroMemory(plainTextBytes);
		}
	}

	/// <summary>
	/// Each key is the SHA-256 of a label that joins the purpose with MasterKey in Base64, giving
	/// 32 bytes that fit AES-256 and HMAC. Because the labels differ, "enc" and "mac" yield
	/// different keys from the same master.
	/// </summary>
	private static byte[] GetDerivedKey(string purpose)
	{
		var purposeLabel = $"Calritix.Provisioning.v1.{purpose}.{Convert.ToBase64String(MasterKey)}";
		return SHA256.HashData(Encoding.UTF8.GetBytes(purposeLabel));
	}

	private sealed class ProvisioningData
	{
		public int Version { get; set; } = 1;
		public ProvisioningGeneralOptions? General { get; set; }
	}

	private sealed class ProvisioningGeneralOptions
	{
		public string PlatformApiBaseUrl { get; set; } = string.Empty;
		public string PlatformApiKey { get; set; } = string.Empty;
		public string ActivationPublicKeyPem { get; set; } = string.Empty;
		/// <summary>
		/// When the JSON leaves these out, the kill switch policy is FailOpen with a limit of 2
		/// consecutive failures, and the strings stay empty.
		/// </summary>
		public string KillSwitchPolicy { get; set; } = "FailOpen";
		public int KillSwitchMaxConsecutiveFailuresBeforeStop { get; set; } = 2;
		public string VelopackUpdateFeedUrl { get; set; } = string.Empty;
		public string ProductCode { get; set; } = string.Empty;
		public string ProductVersion { get; set; } = string.Empty;
	}
}
