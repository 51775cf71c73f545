/*
 * Keeps one random 32-byte key per purpose in a key directory as {purpose}.key. Protect creates
 * that key on first use, then emits a v2 envelope: a header of magic and an 8-byte key id, nonce,
 * tag and ciphertext, with the header bound as associated data. Unprotect never creates a key; it
 * loads the existing one and routes the payload to the v2 or headerless v1 decoder. Failures
 * surface as LocalSecretKeyException with a LocalSecretKeyFailure code, and the string overloads
 * wrap the byte overloads with UTF-8 and Base64.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Calritix.Platform.Common.Security;

/// <summary>
/// Yerleştirilmiş sırları makineye özel simetrik anahtarla korur (AES-GCM-256,
/// AEAD). Anahtar silinir ya da yeniden oluşturulursa sır kurtarılamaz.
///
/// Anahtar dosyaları ayrı bir dizinde tutulur; çağıran taraf isteğe bağlı bir
/// geri çağırma ile dizin izinlerini sıkılaştırabilir.
///
/// v2 biçimi başlık (ATS2 + anahtar kimliği) taşır; başlıksız eski (v1) yükler
/// de çözülebilir.
/// </summary>
public static class LocalSecretProtector
{
    private const int KeySizeBytes = 32;
    private const int NonceSizeBytes = 12;
    private const int TagSizeBytes = 16;
    private const int KeyIdSizeBytes = 8;
    private static readonly byte[] MagicV2 = "ATS2"u8.ToArray();
    /// <summary>
    /// 12 bytes of magic plus key id, so a complete v2 envelope is at least 12 + 12 + 16 = 40
    /// bytes.
    /// </summary>
    private static readonly int HeaderSizeBytes = MagicV2.Length + KeyIdSizeBytes;
    /// <summary>
    /// Serializes key creation within this process only; other processes are handled by CreateNew
    /// failing in GetOrCreateKey.
    /// </summary>
    private static readonly object KeyCreationLock = new();

    /// <summary>
    /// Default path: %AppData%\Calritix\LocalSecrets.
    /// </summary>
    public static string Protect(string purpose, string plainText)
        => Protect(purpose, plainText, GetDefaultKeyDirectory(), secureDirectory: null);

    public static string Unprotect(string purpose, string protectedText)
        => Unprotect(purpose, protectedText, GetDefaultKeyDirectory());

    public static byte[] Protect(string purpose, byte[] plainBytes)
        => Protect(purpose, plainBytes, GetDefaultKeyDirectory(), secureDirectory: null);

    public static byte[] Unprotect(string purpose, byte[] protectedBytes)
        => Unprotect(purpose, protectedBytes, GetDefaultKeyDirectory());

    /// <summary>
    /// Encodes as UTF-8 before encryption and Base64 after; a 5-byte text gives a 45-byte envelope
    /// and a 60-character string.
    /// </summary>
    public static string Protect(string purpose, string plainText, string keyDirectory, Action<string>? secureDirectory)
    {
        ArgumentNullException.ThrowIfNull(plainText);
        var result = Protect(purpose, Encoding.UTF8.GetBytes(plainText), keyDirectory, secureDirectory);
        return Convert.ToBase64String(result);
    }

    /// <summary>
    /// Base64 decoding runs before any key is read, so malformed text throws FormatException first.
    /// </summary>
    public static string Unprotect(string purpose, string protectedText, string keyDirectory)
    {
        ArgumentNullException.ThrowIfNull(protectedText);
        var raw = Unprotect(purpose, Convert.FromBase64String(protectedText), keyDirectory);
        return Encoding.UTF8.GetString(raw);
    }

    public static byte[] Protect(string purpose, byte[] plainBytes, string keyDirectory, Action<string>? secureDirectory)
    {
        ArgumentException.ThrowIfNullOrEmpty(purpose);
        ArgumentNullException.ThrowIfNull(plainBytes);
        ArgumentException.ThrowIfNullOrWhiteSpace(keyDirectory);

        // The purpose becomes the key file name, giving each purpose its own key, created here if
        // missing.
        var key = GetOrCreateKey(GetKeyFilePath(keyDirectory, purpose), secureDirectory);
        var keyId = ComputeKeyId(key);

        // The header is built first because it is also passed to GCM as associated data, so
        // altering the magic or key id makes decryption fail.
        var envelope = new byte[HeaderSizeBytes];
        MagicV2.CopyTo(envelope, 0);
        keyId.CopyTo(envelope, MagicV2.Length);

        var nonce = RandomNumberGenerator.GetBytes(NonceSizeBytes);
        var ciphertext = new byte[plainBytes.Length];
        var tag = new byte[TagSizeBytes];

        using var gcm = new AesGcm(key, TagSizeBytes);
        gcm.Encrypt(nonce, plainBytes, ciphertext, tag, envelope);

        // Layout: header at 0, nonce at 12, tag at 24, ciphertext from 40.
        var output = new byte[HeaderSizeBytes + NonceSizeBytes + TagSizeBytes + ciphertext.Length];
        envelope.CopyTo(output, 0);
        nonce.CopyTo(output, HeaderSizeBytes);
        tag.CopyTo(output, HeaderSizeBytes + NonceSizeBytes);
        ciphertext.CopyTo(output, HeaderSizeBytes + NonceSizeBytes + TagSizeBytes);
        return output;
    }

    public static byte[] Unprotect(string purpose, byte[] protectedBytes, string keyDirectory)
    {
        ArgumentException.ThrowIfNullOrEmpty(purpose);
        ArgumentNullException.ThrowIfNull(protectedBytes);
        ArgumentException.ThrowIfNullOrWhiteSpace(keyDirectory);

        // Only reads the key; a missing file raises KeyMissing instead of creating a new key that
        // could not decrypt existing data.
        var keyFilePath = GetKeyFilePath(keyDirectory, purpose);
        var key = ReadExistingKey(keyFilePath)
            ?? throw new LocalSecretKeyException(
                LocalSecretKeyFailure.KeyMissing,
                $"Şifre çözme anahtarı bulunamadı ({keyFilePath}). Veri bu makinede/hesapta oluşturulmamış ya da anahtar silinmiş.");

        // v2 = ATS2 prefix header yoksa legacy payload gelmiş.
        if (HasV2Header(protectedBytes))
        {
            return UnprotectV2(key, protectedBytes, keyFilePath);
        }

        return UnprotectV1(key, protectedBytes);
    }

    /// <summary>
    /// Checks length and magic only: any payload of 40 or more bytes starting with the magic goes
    /// to v2, everything else, including shorter payloads, to v1.
    /// </summary>
    public static bool HasV2Header(ReadOnlySpan<byte> protectedBytes)
        => protectedBytes.Length >= HeaderSizeBytes + NonceSizeBytes + TagSizeBytes
           && protectedBytes[..MagicV2.Length].SequenceEqual(MagicV2);

    private static byte[] UnprotectV2(byte[] key, byte[] envelope, string keyFilePath)
    {
        var header = envelope.AsSpan(0, HeaderSizeBytes);
        // Comparing the key id first separates a wrong key (KeyMismatch) from altered content,
        // which GCM reports only as a generic failure.
        if (!header[MagicV2.Length..].SequenceEqual(ComputeKeyId(key)))
        {
            throw new LocalSecretKeyException(
                LocalSecretKeyFailure.KeyMismatch,
                $"Veri farklı bir anahtarla şifrelenmiş (beklenen anahtar: {keyFilePath}). " +
                "Dosya başka bir makineden/kurulumdan kopyalanmış ya da anahtar yeniden oluşturulmuş olabilir.");
        }

        var nonce = envelope.AsSpan(HeaderSizeBytes, NonceSizeBytes);
        var tag = envelope.AsSpan(HeaderSizeBytes + NonceSizeBytes, TagSizeBytes);
        var ciphertext = envelope.AsSpan(HeaderSizeBytes + NonceSizeBytes + TagSizeBytes);
        var plainBytes = new byte[ciphertext.Length];

        try
        {
            using var gcm = new AesGcm(key, TagSizeBytes);
            gcm.Decrypt(nonce, ciphertext, tag, plainBytes, header);
        }
        catch (CryptographicException ex)
        {
            // The key id matched, so an authentication failure here is reported as corrupted data,
            // not a wrong key.
            throw new LocalSecretKeyException(
                LocalSecretKeyFailure.DataCorrupted,
                "Şifreli veri bozulmuş (anahtar doğru, içerik doğrulanamadı).", ex);
        }

        return plainBytes;
    }

    private static byte[] UnprotectV1(byte[] key, byte[] envelope)
    {
        // v1 is the nonce and the tag followed by the ciphertext, with no header and no associated
        // data.
        if (envelope.Length < NonceSizeBytes + TagSizeBytes)
        {
            throw new LocalSecretKeyException(LocalSecretKeyFailure.DataCorrupted, "Korumalı veri bozuk - beklenenden kısa.");
        }

        // Nonce at 0, tag at 12, ciphertext from 28; a 28-byte payload decrypts to an empty array.
        var nonce = envelope.AsSpan(0, NonceSizeBytes);
        var tag = envelope.AsSpan(NonceSizeBytes, TagSizeBytes);
        var ciphertext = envelope.AsSpan(NonceSizeBytes + TagSizeBytes);
        var plainBytes = new byte[ciphertext.Length];

        try
        {
            using var gcm = new AesGcm(key, TagSizeBytes);
            gcm.Decrypt(nonce, ciphertext, tag, plainBytes);
        }
        catch (CryptographicException ex)
        {
            // With no key id, a wrong key and corrupted data look identical, so both are reported
            // as KeyMismatch.
            throw new LocalSecretKeyException(
                LocalSecretKeyFailure.KeyMismatch,
                "Veri çözülemedi: farklı bir anahtarla şifrelenmiş ya da bozulmuş.", ex);
        }

        return plainBytes;
    }

    /// <summary>
    /// Returns the stored key or creates, persists and returns a new one; the first read skips the
    /// lock when the key already exists.
    /// </summary>
    private static byte[] GetOrCreateKey(string keyFilePath, Action<string>? secureDirectory)
    {
        var existing = ReadExistingKey(keyFilePath);
        if (existing is not null)
        {
            return existing;
        }

        lock (KeyCreationLock)
        {
            // Read again under the lock because another thread may have created the key while this
            // one waited.
            existing = ReadExistingKey(keyFilePath);
            if (existing is not null)
            {
                return existing;
            }

            var fresh = RandomNumberGenerator.GetBytes(KeySizeBytes);
            try
            {
                // The directory is created, restricted and passed to the caller hook before the
                // key file is written.
                EnsureKeyDirectory(Path.GetDirectoryName(keyFilePath), secureDirectory);
                // CreateNew fails if the file appeared meanwhile, so a key written by another
                // process is not overwritten.
                var options = new FileStreamOptions
                {
                    Mode = FileMode.CreateNew,
                    Access = FileAccess.Write,
                    Share = FileShare.None
                };
                // On non-Windows the key file is created readable and writable by its owner only.
                if (!OperatingSystem.IsWindows())
                {
                    options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
                }

                using var stream = new FileStream(keyFilePath, options);
                stream.Write(fresh);
                // Flushed to disk before returning, since data encrypted with this key cannot be
                // recovered if the file is lost.
                stream.Flush(flushToDisk: true);
                return fresh;
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new LocalSecretKeyException(
                    LocalSecretKeyFailure.AccessDenied,
                    $"Anahtar oluşturulamadı, erişim reddedildi ({keyFilePath}). " +
                    "Bu veriye yalnızca yedekleme servisi (ya da yönetici olarak çalışan bir süreç) yazabilir.",
                    ex);
            }
            catch (IOException) when (File.Exists(keyFilePath))
            {
                // başka bir süreç (farklı process) race kazandı; aynı anahtarı oku.
                return ReadExistingKey(keyFilePath)
                    ?? throw new LocalSecretKeyException(LocalSecretKeyFailure.KeyCorrupted, $"Anahtar dosyası okunamadı: {keyFilePath}");
            }
        }
    }

    /// <summary>
    /// Returns null only when the file does not exist; an unreadable or wrong-length file throws
    /// instead, so GetOrCreateKey never replaces a damaged key.
    /// </summary>
    private static byte[]? ReadExistingKey(string keyFilePath)
    {
        if (!File.Exists(keyFilePath))
        {
            return null;
        }

        byte[] key;
        try
        {
            key = File.ReadAllBytes(keyFilePath);
        }
        catch (UnauthorizedAccessException ex)
        {
            throw new LocalSecretKeyException(
                LocalSecretKeyFailure.AccessDenied,
                $"Anahtar dosyasına erişim reddedildi ({keyFilePath}). " +
                "Bu veriye yalnızca yedekleme servisi (ya da yönetici olarak çalışan bir süreç) erişebilir.",
                ex);
        }

        if (key.Length != KeySizeBytes)
        {
            throw new LocalSecretKeyException(
                LocalSecretKeyFailure.KeyCorrupted, $"Anahtar dosyası bozuk ({keyFilePath}, {key.Length} bayt, beklenen {KeySizeBytes}).");
        }

        return key;
    }

    private static void EnsureKeyDirectory(string? directoryPath, Action<string>? secureDirectory)
    {
        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(directoryPath!);
        }
        else
        {
            // The mode given to CreateDirectory applies only to a new directory, so
            // SetUnixFileMode also restricts an existing one to the owner.
            Directory.CreateDirectory(directoryPath!, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            File.SetUnixFileMode(directoryPath!, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        // optional caller hook to tighten the key directory's permissions.
        secureDirectory?.Invoke(directoryPath!);
    }

    /// <summary>
    /// The key id is the first 8 bytes of the key's SHA-256 hash, identifying the key without
    /// putting it in the payload.
    /// </summary>
    private static byte[] ComputeKeyId(byte[] key)
        => SHA256.HashData(key)[..KeyIdSizeBytes];

    private static string GetDefaultKeyDirectory()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Calritix", "LocalSecrets");

    private static string GetKeyFilePath(string keyDirectory, string purpose)
        => Path.Combine(keyDirectory, $"{purpose}.key");
}
