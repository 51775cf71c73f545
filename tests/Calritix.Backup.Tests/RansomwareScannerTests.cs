using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Calritix.Backup.Infrastructure.Backup;
using Calritix.Backup.Shared.Configuration;

namespace Calritix.Backup.Tests;

public sealed class RansomwareScannerTests
{
    [Theory]
    [InlineData("plain", false)]
    [InlineData("blacklisted", true)]
    [InlineData("random", true)]
    public async Task Downloaded_archive_is_judged_by_extensions_and_entropy(string content, bool suspicious)
    {
        using var temp = new TempDirectory();
        var path = temp.Combine("backup.zip");
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            // Twelve entries. "plain" writes 3,000 bytes of one repeated word into each, "random"
            // writes 4,096 random bytes into each, and "blacklisted" is plain text with only the
            // first entry given a suspicious extension.
            for (var index = 0; index < 12; index++)
            {
                var name = content == "blacklisted" && index == 0 ? "docs/fatura.xlsx.locked" : $"docs/file{index}.txt";
                using var stream = zip.CreateEntry(name).Open();
                stream.Write(content == "random" ? RandomNumberGenerator.GetBytes(4096) : Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("metin ", 500))));
            }
        }

        // Default options decide alone which case counts as suspicious.
        var result = await new DownloadedFileRansomwareScanner().ScanAsync(path, new RansomwareProtectionOptions());

        Assert.Equal(suspicious, result.IsSuspicious);
        // A suspicious verdict must always come with at least one reason, and a clean one with
        // none.
        Assert.Equal(suspicious, result.Reasons.Count > 0);
    }
}
