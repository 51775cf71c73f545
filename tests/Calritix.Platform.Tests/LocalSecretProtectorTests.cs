/*
 * Tests LocalSecretProtector, which encrypts secrets with a per-purpose key file, the purpose plus
 * ".key", inside a given directory. It creates that 32-byte key on first use. Protect output
 * carries a version 2 header. Unprotect also reads the older layout of 12-byte nonce, 16-byte tag
 * and ciphertext with no header. Failures come as LocalSecretKeyException, whose
 * LocalSecretKeyFailure separates a missing, malformed or different key from damaged data. Each
 * test instance works under its own temporary root, which Dispose removes with everything in it.
 */
using System.Security.Cryptography;
using System.Text;
using Calritix.Platform.Common.Security;

namespace Calritix.Platform.Tests;

public sealed class LocalSecretProtectorTests : IDisposable
{
    private const string Purpose = "smtp-password";
    private readonly string root = Path.Combine(Path.GetTempPath(), $"calritix-secrets-{Guid.NewGuid():N}");

    private string Dir(string name) => Path.Combine(root, name);

    public void Dispose()
    {
        if (Directory.Exists(root))
        {
            Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public void RoundTripCreatesKeyOnce()
    {
        var secured = new List<string>();

        var first = LocalSecretProtector.Protect(Purpose, "şifre-123", Dir("a"), secured.Add);
        var second = LocalSecretProtector.Protect(Purpose, "şifre-123", Dir("a"), secured.Add);

        // Protecting the same text twice must not give equal output, so stored values do not
        // reveal that two secrets match.
        Assert.NotEqual(first, second);
        Assert.Equal("şifre-123", LocalSecretProtector.Unprotect(Purpose, first, Dir("a")));
        Assert.Equal("şifre-123", LocalSecretProtector.Unprotect(Purpose, second, Dir("a")));
        // The callback receives the directory only when the key is created, so two calls on one
        // directory record it once.
        Assert.Equal([Dir("a")], secured);
        Assert.Equal(32, File.ReadAllBytes(Path.Combine(Dir("a"), Purpose + ".key")).Length);
        Assert.True(LocalSecretProtector.HasV2Header(Convert.FromBase64String(first)));
    }

    [Fact]
    public void LegacyV1PayloadIsRead()
    {
        // Protects a single byte only so that the key file exists; the output is discarded.
        LocalSecretProtector.Protect(Purpose, [1], Dir("a"), null);
        var key = File.ReadAllBytes(Path.Combine(Dir("a"), Purpose + ".key"));
        var plain = Encoding.UTF8.GetBytes("eski");
        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];
        var cipher = new byte[plain.Length];
        // Builds a v1 blob by hand with the same key, using AES-GCM with a 16-byte tag and laying
        // it out as nonce, tag, ciphertext.
        using (var gcm = new AesGcm(key, 16))
        {
            gcm.Encrypt(nonce, plain, cipher, tag);
        }

        var v1 = nonce.Concat(tag).Concat(cipher).ToArray();

        Assert.Equal(plain, LocalSecretProtector.Unprotect(Purpose, v1, Dir("a")));
    }

    [Theory]
    [InlineData(LocalSecretKeyFailure.KeyMissing, "missing")]
    [InlineData(LocalSecretKeyFailure.KeyCorrupted, "short-key")]
    [InlineData(LocalSecretKeyFailure.KeyMismatch, "other-key")]
    [InlineData(LocalSecretKeyFailure.KeyMismatch, "other-key-v1")]
    [InlineData(LocalSecretKeyFailure.DataCorrupted, "flipped")]
    [InlineData(LocalSecretKeyFailure.DataCorrupted, "short-v1")]
    public void FailureKinds(LocalSecretKeyFailure expected, string setup)
    {
        var protectedBytes = LocalSecretProtector.Protect(Purpose, Encoding.UTF8.GetBytes("gizli"), Dir("a"), null);
        var readDir = Dir("a");
        switch (setup)
        {
            case "missing":
                // A directory that was never created holds no key file.
                readDir = Dir("empty");
                break;
            case "short-key":
                Directory.CreateDirectory(Dir("b"));
                // A 16-byte key file exists but is half the 32 bytes the protector writes, so it
                // counts as corrupted rather than missing.
                File.WriteAllBytes(Path.Combine(Dir("b"), Purpose + ".key"), new byte[16]);
                readDir = Dir("b");
                break;
            case "other-key":
                // A second directory gets its own random key, different from the key that sealed
                // the data.
                LocalSecretProtector.Protect(Purpose, [1], Dir("b"), null);
                readDir = Dir("b");
                break;
            case "other-key-v1":
                LocalSecretProtector.Protect(Purpose, [1], Dir("b"), null);
                readDir = Dir("b");
                // With the header gone and a different key, the failure must still be reported as
                // a key mismatch, not as damaged data.
                protectedBytes = protectedBytes[12..]; // header dropped: read as v1
                break;
            case "flipped":
                // The key is right but the last byte changed, so the failure is about the data and
                // not the key.
                protectedBytes[^1] ^= 0x01;
                break;
            case "short-v1":
                // 27 bytes are fewer than a 12-byte nonce and 16-byte tag need, even before any
                // header.
                protectedBytes = protectedBytes[..27];
                break;
        }

        var ex = Assert.Throws<LocalSecretKeyException>(() => LocalSecretProtector.Unprotect(Purpose, protectedBytes, readDir));
        Assert.Equal(expected, ex.Failure);
    }
}
