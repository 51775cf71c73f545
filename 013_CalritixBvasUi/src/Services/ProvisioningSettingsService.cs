/*
 * Reads an encrypted, signed provisioning file and copies its email, recipient and platform API
 * values into application settings. ApplyToSettings resolves the path and calls ReadFile. ReadFile
 * decodes the file from base64 and expects this layout: 4-byte marker, 16-byte IV, ciphertext,
 * then a 32-byte HMAC. It checks the marker, verifies the HMAC, decrypts with AES-CBC and
 * deserializes the JSON. GetDerivedKey builds separate encryption and MAC keys from one embedded
 * master key.
 */
using Calritix.Bvas.Core.Settings;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Calritix.Bvas.Ui.Services
{
    public sealed class ProvisioningData
    {
        public int Version { get; set; } = 1;
        public ProvisioningGeneral? General { get; set; }
        public ProvisioningEmailOptions? Email { get; set; }
        public ProvisioningPlatformApi? PlatformApi { get; set; }
    }

    public sealed class ProvisioningPlatformApi
    {
        public string BaseUrl { get; set; } = string.Empty;
        public string ApiKey { get; set; } = string.Empty;
    }

    public static class ProvisioningSettingsService
    {
        /// <summary>
        /// Both derived keys depend on this value, so changing it makes every existing provisioning
        /// file unreadable.
        /// </summary>
        private static readonly byte[] MasterKey = Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=");

        /// <summary>
        /// The marker's length sets every offset used in ReadFile.
        /// </summary>
        private static readonly byte[] MagicBytes = Encoding.ASCII.GetBytes("APV1");

        /// <summary>
        /// Property names in the decrypted JSON are matched regardless of case.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        private static string ProvisioningFilePath => Calritix.Platform.Common.Paths.CalritixAppPaths.GetProvisioningFilePath();

        /// <summary>
        /// ApplyToSettings throws when the file is missing, so callers can check this first.
        /// </summary>
        public static bool Exists() => File.Exists(ProvisioningFilePath);

        public static void ApplyToSettings(ApplicationSettings settings)
        {
            // ReadFile throws before any assignment below, so a bad file leaves settings
            // unchanged.
            var prov = ReadFile(ProvisioningFilePath);

            // Every field is overwritten. A missing section falls back to empty strings, port 587
            // and SSL on, rather than keeping earlier values.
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
            {
                throw new FileNotFoundException("Provisioning dosyası bulunamadı: " + path);
            }

            var base64 = File.ReadAllText(path, Encoding.UTF8).Trim();
            // Text that is not valid base64 throws FormatException here.
            var blob = Convert.FromBase64String(base64);

            // The minimum is 4 marker + 16 IV + 1 cipher + 32 HMAC = 53 bytes.
            if (blob.Length < MagicBytes.Length + 16 + 1 + 32)
            {
                throw new InvalidDataException("Provisioning dosyası geçersiz veya bozulmuş.");
            }

            if (!blob[..MagicBytes.Length].AsSpan().SequenceEqual(MagicBytes))
            {
                throw new InvalidDataException("Provisioning dosyası tanınmıyor (magic bytes uyuşmuyor).");
            }

            var encKey = GetDerivedKey("enc");
            var macKey = GetDerivedKey("mac");

            // The signed data includes the marker and IV, so altering either fails the check. The
            // MAC is verified before any decryption, and FixedTimeEquals takes the same time
            // wherever the bytes differ.
            var data = blob[..^32];
            var storedHmac = blob[^32..];
            using (var hmac = new HMACSHA256(macKey))
            {
                var computed = hmac.ComputeHash(data);
                if (!CryptographicOperations.FixedTimeEquals(computed, storedHmac))
                {
                    throw new CryptographicException("Provisioning dosyası imzası geçersiz.");
                }
            }

            // The IV is bytes 4 to 19, and the ciphertext runs from byte 20 up to the trailing
            // HMAC.
            var iv = blob[MagicBytes.Length..(MagicBytes.Length + 16)];
            var cipher = blob[(MagicBytes.Length + 16)..^32];

            byte[] plainBytes;
            using (var aes = Aes.Create())
            {
                aes.Key = encKey;
                aes.IV = iv;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                using (var dec = aes.CreateDecryptor())
                {
                    // TransformFinalBlock removes the PKCS7 padding and throws
                    // CryptographicException if the padding does not check out.
                    plainBytes = dec.TransformFinalBlock(cipher, 0, cipher.Length);
                }
            }

            try
            {
                var json = Encoding.UTF8.GetString(plainBytes);
                return JsonSerializer.Deserialize<ProvisioningData>(json, JsonOptions)
                       ?? throw new InvalidDataException("Provisioning dosyası JSON formatı geçersiz.");
            }
            finally
            {
                // The decrypted bytes are zeroed whether deserialization succeeds or throws.
                CryptographicOperations.ZeroMemory(plainBytes);
            }
        }

        private static byte[] GetDerivedKey(string purpose)
        {
            // The purpose label makes the "enc" and "mac" keys differ, and SHA-256 gives 32 bytes,
            // which serve as the AES-256 key and the HMAC key.
            var prefix = "Calritix.Provisioning.v1." + purpose + "." + Convert.ToBase64String(MasterKey);
            return SHA256.HashData(Encoding.UTF8.GetBytes(prefix));
        }
    }
}
