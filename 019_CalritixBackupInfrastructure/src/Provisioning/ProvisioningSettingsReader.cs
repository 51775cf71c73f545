using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Calritix.Backup.Application.Provisioning;
using Calritix.Platform.ActivationClient;
using Calritix.Platform.Common.Paths;

namespace Calritix.Backup.Infrastructure.Provisioning;

/// <summary>
/// Reads calritix-provisioning.enc next to the program: Base64 text holding the "APV1" header,
/// an IV, AES-CBC ciphertext and an HMAC-SHA256 tag over everything before it (the format
/// 013 BvsaProvisioningSettingsReader reads as well).
/// </summary>
public sealed class ProvisioningSettingsReader : IProvisioningSettingsReader
{
    /// <summary>
    /// Both the MAC key and the encryption key are derived from this value through GetDerivedKey.
    /// </summary>
    private static readonly byte[] MasterKey = Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=");
    private static readonly byte[] MagicBytes = Encoding.ASCII.GetBytes("APV1");
    /// <summary>
    /// Property names match regardless of case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    private static string ProvisioningFilePath => CalritixAppPaths.GetProvisioningFilePath();

    /// <summary>Null when the file is missing, damaged or has no general block.</summary>
    public ProvisioningGeneralSettings? TryReadGeneralSettings()
    {
        try
        {
            // A missing file gives null without throwing. Only failures listed in IsReadFailure
            // become null; any other exception reaches the caller.
            return File.Exists(ProvisioningFilePath) ? ToGeneral(ReadFile(ProvisioningFilePath).General) : null;
        }
        catch (Exception exception) when (IsReadFailure(exception))
        {
            return null;
        }
    }

    public ProvisioningDiagnosticsResult Diagnose()
    {
        var path = ProvisioningFilePath;
        if (!File.Exists(path))
        {
            return new ProvisioningDiagnosticsResult(false, path, "Provisioning dosyası bulunamadı.", null, null, null);
        }

        try
        {
            var data = ReadFile(path);
            var general = ToGeneral(data.General);
            if (general is null)
            {
                return new ProvisioningDiagnosticsResult(false, path, "Provisioning dosyasında genel ayarlar (General) bloğu yok.", null, null, null);
            }

            var email = data.Email is { } e
                ? new ProvisioningEmailSettings(e.SmtpHost, e.SmtpPort, e.UseSsl, e.Username, e.Password, e.From)
                : null;
            var storage = data.Storage is { } s
                ? new ProvisioningStorageSettings(s.Endpoint, s.BucketName, s.AccessKey, s.SecretKey, s.UseSsl)
                : null;
            return new ProvisioningDiagnosticsResult(true, path, null, general, email, storage);
        }
        catch (Exception exception) when (IsReadFailure(exception))
        {
            // The exception message is shown to the user as the reason.
            return new ProvisioningDiagnosticsResult(false, path, exception.Message, null, null, null);
        }
    }

    private static bool IsReadFailure(Exception exception)
        => exception is IOException or UnauthorizedAccessException or FormatException or InvalidDataException or CryptographicException or JsonException;

    private static ProvisioningGeneralSettings? ToGeneral(ProvisioningGeneralOptions? general)
        => general is null
            ? null
            : new ProvisioningGeneralSettings(
                general.PlatformApiBaseUrl,
                general.PlatformApiKey,
                general.ActivationPublicKeyPem,
                general.KillSwitchPolicy,
                general.KillSwitchMaxConsecutiveFailuresBeforeStop,
                general.VelopackUpdateFeedUrl,
                general.ProductCode,
                general.ProductVersion);

    private static ProvisioningData ReadFile(string path)
    {
        // Text that is not valid Base64 throws FormatException, which counts as a read failure.
        var fileBytes = Convert.FromBase64String(File.ReadAllText(path, Encoding.UTF8).Trim());
        // The minimum is 4 header bytes + 16 IV + 1 ciphertext byte + 32 tag = 53 bytes. A
        // ciphertext shorter than one AES block passes this check and fails during decryption with
        // CryptographicException.
        if (fileBytes.Length < MagicBytes.Length + 16 + 1 + 32)
        {
            throw new InvalidDataException("Provisioning dosyası geçersiz veya bozulmuş.");
        }

        if (!fileBytes.AsSpan(0, MagicBytes.Length).SequenceEqual(MagicBytes))
        {
            throw new InvalidDataException("Provisioning dosyası tanınmıyor (magic bytes uyuşmuyor).");
        }

        // The tag covers the header, the IV and the ciphertext: everything except the last 32
        // bytes.
        using (var hmac = new HMACSHA256(GetDerivedKey("mac")))
        {
            // The tag is checked before decryption, so tampered data is never decrypted.
            if (!CryptographicOperations.FixedTimeEquals(hmac.ComputeHash(fileBytes[..^32]), fileBytes[^32..]))
            {
                throw new CryptographicException("Provisioning dosyası imzası geçersiz.");
            }
        }

        // Layout: [0,4) header, [4,20) IV, [20, length-32) ciphertext, last 32 bytes tag.
        var ciphertext = fileBytes[(MagicBytes.Length + 16)..^32];
        byte[] plainBytes;
        using (var aes = Aes.Create())
        {
            aes.Key = GetDerivedKey("enc");
            aes.IV = fileBytes[MagicBytes.Length..(MagicBytes.Length + 16)];
            aes.Mode = CipherMode.CBC;
            // A wrong key or damaged padding throws CryptographicException here.
            aes.Padding = PaddingMode.PKCS7;
            using var decryptor = aes.CreateDecryptor();
            plainBytes = decryptor.TransformFinalBlock(ciphertext, 0, ciphertext.Length);
        }

        try
        {
            // A JSON literal null becomes InvalidDataException instead of a null result.
            return JsonSerializer.Deserialize<ProvisioningData>(plainBytes, JsonOptions) ?? throw new InvalidDataException("Provisioning dosyası JSON formatı geçersiz.");
        }
        finally
        {
            // The plaintext holds the API key and other secrets.
            CryptographicOperations.ZeroMemory(plainBytes);
        }
    }

    /// <summary>
    /// SHA-256 gives 32 bytes, an AES-256 key and the HMAC key. The prefix and the purpose words
    /// "enc" and "mac" must match whatever writes the file, or existing files no longer verify.
    /// </summary>
    private static byte[] GetDerivedKey(string purpose)
        => SHA256.HashData(Encoding.UTF8.GetBytes($"Calritix.Provisioning.v1.{purpose}.{Convert.ToBase64String(MasterKey)}"));

    private sealed class ProvisioningData
    {
        public ProvisioningGeneralOptions? General { get; set; }

        public ProvisioningEmailOptions? Email { get; set; }

        public ProvisioningStorageOptions? Storage { get; set; }
    }

    private sealed class ProvisioningGeneralOptions
    {
        public string PlatformApiBaseUrl { get; set; } = string.Empty;

        public string PlatformApiKey { get; set; } = string.Empty;

        public string ActivationPublicKeyPem { get; set; } = string.Empty;

        /// <summary>
        /// These defaults apply when the JSON leaves a property out.
        /// </summary>
        public string KillSwitchPolicy { get; set; } = "FailOpen";

        public int KillSwitchMaxConsecutiveFailuresBeforeStop { get; set; } = 2;

        public string VelopackUpdateFeedUrl { get; set; } = string.Empty;

        public string ProductCode { get; set; } = string.Empty;

        public string ProductVersion { get; set; } = string.Empty;
    }

    private sealed class ProvisioningEmailOptions
    {
        public string SmtpHost { get; set; } = string.Empty;

        public int SmtpPort { get; set; } = 587;

        public bool UseSsl { get; set; } = true;

        public string Username { get; set; } = string.Empty;

        public string Password { get; set; } = string.Empty;

        public string From { get; set; } = string.Empty;
    }

    private sealed class ProvisioningStorageOptions
    {
        public string Endpoint { get; set; } = string.Empty;

        public string BucketName { get; set; } = string.Empty;

        public string AccessKey { get; set; } = string.Empty;

        public string SecretKey { get; set; } = string.Empty;

        public bool UseSsl { get; set; } = true;
    }
}
