/*
 * Checks the encrypted configuration file store. After a save, the password must not appear as
 * UTF-8 text in the file, yet a load must return it along with the job. A store whose file does
 * not exist loads an empty configuration instead of failing.
 */
using System.Text;
using Calritix.Backup.Infrastructure.Configuration;
using Calritix.Backup.Shared.Configuration;
using Calritix.Platform.Common.Security;

namespace Calritix.Backup.Tests;

public sealed class ConfigurationStoreTests
{
    [Fact]
    public async Task Saved_configuration_is_encrypted_on_disk_and_loads_back()
    {
        using var temp = new TempDirectory();
        var store = new BackupConfigurationFileStore(temp.Combine("data", "backup-settings.enc"), temp.Combine("keys"));
        var configuration = new BackupConfiguration();
        configuration.Encryption.Password = "gizli-parola-123";
        configuration.Jobs.Add(new BackupJobOptions { Id = "job-1", Name = "Gece yedeği", CronExpression = "0 0 2 ? * *" });

        await store.SaveAsync(configuration);
        var loaded = await store.LoadAsync();

        // Reading the raw bytes as UTF-8 only shows that the plain password text is absent. It
        // does not by itself prove any particular cipher.
        Assert.DoesNotContain("gizli-parola-123", Encoding.UTF8.GetString(File.ReadAllBytes(store.FilePath)));
        Assert.Equal("gizli-parola-123", loaded.Encryption.Password);
        Assert.Equal("Gece yedeği", Assert.Single(loaded.Jobs).Name);
    }

    [Fact]
    public async Task Missing_file_gives_a_fresh_configuration()
    {
        using var temp = new TempDirectory();
        var loaded = await new BackupConfigurationFileStore(temp.Combine("backup-settings.enc"), temp.Combine("keys")).LoadAsync();

        Assert.Empty(loaded.Jobs);
    }
}
