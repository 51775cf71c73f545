/*
 * Packs a license's payload and signature into a binary file and parses them back. The layout is
 * the four magic bytes ALF1, then the payload, then the signature, each preceded by a 4-byte
 * length. Write and Read mirror each other, so any layout change must be made in both.
 */
namespace Calritix.Platform.Common.Activation;

using System;
using System.IO;
using Calritix.Platform.Validation;

public static class ActivationLicenseFileFormat
{
    private static readonly byte[] Magic = [(byte)'A', (byte)'L', (byte)'F', (byte)'1'];

    public static byte[] Write(ActivationLicense license)
    {
        using MemoryStream stream = new();
        stream.Write(Magic);
        WriteLengthPrefixed(stream, license.Payload);
        WriteLengthPrefixed(stream, license.Signature);
        return stream.ToArray();
    }

    public static ActivationLicense Read(byte[] fileBytes)
    {
        using MemoryStream stream = new(fileBytes);

        byte[] magic = new byte[Magic.Length];
        // A file shorter than four bytes, or one that starts with other bytes, fails here before
        // any length is read.
        if (stream.Read(magic, 0, magic.Length) != Magic.Length ||
            !magic.AsSpan().SequenceEqual(Magic))
        {
            throw new InvalidDataException("Geçersiz aktivasyon dosyası - sihirli baytlar eşleşmiyor (ALF1 bekleniyordu).");
        }

        byte[] payload = ReadLengthPrefixed(stream);
        byte[] signature = ReadLengthPrefixed(stream);

        return new ActivationLicense(payload, signature);
    }

    private static void WriteLengthPrefixed(Stream stream, byte[] data)
    {
        // BitConverter writes the length in the host's byte order. A 5-byte payload becomes 4
        // length bytes followed by the 5 data bytes.
        stream.Write(BitConverter.GetBytes(data.Length));
        stream.Write(data);
    }

    private static byte[] ReadLengthPrefixed(Stream stream)
    {
        byte[] lengthBytes = new byte[4];

        if (stream.Read(lengthBytes, 0, 4) != 4)
        {
            throw new InvalidDataException("Aktivasyon dosyası bozuk - uzunluk alanı okunamadı.");
        }

        int length = BitConverter.ToInt32(lengthBytes);
        // Comparing against the bytes still left stops a corrupt or negative length from
        // allocating a huge array before the read fails.
        if (length < 0 || length > stream.Length - stream.Position)
        {
            throw new InvalidDataException("Aktivasyon dosyası bozuk - geçersiz uzunluk alanı.");
        }

        byte[] data = new byte[length];
        int offset = 0;

        while (offset < length)
        {
            int read = stream.Read(data, offset, length - offset);
            if (read == 0)
            {
                throw new InvalidDataException("Aktivasyon dosyası bozuk - beklenenden kısa.");
            }

            offset += read;
        }

        return data;
    }
}
