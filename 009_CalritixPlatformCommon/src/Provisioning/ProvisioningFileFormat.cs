/*
 * Serializes a ProvisioningFile to a flat binary layout and parses it back: four magic bytes, the
 * 16-byte tenant Guid, a 12-byte nonce, a 16-byte tag, then ciphertext to the end of input. Read
 * rejects wrong magic or a truncated fixed header with InvalidDataException.
 */
using System.IO;

namespace Calritix.Platform.Common.Provisioning;

public static class ProvisioningFileFormat
{
    private const int TenantIdSizeBytes = 16;
    private const int NonceSizeBytes = 12;
    private const int TagSizeBytes = 16;

    private static readonly byte[] Magic = "APV2"u8.ToArray();

    /// <summary>
    /// Fields are written back to back with no length prefixes, so Read can split them only when
    /// Nonce is exactly 12 bytes and Tag exactly 16.
    /// </summary>
    public static byte[] Write(ProvisioningFile file)
    {
        using var memory = new MemoryStream();
        memory.Write(Magic);
        memory.Write(file.TenantId.ToByteArray());
        memory.Write(file.Nonce);
        memory.Write(file.Tag);
        memory.Write(file.Ciphertext);
        return memory.ToArray();
    }

    public static ProvisioningFile Read(byte[] fileBytes)
    {
        using var reader = new MemoryStream(fileBytes);
        if (!ReadExact(reader, Magic.Length).AsSpan().SequenceEqual(Magic))
        {
            throw new InvalidDataException("Geçersiz provizyon dosyası - sihirli baytlar eşleşmiyor (APV2 bekleniyordu).");
        }

        var tenantIdBytes = ReadExact(reader, TenantIdSizeBytes);
        var nonce = ReadExact(reader, NonceSizeBytes);
        var tag = ReadExact(reader, TagSizeBytes);
        // Everything after the 48-byte header is ciphertext; a 60-byte file yields 12 bytes, a
        // 48-byte file an empty array.
        var ciphertext = ReadRemaining(reader);
        return new ProvisioningFile(new Guid(tenantIdBytes), nonce, tag, ciphertext);
    }

    private static byte[] ReadExact(Stream stream, int count)
    {
        var bytes = new byte[count];
        var total = 0;
        while (total < count)
        {
            // Loops because Stream.Read may return fewer bytes than asked; zero means input ended
            // early.
            var read = stream.Read(bytes, total, count - total);
            if (read == 0)
            {
                throw new InvalidDataException("Provizyon dosyası bozuk - beklenenden kısa.");
            }

            total += read;
        }

        return bytes;
    }

    private static byte[] ReadRemaining(Stream stream)
    {
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }
}
