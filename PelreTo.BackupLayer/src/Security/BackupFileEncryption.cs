/*
 * Encrypts and decrypts whole backup files in memory with a password. Each file gets a fresh
 * random salt and nonce, and the key is derived with PBKDF2. The salt and nonce are written in
 * clear ahead of the ciphertext, so DecryptFile can rebuild the same key. IsEncrypted checks only
 * the leading marker bytes.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace PelreTo.BackupLayer.Security;

/// <summary>
/// AES-256-GCM per-file encryption used for the optional password-based destination
/// variant. Format: ["MCENC1"][salt 16][nonce 12][ciphertext][tag 16]. Key derived from
/// the password with PBKDF2-SHA256 100k.
/// </summary>
public static class BackupFileEncryption
{
    private static readonly byte[] Magic = "MCENC1"u8.ToArray();
    private const int SaltSize = 16, NonceSize = 12, KeySize = 32, TagSize = 16, Iterations = 100_000;

    public static void EncryptFile(string sourcePath, string targetPath, string password)
    {
        // The whole file is held in memory, and the ciphertext has the same length as the
        // plaintext.
        var plainBytes = File.ReadAllBytes(sourcePath);
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var key = DeriveKey(password, salt);
        using var aes = new AesGcm(key, TagSize);
        var cipherBytes = new byte[plainBytes.Length];
        var tag = new byte[TagSize];
        aes.Encrypt(nonce, plainBytes, cipherBytes, tag);

        using var output = File.Create(targetPath);
        output.Write(Magic);
        output.Write(salt);
        output.Write(nonce);
        output.Write(cipherBytes);
        output.Write(tag);
    }

    public static void DecryptFile(string sourcePath, string targetPath, string password)
    {
        using var input = File.OpenRead(sourcePath);
        var magic = new byte[Magic.Length];
        // A short first read counts as not an encrypted file, not as truncation.
        if (input.Read(magic) != Magic.Length || !magic.AsSpan().SequenceEqual(Magic))
            throw new InvalidOperationException("File is not a PelreTo encrypted backup.");

        var header = new byte[SaltSize + NonceSize];
        ReadExactly(input, header);
        var salt = header[..SaltSize];
        var nonce = header[SaltSize..];
        // Example: a 1,000-byte file, minus the 34-byte header (6 marker + 16 salt + 12 nonce) and
        // the 16-byte tag, leaves 950 cipher bytes.
        var cipherLength = (int)(input.Length - input.Position - TagSize);
        var cipherBytes = new byte[cipherLength];
        var tag = new byte[TagSize];
        ReadExactly(input, cipherBytes);
        ReadExactly(input, tag);

        var key = DeriveKey(password, salt);
        using var aes = new AesGcm(key, TagSize);
        var plainBytes = new byte[cipherLength];
        // Throws if the tag does not match, as with a wrong password, altered bytes or a
        // mismatched length. In that case targetPath is not written.
        aes.Decrypt(nonce, cipherBytes, tag, plainBytes);
        File.WriteAllBytes(targetPath, plainBytes);
    }

    public static bool IsEncrypted(string path)
    {
        try
        {
            using var input = File.OpenRead(path);
            var magic = new byte[Magic.Length];
            // False for files shorter than the marker and for any file that cannot be opened.
            return input.Read(magic) == Magic.Length && magic.AsSpan().SequenceEqual(Magic);
        }
        catch { return false; }
    }

    private static byte[] DeriveKey(string password, byte[] salt)
        => Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, KeySize);

    private static void ReadExactly(FileStream stream, byte[] buffer)
    {
        var offset = 0;
        while (offset < buffer.Length)
        {
            // Loops because a single Read may return fewer bytes than asked. Zero means the file
            // ended early.
            var read = stream.Read(buffer, offset, buffer.Length - offset);
            if (read == 0) throw new EndOfStreamException("Encrypted backup file is truncated.");
            offset += read;
        }
    }
}
