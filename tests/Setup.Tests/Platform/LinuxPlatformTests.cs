/*
 * Exercises three platform helpers. The polkit rule test writes to the real rules directory and
 * puts back whatever file was there. The secret store test derives or generates keys and
 * round-trips encrypted data. The macOS account test parses ID listings and picks the first free
 * ID across two sets.
 */
using System.Security.Cryptography;
using Setup.Platform.Linux;
using Setup.Platform.Mac;

namespace Setup.Tests.Platform;

public class LinuxPlatformTests
{
    [Fact]
    public void PolkitRuleIsWrittenOnceAndTheSecondProvisionIsANoOp()
    {
        // Any existing rule is saved so the finally block can restore it, or delete the test's
        // file if there was none.
        var target = Path.Combine(LorsalinPolkitRule.RulesDir, LorsalinPolkitRule.FileName);
        var before = File.Exists(target) ? File.ReadAllText(target) : null;
        try
        {
            if (before != null) File.Delete(target);
            Assert.True(LorsalinPolkitRule.Provision("lorsalin").Success);
            var written = File.GetLastWriteTimeUtc(target);
            Assert.Contains("subject.user == \"lorsalin\"", File.ReadAllText(target));
            // The pause makes any rewrite show up as a changed timestamp, so an equal timestamp
            // proves the second Provision did not write.
            Thread.Sleep(20);
            Assert.True(LorsalinPolkitRule.Provision("lorsalin").Success);
            Assert.Equal(written, File.GetLastWriteTimeUtc(target));
            // A blank user name is refused.
            Assert.False(LorsalinPolkitRule.Provision(" ").Success);
        }
        finally
        {
            if (before != null) File.WriteAllText(target, before); else File.Delete(target);
        }
    }

    [Fact]
    public void SecretStoreKeysRoundTripAndRefuseAnotherKeyOrAad()
    {
        var dir = TestSupport.TempDir();
        try
        {
            var salt = Path.Combine(dir, "secret.salt");
            // Reusing the same salt file with the same passphrase gives the same key.
            var derived = LinuxSecretStore.EnsureKey("correct horse", saltPath: salt);
            Assert.Equal(derived, LinuxSecretStore.EnsureKey("correct horse", saltPath: salt));
            // Without a passphrase, the key is kept in the given key file.
            var random = LinuxSecretStore.EnsureKey(keyPath: Path.Combine(dir, "secret.key"));
            var aad = "instance"u8.ToArray();
            var plain = "connection string"u8.ToArray();

            foreach (var key in new[] { derived, random })
            {
                // Encrypt returns the ciphertext and hands back the nonce and tag that Decrypt
                // needs, together with the same associated data.
                var cipher = LinuxSecretStore.Encrypt(key, plain, aad, out var nonce, out var tag);
                Assert.Equal(plain, LinuxSecretStore.Decrypt(key, cipher, nonce, tag, aad));
            }

            var sealedText = LinuxSecretStore.Encrypt(derived, plain, aad, out var n, out var t);
            // Both a different key and different associated data make decryption throw rather than
            // return data.
            Assert.ThrowsAny<CryptographicException>(() => LinuxSecretStore.Decrypt(random, sealedText, n, t, aad));
            Assert.ThrowsAny<CryptographicException>(() => LinuxSecretStore.Decrypt(derived, sealedText, n, t, "other"u8.ToArray()));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void MacAccountIdsAreParsedAndTheFirstFreeIdIsFreeInBothSpaces()
    {
        // Each line is read as a name followed by an ID, split on spaces or tabs. A line with no
        // ID is skipped and extra fields are ignored, so 0, 1 and 70 come out.
        var ids = MacServiceAccount.ParseIdListing("root 0\ndaemon\t1\nlonely\n_www 70 extra x\n");
        Assert.Equal(new HashSet<int> { 0, 1, 70 }, ids);
        // Null input gives an empty set.
        Assert.Empty(MacServiceAccount.ParseIdListing(null));

        // 300 is taken in the first set and 301 in the second, so 302 is the first ID free in
        // both.
        Assert.Equal(302, MacServiceAccount.FirstFree(new HashSet<int> { 300 }, new HashSet<int> { 301 }));
        var all = Enumerable.Range(MacServiceAccount.MinId, MacServiceAccount.MaxId - MacServiceAccount.MinId + 1).ToHashSet();
        // When every ID from MinId to MaxId is taken, FirstFree throws, and the message names the
        // account in quotes.
        var ex = Assert.Throws<InvalidOperationException>(() => MacServiceAccount.FirstFree(all, new HashSet<int>(), "lorsalin"));
        Assert.Contains("'lorsalin'", ex.Message);
    }
}
