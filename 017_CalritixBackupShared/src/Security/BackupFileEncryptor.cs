/*
 * Encrypts and decrypts whole files in the .cbenc format with a password. EncryptFileAsync derives
 * a key with PBKDF2-SHA256 from the password and a random salt and writes the 34-byte header. It
 * then writes each chunk as a flag byte, a little-endian length, the GCM tag and the ciphertext.
 * DecryptFileAsync reads the same layout back, takes the iteration count and salt from the header,
 * and writes plaintext to a .partial file. That file replaces the destination only after the final
 * chunk authenticates. Nonce and AssociatedData serve both directions, so any change to them must
 * be made in both at once.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Calritix.Backup.Shared.Security;

/// <summary>
/// The ".cbenc" format: a header ("CBENC", version, PBKDF2 iteration count, salt, nonce prefix)
/// followed by AES-256-GCM chunks of up to 1 MiB. Each chunk is bound to its index and to a
/// final flag, so reordered, truncated or altered files are rejected.
/// </summary>
public static class BackupFileEncryptor
{
    public const string FileExtension = ".cbenc";
    /// <summary>
    /// The largest chunk size; the decoder rejects any length prefix above it, which bounds the
    /// buffer it allocates.
    /// </summary>
    private const int ChunkSize = 1024 * 1024;
    private const int SaltSize = 16;
    /// <summary>
    /// Eight random header bytes that, together with a 4-byte chunk index, make the 12-byte GCM
    /// nonce.
    /// </summary>
    private const int NoncePrefixSize = 8;
    private const int TagSize = 16;
    private const int KeySize = 32;
    /// <summary>
    /// Written into every header, and decryption reads the count from there, so existing files
    /// still open if this constant changes.
    /// </summary>
    private const int Iterations = 100_000;
    private const byte Version = 1;
    private static readonly byte[] Magic = "CBENC"u8.ToArray();
    /// <summary>
    /// 5 + 1 + 4 + 16 + 8 = 34 bytes: magic, version, iteration count, salt and nonce prefix.
    /// </summary>
    private static readonly int HeaderSize = Magic.Length + 1 + sizeof(int) + SaltSize + NoncePrefixSize;

    /// <summary>
    /// Checks only the five magic bytes and the version byte, not the rest of the header. A
    /// missing, short or locked file gives false, since FileNotFoundException is an IOException.
    /// </summary>
    public static bool IsEncryptedFile(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            Span<byte> header = stackalloc byte[Magic.Length + 1];
            return stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) == header.Length
                   && header[..Magic.Length].SequenceEqual(Magic)
                   && header[Magic.Length] == Version;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public static async Task EncryptFileAsync(string sourcePath, string destinationPath, string password, CancellationToken cancellationToken = default)
    {
        // An empty password is refused before any file is opened or created.
        ArgumentException.ThrowIfNullOrEmpty(password);
        var header = new byte[HeaderSize];
        Magic.CopyTo(header, 0);
        header[Magic.Length] = Version;
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(Magic.Length + 1), Iterations);
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        salt.CopyTo(header, Magic.Length + 1 + sizeof(int));
        // Fills the last eight header bytes, the nonce prefix, which follow the salt.
        RandomNumberGenerator.Fill(header.AsSpan(HeaderSize - NoncePrefixSize));
        var key = DeriveKey(password, salt, Iterations);

        await using var input = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        // Writes straight to the destination, replacing any existing file.
        await using var output = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);
        await output.WriteAsync(header, cancellationToken).ConfigureAwait(false);
        // One AesGcm instance serves all chunks; each nonce stays distinct because it includes the
        // chunk index.
        using var gcm = new AesGcm(key, TagSize);
        var plain = new byte[ChunkSize];
        var next = new byte[ChunkSize];
        // ReadAtLeastAsync with the full chunk size keeps reading until the buffer is full or the
        // input ends, so a short count means end of file, not merely a short read.
        var length = await input.ReadAtLeastAsync(plain, ChunkSize, throwOnEndOfStream: false, cancellationToken).ConfigureAwait(false);
        // For example, a 2.5 MiB file gives chunks 0 and 1 of 1 MiB with flag 0, then chunk 2 of
        // 0.5 MiB with flag 1. An empty file gives one final chunk of length 0 that holds only a
        // tag.
        for (uint index = 0; ; index++)
        {
            // One chunk is read ahead, so the last chunk carries the final flag even when the
            // file size is an exact multiple of the chunk size.
            var nextLength = length == ChunkSize
                ? await input.ReadAtLeastAsync(next, ChunkSize, throwOnEndOfStream: false, cancellationToken).ConfigureAwait(false)
                : 0;
            // For a file of exactly 2 MiB, chunk 0 sees nextLength 1 MiB and is not final, while
            // chunk 1 sees nextLength 0 and is final, so no empty trailing chunk is written.
            var isFinal = length < ChunkSize || nextLength == 0;
            var cipher = new byte[length];
            var tag = new byte[TagSize];
            gcm.Encrypt(Nonce(header, index), plain.AsSpan(0, length), cipher, tag, AssociatedData(header, index, isFinal));
            // On-disk chunk layout: flag byte, 4-byte little-endian plaintext length, 16-byte tag,
            // then ciphertext of that length, which is 21 bytes of overhead per chunk.
            var prefix = new byte[1 + sizeof(int)];
            prefix[0] = isFinal ? (byte)1 : (byte)0;
            BinaryPrimitives.WriteInt32LittleEndian(prefix.AsSpan(1), length);
            await output.WriteAsync(prefix, cancellationToken).ConfigureAwait(false);
            await output.WriteAsync(tag, cancellationToken).ConfigureAwait(false);
            await output.WriteAsync(cipher, cancellationToken).ConfigureAwait(false);
            if (isFinal)
            {
                break;
            }

            (plain, next) = (next, plain);
            // With the buffers swapped, the read-ahead data becomes the current chunk without a
            // copy.
            length = nextLength;
        }
    }

    /// <summary>A wrong password throws <see cref="BackupPasswordException"/>; a damaged file <see cref="InvalidDataException"/>.</summary>
    public static async Task DecryptFileAsync(string sourcePath, string destinationPath, string password, CancellationToken cancellationToken = default)
    {
        // Plaintext goes to this side file first. The destination is replaced only once every
        // chunk has authenticated, and the finally block removes the side file after any failure.
        var temporaryPath = destinationPath + ".partial";
        try
        {
            await using (var input = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true))
            await using (var output = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            {
                var header = new byte[HeaderSize];
                // A short, foreign or other-version header is reported as damage, before the
                // password is looked at.
                if (await input.ReadAtLeastAsync(header, HeaderSize, throwOnEndOfStream: false, cancellationToken).ConfigureAwait(false) != HeaderSize
                    || !header.AsSpan(0, Magic.Length).SequenceEqual(Magic) || header[Magic.Length] != Version)
                {
                    throw new InvalidDataException("Dosya Chrono Backup şifreli yedeği (.cbenc) değil.");
                }

                // The count comes from the file rather than the Iterations constant, so each file
                // is opened with its own setting.
                var iterations = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(Magic.Length + 1));
                var salt = header.AsSpan(Magic.Length + 1 + sizeof(int), SaltSize).ToArray();
                // Reached only after the header is valid, so an empty password on a file that is
                // not .cbenc gives InvalidDataException instead.
                if (string.IsNullOrEmpty(password) || iterations <= 0)
                {
                    throw new BackupPasswordException("Şifreli yedek için parola gerekli.");
                }

                using var gcm = new AesGcm(DeriveKey(password, salt, iterations), TagSize);
                var prefix = new byte[1 + sizeof(int)];
                var tag = new byte[TagSize];
                for (uint index = 0; ; index++)
                {
                    // Reaching end of file before a final chunk means the file was cut off.
                    if (await input.ReadAtLeastAsync(prefix, prefix.Length, throwOnEndOfStream: false, cancellationToken).ConfigureAwait(false) != prefix.Length)
                    {
                        throw new InvalidDataException("Şifreli yedek eksik (dosya kesilmiş).");
                    }

                    // Any flag byte other than 1 counts as not final. The flag is part of the
                    // associated data, so altering it fails authentication.
                    var isFinal = prefix[0] == 1;
                    var length = BinaryPrimitives.ReadInt32LittleEndian(prefix.AsSpan(1));
                    // Limits the allocation to at most one chunk before any data has been
                    // authenticated.
                    if (length is < 0 or > ChunkSize)
                    {
                        throw new InvalidDataException("Şifreli yedek bozuk.");
                    }

                    var cipher = new byte[length];
                    if (await input.ReadAtLeastAsync(tag, TagSize, throwOnEndOfStream: false, cancellationToken).ConfigureAwait(false) != TagSize
                        || await input.ReadAtLeastAsync(cipher, length, throwOnEndOfStream: false, cancellationToken).ConfigureAwait(false) != length)
                    {
                        throw new InvalidDataException("Şifreli yedek eksik (dosya kesilmiş).");
                    }

                    var plain = new byte[length];
                    try
                    {
                        // The nonce and associated data are rebuilt from the header and the
                        // running index, so a chunk moved to another position fails here.
                        gcm.Decrypt(Nonce(header, index), cipher, tag, plain, AssociatedData(header, index, isFinal));
                    }
                    catch (AuthenticationTagMismatchException exception)
                    {
                        // Every chunk uses the same key, so only the first one can tell a wrong
                        // password from damage further into the file.
                        if (index == 0)
                        {
                            throw new BackupPasswordException("Parola yanlış ya da dosya bu parolayla şifrelenmemiş.", exception);
                        }

                        throw new InvalidDataException("Şifreli yedek bozuk.", exception);
                    }

                    await output.WriteAsync(plain, cancellationToken).ConfigureAwait(false);
                    if (isFinal)
                    {
                        break;
                    }
                }
            }

            // Reached only after the final chunk; overwrite replaces an existing destination.
            File.Move(temporaryPath, destinationPath, overwrite: true);
        }
        finally
        {
            // After a successful move the side file no longer exists, so this deletes only what a
            // failed or cancelled run left behind.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// Derives the 32-byte AES-256 key, reading the password as UTF-8.
    /// </summary>
    private static byte[] DeriveKey(string password, byte[] salt, int iterations)
        => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, iterations, HashAlgorithmName.SHA256, KeySize);

    /// <summary>
    /// For example, chunk 3 gets the eight header prefix bytes followed by 00 00 00 03. The uint
    /// index keeps nonces distinct for up to 2^32 chunks.
    /// </summary>
    private static byte[] Nonce(byte[] header, uint index)
    {
        var nonce = new byte[12];
        header.AsSpan(HeaderSize - NoncePrefixSize).CopyTo(nonce);
        BinaryPrimitives.WriteUInt32BigEndian(nonce.AsSpan(NoncePrefixSize), index);
        return nonce;
    }

    /// <summary>
    /// Binds each chunk to the whole 34-byte header, its big-endian index and its final flag, 39
    /// bytes in all. Editing the header, reordering chunks or flipping a flag therefore makes
    /// Decrypt fail.
    /// </summary>
    private static byte[] AssociatedData(byte[] header, uint index, bool isFinal)
    {
        var data = new byte[header.Length + sizeof(uint) + 1];
        header.CopyTo(data, 0);
        BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(header.Length), index);
        data[^1] = isFinal ? (byte)1 : (byte)0;
        return data;
    }
}
