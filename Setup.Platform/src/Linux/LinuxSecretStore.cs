/*
 * Supplies a 32-byte AES key and encrypts and decrypts with AES-GCM. EnsureKey derives the key
 * from a password with PBKDF2-SHA256 and a salt file, or, with no password, reads or creates a
 * random key file; both files sit in a folder under the user profile. Encrypt returns the
 * ciphertext along with a fresh nonce and tag. The caller must store both and pass them to Decrypt
 * with the same key and associated data.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Setup.Platform;

namespace Setup.Platform.Linux
{
    public static class LinuxSecretStore
    {
        private const int KeySize = 32;
        private const int NonceSize = 12;
        private const int TagSize = 16;
        private const int Pbkdf2Iterations = 100_000;
        private const int SaltSize = 32;

        public static string GetDefaultKeyPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".lorsalin-setup", "secret.key"
            );
        }

        public static string GetDefaultSaltPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".lorsalin-setup", "secret.salt"
            );
        }

        public static byte[] EnsureKey(string? password = null, string? keyPath = null, string? saltPath = null)
        {
            // An empty password counts as none, so the random key file is used instead.
            if (!string.IsNullOrEmpty(password))
            {
                return DeriveKeyFromPassword(password, saltPath ?? GetDefaultSaltPath());
            }
            else
            {
                return EnsureRandomKey(keyPath ?? GetDefaultKeyPath());
            }
        }

        private static byte[] DeriveKeyFromPassword(string password, string saltPath)
        {
            // The salt must stay the same between runs. The same password with a new salt derives
            // a different key, and earlier ciphertext would no longer decrypt.
            byte[] salt = GetOrCreateSalt(saltPath);
            return Rfc2898DeriveBytes.Pbkdf2(
                Encoding.UTF8.GetBytes(password),
                salt,
                Pbkdf2Iterations,
                HashAlgorithmName.SHA256,
                KeySize
            );
        }

        private static byte[] EnsureRandomKey(string keyPath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(keyPath)!);
            // The first call writes a new key; later calls read the stored bytes back.
            if (!File.Exists(keyPath))
            {
                byte[] key = RandomNumberGenerator.GetBytes(KeySize);
                File.WriteAllBytes(keyPath, key);
                TryRestrictPermissions(keyPath);
                return key;
            }
            return File.ReadAllBytes(keyPath);
        }

        private static byte[] GetOrCreateSalt(string saltPath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(saltPath)!);
            if (File.Exists(saltPath))
            {
                byte[] salt = File.ReadAllBytes(saltPath);
                // A salt file of any other length, such as 16 bytes, is overwritten with new salt,
                // which changes the derived key.
                if (salt.Length == SaltSize)
                    return salt;
            }
            byte[] newSalt = RandomNumberGenerator.GetBytes(SaltSize);
            File.WriteAllBytes(saltPath, newSalt);
            TryRestrictPermissions(saltPath);
            return newSalt;
        }

        public static byte[] Encrypt(byte[] key, byte[] plaintext, byte[] aad, out byte[] nonce, out byte[] tag)
        {
            // Each call draws a new random 12-byte nonce, so one key never reuses a nonce except
            // by chance.
            nonce = RandomNumberGenerator.GetBytes(NonceSize);
            tag = new byte[TagSize];
            // GCM output is as long as the input; the 16-byte tag is returned separately.
            byte[] ciphertext = new byte[plaintext.Length];
            using var aesGcm = new AesGcm(key, TagSize);
            aesGcm.Encrypt(nonce, plaintext, ciphertext, tag, aad);
            return ciphertext;
        }

        public static byte[] Decrypt(byte[] key, byte[] ciphertext, byte[] nonce, byte[] tag, byte[] aad)
        {
            byte[] plaintext = new byte[ciphertext.Length];
            using var aesGcm = new AesGcm(key, TagSize);
            // A wrong key, nonce, tag or associated data makes this throw a CryptographicException
            // instead of returning plaintext.
            aesGcm.Decrypt(nonce, ciphertext, tag, plaintext, aad);
            return plaintext;
        }

        private static void TryRestrictPermissions(string path)
        {
            try
            {
                // Windows has no Unix file modes; elsewhere the file becomes owner read/write only
                // (0600).
                if (OperatingSystem.IsWindows())
                    return;
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
            catch
            {
                // Best-effort; dev workstations or restricted containers could reject chmod
            }
        }
    }
}
