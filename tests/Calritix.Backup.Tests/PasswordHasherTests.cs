/*
 * Checks the password hasher. A hash stores no plain text and verifies its own password, while a
 * password differing only in case, or an empty one, fails. Options that are unset or hold invalid
 * hash and salt text verify nothing instead of throwing.
 */
using Calritix.Backup.Shared.Configuration;
using Calritix.Backup.Shared.Security;

namespace Calritix.Backup.Tests;

public sealed class PasswordHasherTests
{
    [Fact]
    public void Hash_stores_no_plain_text_and_verifies_the_same_password()
    {
        var options = BackupPasswordHasher.Hash("Yedek!2024");

        Assert.True(BackupPasswordHasher.IsConfigured(options));
        // Joining hash and salt checks in one assertion that neither field holds the password
        // text.
        Assert.DoesNotContain("Yedek!2024", options.Hash + options.Salt);
        Assert.True(BackupPasswordHasher.Verify("Yedek!2024", options));
    }

    [Theory]
    [InlineData("yedek!2024")]
    [InlineData("")]
    public void Verify_rejects_other_passwords(string? attempt)
        => Assert.False(BackupPasswordHasher.Verify(attempt, BackupPasswordHasher.Hash("Yedek!2024")));

    [Fact]
    public void Unconfigured_or_damaged_options_verify_nothing()
    {
        Assert.False(BackupPasswordHasher.IsConfigured(new SecurityPasswordOptions()));
        Assert.False(BackupPasswordHasher.Verify("x", new SecurityPasswordOptions()));
        // Invalid hash and salt text with a plausible iteration count must give false, not an
        // exception.
        Assert.False(BackupPasswordHasher.Verify("x", new SecurityPasswordOptions { Hash = "%%%", Salt = "%%%", Iterations = 1000 }));
    }
}
