/*
 * Checks both backup encryption formats end to end. A plain zip with one large text entry is
 * encrypted with a password, and a wrong password must throw BackupPasswordException and leave no
 * output file. The right password must give back a zip whose entry still ends with its marker.
 * Each format is recognised by its own check, and the zip format's check must also reject the
 * plain zip.
 */
using System.IO.Compression;
using Calritix.Backup.Shared.Security;

namespace Calritix.Backup.Tests;

public sealed class EncryptionTests
{
    [Theory]
    [InlineData(BackupEncryptionFormat.CbEnc)]
    [InlineData(BackupEncryptionFormat.ZipAes)]
    public async Task Encrypted_artefact_opens_only_with_its_password(BackupEncryptionFormat format)
    {
        using var temp = new TempDirectory();
        var plainZip = temp.Combine("plain.zip");
        using (var archive = ZipFile.Open(plainZip, ZipArchiveMode.Create))
        {
            using var writer = new StreamWriter(archive.CreateEntry("docs/a.txt").Open());
            // 3 * 1024 * 1024 / 2 gives 1,572,864 x characters before the "son" marker, so a
            // truncated round trip would lose the marker at the end.
            writer.Write(new string('x', 3 * 1024 * 1024 / 2) + "son");
        }

        var encrypted = temp.Combine("enc");
        var decrypted = temp.Combine("dec.zip");
        // decrypt hides which API is in use, so the shared password checks below run unchanged for
        // either format.
        Func<string, Task> decrypt;
        if (format == BackupEncryptionFormat.CbEnc)
        {
            await BackupFileEncryptor.EncryptFileAsync(plainZip, encrypted, "doğru-parola");
            Assert.True(BackupFileEncryptor.IsEncryptedFile(encrypted));
            decrypt = password => BackupFileEncryptor.DecryptFileAsync(encrypted, decrypted, password);
        }
        else
        {
            await ZipAesEncryptor.EncryptZipAsync(plainZip, encrypted, "doğru-parola");
            Assert.True(ZipAesEncryptor.IsEncryptedZip(encrypted));
            Assert.False(ZipAesEncryptor.IsEncryptedZip(plainZip));
            decrypt = password => ZipAesEncryptor.DecryptZipAsync(encrypted, decrypted, password);
        }

        await Assert.ThrowsAsync<BackupPasswordException>(() => decrypt("yanlış"));
        Assert.False(File.Exists(decrypted));
        await decrypt("doğru-parola");
        using var result = ZipFile.OpenRead(decrypted);
        using var reader = new StreamReader(result.GetEntry("docs/a.txt")!.Open());
        Assert.EndsWith("son", reader.ReadToEnd());
    }
}
