/*
 * Turns a credential string into a prefixed Base64 form for storage and back again. On Windows the
 * value is protected with machine-scoped DPAPI. Elsewhere it uses AES with a key and IV kept in a
 * file under the app data folder, created on first use. Unprotect chooses the method from the
 * prefix, returns values with no known prefix unchanged, and turns any failure into an empty
 * string.
 */
using System.Security.Cryptography;
using System.Text;
using PelreTo.DatabaseLayer.Helpers;

namespace PelreTo.BackupLayer.Security;

/// <summary>
/// Protects destination credentials at rest inside the destinations config file.
/// On Windows: DPAPI scoped to the local machine. Elsewhere: AES-256 with a
/// per-machine key stored in the application data folder.
/// </summary>
public static class SecretProtector
{
    private const string DpapiPrefix = "dpapi:";
    private const string AesPrefix = "aes:";

    public static string Protect(string plainText)
    {
        // Null or empty input yields an empty string, and no key file is touched.
        if (string.IsNullOrEmpty(plainText)) return "";
        // Store only English letters, digits and standard symbols — reject anything else.
        if (plainText.Any(c => c < 0x20 || c > 0x7E))
            throw new ArgumentException("Password contains unsupported characters. Use English letters, digits, and standard symbols only.", nameof(plainText));
        // Example: "Ab1!" passes, while a tab (0x09) or "é" (0xE9) throws before anything is
        // encrypted.
        if (OperatingSystem.IsWindows())
        {
            var cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText), null, DataProtectionScope.LocalMachine);
            return DpapiPrefix + Convert.ToBase64String(cipher);
        }
        var (key, iv) = GetOrCreateKey();
        using var aes = Aes.Create();
        // Aes.Create defaults to CBC with PKCS7 padding, so the ciphertext is padded to a multiple
        // of 16 bytes.
        aes.Key = key; aes.IV = iv;
        using var enc = aes.CreateEncryptor();
        var bytes = Encoding.UTF8.GetBytes(plainText);
        var encrypted = enc.TransformFinalBlock(bytes, 0, bytes.Length);
        return AesPrefix + Convert.ToBase64String(encrypted);
    }

    public static string Unprotect(string value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        try
        {
            if (value.StartsWith(DpapiPrefix, StringComparison.Ordinal))
            {
                // A DPAPI value read on another operating system yields an empty string.
                if (!OperatingSystem.IsWindows()) return "";
                var raw = Convert.FromBase64String(value[DpapiPrefix.Length..]);
                var bytes = ProtectedData.Unprotect(raw, null, DataProtectionScope.LocalMachine);
                return Encoding.UTF8.GetString(bytes);
            }
            if (value.StartsWith(AesPrefix, StringComparison.Ordinal))
            {
                // Uses the same key file as Protect, so values decrypt only with the key that was
                // in place when they were stored.
                var (key, iv) = GetOrCreateKey();
                using var aes = Aes.Create();
                aes.Key = key; aes.IV = iv;
                using var dec = aes.CreateDecryptor();
                var cipher = Convert.FromBase64String(value[AesPrefix.Length..]);
                var plain = dec.TransformFinalBlock(cipher, 0, cipher.Length);
                return Encoding.UTF8.GetString(plain);
            }
            // Legacy plaintext is returned as stored.
            return value;
        }
        catch { return ""; }
    }

    private static (byte[] Key, byte[] Iv) GetOrCreateKey()
    {
        var path = Path.Combine(Database.GetAppDataFolder(), "backup-destinations.key");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (File.Exists(path))
        {
            try
            {
                // The file holds 48 bytes in Base64: 32 key bytes followed by 16 IV bytes.
                var all = Convert.FromBase64String(File.ReadAllText(path).Trim());
                if (all.Length == 32 + 16) return (all[..32], all[32..]);
            }
            catch { }
        }
        // A missing, unreadable or wrong-length key file is replaced with a new random one. After
        // that, values protected with the old key unprotect to an empty string.
        var key = RandomNumberGenerator.GetBytes(32);
        var iv = RandomNumberGenerator.GetBytes(16);
        File.WriteAllText(path, Convert.ToBase64String(key.Concat(iv).ToArray()));
        return (key, iv);
    }
}
