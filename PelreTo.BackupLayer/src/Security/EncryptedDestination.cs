/*
 * Wraps another destination so that content is encrypted before upload and decrypted after
 * download. Listing, deletion, description and disposal pass straight through to the inner
 * destination. Staged and temporary files are removed in finally blocks, even when the inner call
 * throws.
 */
namespace PelreTo.BackupLayer.Security;

/// <summary>
/// Decorator that encrypts artifacts with AES-256-GCM before handing them to the inner
/// destination and decrypts them again on fetch.
/// </summary>
public sealed class EncryptedDestination : IBackupDestination
{
    private readonly IBackupDestination _inner;
    private readonly string _password;

    public EncryptedDestination(IBackupDestination inner, string password)
    {
        _inner = inner;
        _password = password;
    }

    public async Task<DestinationTestResult> TestAsync()
    {
        var inner = await _inner.TestAsync().ConfigureAwait(false);
        // A failing inner test is returned unchanged, and the encryption probe is skipped.
        if (!inner.Success) return inner;
        // Round-trip a probe file to confirm the encryption pipeline works.
        var probe = Path.Combine(Path.GetTempPath(), $"mcenc_probe_{Guid.NewGuid():N}");
        var encrypted = probe + ".enc";
        try
        {
            // If encryption or decryption throws, the exception propagates after cleanup instead
            // of becoming a failed result.
            File.WriteAllText(probe, "probe");
            BackupFileEncryption.EncryptFile(probe, encrypted, _password);
            BackupFileEncryption.DecryptFile(encrypted, probe + ".dec", _password);
            inner.Message += " Encryption verified.";
        }
        finally
        {
            try { File.Delete(probe); } catch { }
            try { File.Delete(encrypted); } catch { }
            try { File.Delete(probe + ".dec"); } catch { }
        }
        return inner;
    }

    public async Task<DestinationSendResult> SendAsync(string localPath)
    {
        var stagingDir = Path.Combine(Path.GetTempPath(), $"mcsync-{Guid.NewGuid():N}");
        Directory.CreateDirectory(stagingDir);
        // The staged copy keeps the local file name, so reconcile and the mirror sweep still match
        // remote and local files by name.
        var encryptedPath = Path.Combine(stagingDir, Path.GetFileName(localPath));
        BackupFileEncryption.EncryptFile(localPath, encryptedPath, _password);
        // The .meta sidecar, if any, is encrypted alongside the artifact.
        if (File.Exists(localPath + ".meta")) BackupFileEncryption.EncryptFile(localPath + ".meta", encryptedPath + ".meta", _password);
        // Deleting the staging directory removes the encrypted artifact and its sidecar together
        // once the inner send finishes.
        try { return await _inner.SendAsync(encryptedPath).ConfigureAwait(false); }
        finally { try { Directory.Delete(stagingDir, true); } catch { } }
    }

    /// <summary>
    /// Reported sizes are those of the encrypted files, each 50 bytes larger than its plaintext.
    /// </summary>
    public Task<List<DestinationFileInfo>> ListAsync() => _inner.ListAsync();

    public async Task FetchAsync(string fileName, string targetPath)
    {
        // The encrypted download lands beside the target and is deleted whether or not decryption
        // succeeds.
        var encryptedTemp = targetPath + ".mcenc";
        await _inner.FetchAsync(fileName, encryptedTemp).ConfigureAwait(false);
        try { BackupFileEncryption.DecryptFile(encryptedTemp, targetPath, _password); }
        finally { try { File.Delete(encryptedTemp); } catch { } }
    }

    public Task<bool> DeleteAsync(string fileName) => _inner.DeleteAsync(fileName);

    public string Describe() => _inner.Describe() + " · encrypted";

    public void Dispose() => _inner.Dispose();
}
