/*
 * Copies backups to an SSH server over SFTP into RemotePath/PelreTo/<machine name>/, creating that
 * folder chain on demand. Each operation creates its own SftpClient through CreateClient,
 * connects, works synchronously and disposes the client, then wraps the outcome in a completed
 * Task. CreateClient picks key or password authentication and hooks host-key checking, recording
 * the fingerprint in AcceptedFingerprint when none is stored yet. TestAsync and SendAsync catch
 * failures into results, while ListAsync, FetchAsync and DeleteAsync throw straight to the caller.
 */
using Renci.SshNet;
using Renci.SshNet.Common;

namespace PelreTo.BackupLayer.Drivers;

/// <summary>
/// SSH/SFTP destination (Synology, any OpenSSH server). Authentication is either password
/// or a private key (any format Renci.SshNet understands, with optional passphrase).
///
/// TOFU host-key flow: if no fingerprint is stored yet, the first connection trusts whatever the
/// server presents; <see cref="AcceptedFingerprint"/> then holds the SHA-256 fingerprint so the
/// caller can persist it. Once stored, any change makes the connection (and the backup) fail -
/// a possible MITM is never silently trusted.
/// </summary>
public sealed class SftpDestination : IBackupDestination
{
    private readonly DestinationConfig _config;

    public SftpDestination(DestinationConfig config)
    {
        _config = config;
    }

    /// <summary>SHA-256 fingerprint of the host key accepted during the current connect (TOFU case).</summary>
    public string? AcceptedFingerprint { get; private set; }

    private string Host => _config.Get("Host") ?? "";
    /// <summary>
    /// A missing or non-numeric Port setting falls back to 22.
    /// </summary>
    private int Port => int.TryParse(_config.Get("Port"), out int p) ? p : 22;
    private string Username => _config.Get("Username") ?? "";
    /// <summary>
    /// Trailing slashes are trimmed, so "/volume1/backup/" becomes "/volume1/backup", and a lone
    /// "/" becomes empty, which FullRemotePath treats as the server root.
    /// </summary>
    private string RemoteDir => (_config.Get("RemotePath") ?? "").TrimEnd('/');

    public async Task<DestinationTestResult> TestAsync()
    {
        DestinationTestResult result = new()
        {
            Target = $"sftp://{Username}@{Host}:{Port}{RemoteDir}"
        };
        try
        {
            using SftpClient client = CreateClient();
            // Connect raises HostKeyReceived; when a stored fingerprint does not match, the key is
            // not trusted and Connect throws into one of the catch blocks.
            client.Connect();
            string folder = FullRemotePath("");
            // Empty segments are skipped while splitting, so the trailing slash that
            // FullRemotePath("") leaves does no harm.
            EnsureRemoteDirectory(client, folder);
            // Write probe proves the credentials can actually create and remove files here.
            string probe = $"{folder}/pelreto_probe_{Guid.NewGuid():N}.tmp";
            using MemoryStream probeBody = new("probe"u8.ToArray());
            client.UploadFile(probeBody, probe);
            client.DeleteFile(probe);

            result.Success = true;
            result.Message = $"Connected as {Username}. Verified write access to {folder}.";
            // Info carries the fingerprint only on first contact, when the caller has to store it
            // for later checks.
            result.Info = AcceptedFingerprint != null ? "Host key accepted: " + AcceptedFingerprint : "";
            result.Protection = ProtectionLevel.Basic;
        }
        catch (SshAuthenticationException)
        {
            result.Message = "Server rejected the credentials/key — re-check the username, password or private key.";
        }
        catch (SshConnectionException ex)
        {
            result.Message = "Could not establish SSH connection: " + ex.Message;
        }
        catch (System.Net.Sockets.SocketException ex)
        {
            result.Message = $"Cannot reach {Host}:{Port} — check the address, firewall or VPN ({ex.Message}).";
        }
        catch (Exception ex)
        {
            result.Message = ex.Message;
        }

        return await Task.FromResult(result).ConfigureAwait(false);
    }

    public async Task<DestinationSendResult> SendAsync(string localPath)
    {
        DestinationSendResult result = new();
        try
        {
            using SftpClient client = CreateClient();
            client.Connect();
            string dir = FullRemotePath("");
            // The folder is created before the upload, so the first backup from a new machine
            // still lands.
            EnsureRemoteDirectory(client, dir);

            using FileStream stream = File.OpenRead(localPath);
            client.UploadFile(stream, FullRemotePath(Path.GetFileName(localPath)));
            string metaPath = localPath + ".meta";
            // An error while uploading the sidecar fails the whole send, even though the archive
            // has already been written.
            if (File.Exists(metaPath))
            {
                using FileStream metaStream = File.OpenRead(metaPath);
                client.UploadFile(metaStream, FullRemotePath(Path.GetFileName(metaPath)));
            }

            result.Success = true;
        }
        catch (Exception ex)
        {
            result.Message = ex.Message;
        }

        return result;
    }

    public Task<List<DestinationFileInfo>> ListAsync() {
        using SftpClient client = CreateClient();
        client.Connect();
        // ToList materializes the listing before the using block disposes the client. Only regular
        // files whose names start with "PelreTo_Backup_" (case-sensitive) and do not end in
        // ".meta" are returned.
        return Task.FromResult(client
            .ListDirectory(FullRemotePath(""))
            .Where(f => f.IsRegularFile && f.Name.StartsWith("PelreTo_Backup_", StringComparison.Ordinal)
                                        && !f.Name.EndsWith(".meta", StringComparison.OrdinalIgnoreCase))
            .Select(f => new DestinationFileInfo
            {
                FileName = f.Name,
                Size = f.Length,
                LastModified = f.LastWriteTimeUtc.ToLocalTime()
            })
            .ToList());
    }

    public Task FetchAsync(string fileName, string targetPath) {
        using SftpClient client = CreateClient();
        client.Connect();
        using FileStream stream = File.Create(targetPath);
        client.DownloadFile(FullRemotePath(Path.GetFileName(fileName)), stream);
        return Task.CompletedTask;
    }

    public Task<bool> DeleteAsync(string fileName) {
        using SftpClient client = CreateClient();
        client.Connect();
        string remote = FullRemotePath(Path.GetFileName(fileName));
        // A missing archive returns false without touching any sidecar.
        if (!client.Exists(remote))
        {
            return Task.FromResult(false);
        }

        client.DeleteFile(remote);
        string metaRemote = remote + ".meta";
        // The sidecar is deleted best effort, so a failure here still reports the archive as
        // deleted.
        if (client.Exists(metaRemote))
        {
            try
            {
                client.DeleteFile(metaRemote);
            }
            catch {
                /* best effort */
            }
        }

        return Task.FromResult(true);
    }

    public string Describe() =>
        $"sftp://{Username}@{Host}:{Port}{RemoteDir}/PelreTo/{Environment.MachineName}";

    /// <summary>
    /// For example, RemotePath "/backup", machine "PC1" and name "a.zip" give
    /// "/backup/PelreTo/PC1/a.zip"; with an empty RemotePath the result is "/PelreTo/PC1/a.zip".
    /// </summary>
    private string FullRemotePath(string fileName)
    {
        // Empty fileName → the machine folder itself (used for the write probe and ListDirectory).
        return string.IsNullOrEmpty(RemoteDir)
            ? $"/PelreTo/{Environment.MachineName}/{fileName}"
            : $"{RemoteDir}/PelreTo/{Environment.MachineName}/{fileName}";
    }

    /// <summary>Creates full nested remote folders if not already present. No-op if the folder already exists.</summary>
    private static void EnsureRemoteDirectory(SftpClient client, string path)
    {
        string[] parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // An absolute path starts from "/", so its segments are joined as absolute paths; a
        // relative one starts empty.
        string current = path.StartsWith('/') ? "/" : "";
        foreach (string part in parts)
        {
            // "/backup/PelreTo/PC1/" is built up as "/backup", then "/backup/PelreTo", then
            // "/backup/PelreTo/PC1", while a relative "data/x" gives "data", then "data/x".
            current = string.IsNullOrEmpty(current) ? part : current == "/" ? "/" + part : current + "/" + part;
            if (!client.Exists(current))
            {
                try
                {
                    // Creation errors are swallowed; if the folder truly could not be made, the
                    // upload that follows fails instead.
                    client.CreateDirectory(current);
                }
                catch {
                    /* another client may have raced us to it */
                }
            }
        }
    }

    private SftpClient CreateClient()
    {
        ConnectionInfo connection;
        // Only AuthMode "Key" (any case) selects key authentication; any other value, including a
        // missing one, uses the password.
        if (string.Equals(
            _config.Get("AuthMode"), "Key", StringComparison.OrdinalIgnoreCase))
        {
            // An empty string is passed when no passphrase is configured.
            PrivateKeyFile keyFile = new(
                _config.Get("KeyFile") ?? "",
                _config.Get("KeyPassphrase") ?? "");
            connection = new ConnectionInfo(
                Host, Port, Username, new PrivateKeyAuthenticationMethod(Username, keyFile));
        }
        else
        {
            connection = new ConnectionInfo(
                Host, Port, Username,
                new PasswordAuthenticationMethod(
                    Username, _config.Get("Password") ?? ""));
        }

        SftpClient client = new(connection);
        // The stored fingerprint is read once, when the client is created, and the handler below
        // compares against that value.
        string? stored = _config.Get("HostKeyFingerprint");
        client.HostKeyReceived += (_, e) => {
            // The fingerprint is given a "SHA256:" prefix if it lacks one, so it matches the
            // stored format and the string the caller persists.
            string fp = e.FingerPrintSHA256.StartsWith("SHA256:", StringComparison.Ordinal)
                ? e.FingerPrintSHA256
                : "SHA256:" + e.FingerPrintSHA256;
            if (string.IsNullOrWhiteSpace(stored))
            {
                e.CanTrust = true; // TOFU: first contact, caller persists the fingerprint
                AcceptedFingerprint = fp;
            }
            else
            {
                // An exact ordinal comparison is used; any difference leaves CanTrust false, and
                // Connect then fails.
                e.CanTrust = string.Equals(stored, fp, StringComparison.Ordinal);
            }
        };
        return client;
    }

    public void Dispose()
    {
    }
}
