/*
 * Converts between a plain zip and an AES-256 password-protected zip. SharpZipLib handles the
 * encrypted side and System.IO.Compression the plain side. EncryptZipAsync copies each entry's
 * name, time and data into a new archive at compression level 6, encrypting file entries and
 * leaving directory entries unencrypted. DecryptZipAsync reads each entry with the password and
 * writes it to a .partial zip, which replaces the destination only after every entry has been
 * copied. Password failures are told apart from damage by the text of SharpZipLib's exception
 * message.
 */
using System.IO.Compression;
using ICSharpCode.SharpZipLib.Zip;

namespace Calritix.Backup.Shared.Security;

/// <summary>
/// AES-256 encrypted ZIP (WinZip AE-2), readable by common archivers with the password. Encrypt
/// repacks a plain zip with every file entry encrypted; decrypt writes the plain zip back.
/// </summary>
public static class ZipAesEncryptor
{
    /// <summary>
    /// Returns true as soon as any entry is encrypted, so a mixed archive counts as encrypted; an
    /// unreadable or non-zip file gives false.
    /// </summary>
    public static bool IsEncryptedZip(string path)
    {
        try
        {
            using var zip = new ICSharpCode.SharpZipLib.Zip.ZipFile(path);
            foreach (ZipEntry entry in zip)
            {
                if (entry.IsCrypted)
                {
                    return true;
                }
            }

            return false;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ZipException)
        {
            return false;
        }
    }

    public static async Task EncryptZipAsync(string plainZipPath, string destinationPath, string password, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(password);
        using var source = System.IO.Compression.ZipFile.OpenRead(plainZipPath);
        await using var output = File.Create(destinationPath);
        // IsStreamOwner false stops the zip stream from closing output; output is disposed by its
        // own using.
        using var zip = new ZipOutputStream(output) { Password = password, IsStreamOwner = false };
        zip.SetLevel(6);
        foreach (var entry in source.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Directory entries are recognised by their trailing slash and get neither AES nor
            // data.
            var isDirectory = entry.FullName.EndsWith('/');
            // Keeps only the wall-clock time of the source entry; its offset is dropped.
            var target = new ZipEntry(entry.FullName) { DateTime = entry.LastWriteTime.DateTime };
            if (!isDirectory)
            {
                // Setting AESKeySize makes SharpZipLib encrypt this entry with AES-256 rather than
                // its traditional ZIP encryption.
                target.AESKeySize = 256;
            }

            zip.PutNextEntry(target);
            if (!isDirectory)
            {
                await using var data = entry.Open();
                await data.CopyToAsync(zip, cancellationToken).ConfigureAwait(false);
            }

            zip.CloseEntry();
        }

        // Finish writes the central directory, without which the archive cannot be opened.
        zip.Finish();
    }

    /// <summary>A wrong password throws <see cref="BackupPasswordException"/>.</summary>
    public static async Task DecryptZipAsync(string sourcePath, string destinationPath, string password, CancellationToken cancellationToken = default)
    {
        // Same side-file pattern as the .cbenc decryptor: the finally block removes the file after
        // any failure.
        var temporaryPath = destinationPath + ".partial";
        try
        {
            using (var source = new ICSharpCode.SharpZipLib.Zip.ZipFile(sourcePath) { Password = password })
            await using (var output = File.Create(temporaryPath))
            using (var archive = new ZipArchive(output, ZipArchiveMode.Create))
            {
                foreach (ZipEntry entry in source)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Uses the full entry name, so folder structure is kept and directory entries
                    // are recreated as empty entries.
                    var target = archive.CreateEntry(entry.Name, CompressionLevel.Optimal);
                    target.LastWriteTime = entry.DateTime;
                    if (entry.IsDirectory)
                    {
                        continue;
                    }

                    // A password error can surface when the entry is opened, in OpenEntry, or
                    // while its data is read, in the catch below; both become
                    // BackupPasswordException.
                    await using var input = OpenEntry(source, entry);
                    await using var data = target.Open();
                    try
                    {
                        await input.CopyToAsync(data, cancellationToken).ConfigureAwait(false);
                    }
                    catch (ZipException exception)
                    {
                        // Any other ZipException raised while reading is reported as
                        // InvalidDataException.
                        throw IsPasswordFailure(exception) ? new BackupPasswordException("Parola yanlış.", exception) : new InvalidDataException("Şifreli ZIP bozuk.", exception);
                    }
                }
            }

            File.Move(temporaryPath, destinationPath, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// Only password failures are translated here; other ZipExceptions propagate unchanged.
    /// </summary>
    private static Stream OpenEntry(ICSharpCode.SharpZipLib.Zip.ZipFile source, ZipEntry entry)
    {
        try
        {
            return source.GetInputStream(entry);
        }
        catch (ZipException exception) when (IsPasswordFailure(exception))
        {
            throw new BackupPasswordException("Parola yanlış.", exception);
        }
    }

    /// <summary>
    /// Depends on the word password appearing in SharpZipLib's message; a message without it is
    /// treated as damage.
    /// </summary>
    private static bool IsPasswordFailure(ZipException exception)
        => exception.Message.Contains("password", StringComparison.OrdinalIgnoreCase);
}
