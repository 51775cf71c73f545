using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Calritix.Ded.Domain.Settings;
using Calritix.Platform.Common.Paths;

namespace Calritix.Ded.Desktop.Services;

/// <summary>
/// Decrypted content of calritix-provisioning.enc. General carries both the platform values read by
/// DedProvisioningSettingsReader and the request recipients laid over the settings here.
/// </summary>
public sealed class ProvisioningData
{
    public int Version { get; set; } = 1;
    public ProvisioningGeneral? General { get; set; }
    public ProvisioningEmailOptions? Email { get; set; }
    public ProvisioningPlatformApi? PlatformApi { get; set; }
}

public sealed class ProvisioningGeneral
{
    public string ActivationRequestRecipient { get; set; } = string.Empty;
    public string SupportRequestRecipient { get; set; } = string.Empty;
    public string PlatformApiBaseUrl { get; set; } = string.Empty;
    public string PlatformApiKey { get; set; } = string.Empty;
    public string ActivationPublicKeyPem { get; set; } = string.Empty;
    public string KillSwitchPolicy { get; set; } = "FailOpen";
    public int KillSwitchMaxConsecutiveFailuresBeforeStop { get; set; } = 2;
    public string VelopackUpdateFeedUrl { get; set; } = string.Empty;
    public string ProductCode { get; set; } = string.Empty;
    public string ProductVersion { get; set; } = string.Empty;
}

public sealed class ProvisioningEmailOptions
{
    public string SmtpHost { get; set; } = string.Empty;
    public int SmtpPort { get; set; } = 587;
    public bool UseSsl { get; set; } = true;
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string From { get; set; } = string.Empty;
}

public sealed class ProvisioningPlatformApi
{
    public string BaseUrl { get; set; } = string.Empty;
    public string ApiKey { get; set; } = string.Empty;
}

/// <summary>
/// Reads the provisioning file beside the executable: Base64 text holding the "APV1" header, an IV,
/// AES-CBC ciphertext and an HMAC-SHA256 tag over everything before it. Both keys derive from
/// MasterKeyProvider.Value.
/// </summary>
public static class ProvisioningSettingsService
{
    private static readonly byte[] MagicBytes = Encoding.ASCII.GetBytes("APV1");

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private static string ProvisioningFilePath => CalritixAppPaths.GetProvisioningFilePath();

    public static bool Exists() => File.Exists(ProvisioningFilePath);

    /// <summary>
    /// Overwrites the activation SMTP, recipient and platform API settings with the provisioned
    /// values; values the file leaves out become empty (port 587, SSL on).
    /// </summary>
    public static void ApplyToSettings(ApplicationSettings settings)
    {
        var prov = ReadFile(ProvisioningFilePath);

        settings.ActivationSmtpHost = prov.Email?.SmtpHost ?? string.Empty;
        settings.ActivationSmtpPort = prov.Email?.SmtpPort ?? 587;
        settings.ActivationSmtpUseSsl = prov.Email?.UseSsl ?? true;
        settings.ActivationSmtpUsername = prov.Email?.Username ?? string.Empty;
        settings.ActivationSmtpPassword = prov.Email?.Password ?? string.Empty;
        settings.ActivationSmtpFrom = prov.Email?.From ?? string.Empty;
        settings.ActivationRequestRecipient = prov.General?.ActivationRequestRecipient ?? string.Empty;
        settings.ActivationSupportRecipient = prov.General?.SupportRequestRecipient ?? string.Empty;
        settings.PlatformApiBaseUrl = prov.PlatformApi?.BaseUrl ?? string.Empty;
        settings.PlatformApiKey = prov.PlatformApi?.ApiKey ?? string.Empty;
    }

    public static ProvisioningData ReadFile(string path)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException("Provisioning dosyası bulunamadı: " + path);

        var blob = Convert.FromBase64String(File.ReadAllText(path, Encoding.UTF8).Trim());

        // 4 magic + 16 IV + at least 1 ciphertext + 32 MAC bytes.
        if (blob.Length < MagicBytes.Length + 16 + 1 + 32)
            throw new InvalidDataException("Provisioning dosyası geçersiz veya bozulmuş.");
        if (!blob[..MagicBytes.Length].AsSpan().SequenceEqual(MagicBytes))
            throw new InvalidDataException("Provisioning dosyası tanınmıyor (magic bytes uyuşmuyor).");

        var encKey = GetDerivedKey("enc");
        var macKey = GetDerivedKey("mac");

        // The tag is checked before decryption, so altered data is never decrypted.
        using (var hmac = new HMACSHA256(macKey))
        {
            if (!CryptographicOperations.FixedTimeEquals(hmac.ComputeHash(blob[..^32]), blob[^32..]))
                throw new CryptographicException("Provisioning dosyası imzası geçersiz.");
        }

        var iv = blob[MagicBytes.Length..(MagicBytes.Length + 16)];
        var cipher = blob[(MagicBytes.Length + 16)..^32];

        byte[] plainBytes;
        using (var aes = Aes.Create())
        {
            aes.Key = encKey;
            aes.IV = iv;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            using var decryptor = aes.CreateDecryptor();
            plainBytes = decryptor.TransformFinalBlock(cipher, 0, cipher.Length);
        }

        try
        {
            return JsonSerializer.Deserialize<ProvisioningData>(Encoding.UTF8.GetString(plainBytes), JsonOptions)
                   ?? throw new InvalidDataException("Provisioning dosyası JSON formatı geçersiz.");
        }
        finally
        {
            // The plaintext holds the API key and SMTP password.
            CryptographicOperations.ZeroMemory(plainBytes);
        }
    }

    private static byte[] GetDerivedKey(string purpose) =>
        SHA256.HashData(Encoding.UTF8.GetBytes("Calritix.Provisioning.v1." + purpose + "." + MasterKeyProvider.Value));
}
