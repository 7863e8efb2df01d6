using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace PelreTo.BackupLayer.Drivers;

/// <summary>
/// A local or network folder (mapped drives / UNC paths allowed). There is no portable way to do real
/// NTFS permissions for a UNC path from .NET, so this takes the pragmatic path that hospital IT actually
/// uses: take a username + password, present those credentials when connecting to the share, and write
/// into the folder under that account. IT grants that account (or its AD group) "modify" on the
/// destination folder. Without a username it falls back to whatever the agent's own account can reach.
/// </summary>
public sealed class FolderDestination : IBackupDestination, IDisposable
{
    private readonly DestinationConfig _config;
    private bool _connectionAttached;

    public FolderDestination(DestinationConfig config) => _config = config;

    private string Root => _config.Get("Path") ?? "";

    public Task<DestinationTestResult> TestAsync()
    {
        var result = new DestinationTestResult { Target = Root };
        try
        {
            if (string.IsNullOrWhiteSpace(Root)) { result.Message = "No path configured."; return Task.FromResult(result); }

            var fullRoot = Path.GetFullPath(Root);
            if (!AttachCredentials(fullRoot))
            {
                result.Message = "Could not authenticate to the share with the configured account.";
                return Task.FromResult(result);
            }
            if (!Directory.Exists(fullRoot))
            {
                try { Directory.CreateDirectory(fullRoot); }
                catch (Exception ex) { result.Message = "Folder does not exist and could not be created: " + ex.Message; return Task.FromResult(result); }
            }
            // A uniquely named throwaway file proves real write permission, which a directory
            // listing alone would not.
            var probe = Path.Combine(fullRoot, "pelreto_probe_" + Guid.NewGuid().ToString("N") + ".tmp");
            File.WriteAllText(probe, "probe");
            File.Delete(probe);
            result.Success = true;
            result.Message = "Connected and verified write access to " + fullRoot;
            // Folders marked as managed externally are reported read-only, matching DeleteAsync,
            // which refuses to remove anything from them.
            result.Protection = _config.ManagedExternally ? ProtectionLevel.External : ProtectionLevel.Basic;
        }
        catch (UnauthorizedAccessException)
        {
            // Access denial gets its own message because the usual remedy is a share permission
            // change rather than a path problem.
            result.Message = "Access denied — ask IT to grant this account 'modify' on the share/folder.";
        }
        catch (Exception ex) { result.Message = ex.Message; }
        return Task.FromResult(result);
    }

    public Task<DestinationSendResult> SendAsync(string localPath)
    {
        var result = new DestinationSendResult();
        try
        {
            var fullRoot = Path.GetFullPath(Root);
            if (!AttachCredentials(fullRoot)) { result.Message = "Could not authenticate to the share."; return Task.FromResult(result); }
            Directory.CreateDirectory(fullRoot);

            var name = Path.GetFileName(localPath);
            // Overwrite is on, so resending an archive with the same file name replaces the
            // earlier copy at the destination.
            File.Copy(localPath, Path.Combine(fullRoot, name), overwrite: true);

            // The sidecar is optional; it is copied after the archive, so a failure here leaves
            // the archive in place but reports the send as failed.
            var meta = localPath + ".meta";
            if (File.Exists(meta))
            {
                File.Copy(meta, Path.Combine(fullRoot, Path.GetFileName(meta)), overwrite: true);
            }
            result.Success = true;
        }
        catch (Exception ex) { result.Message = ex.Message; }
        return Task.FromResult(result);
    }

    public Task<List<DestinationFileInfo>> ListAsync()
    {
        // Skip the .meta sidecars; only the backup archives count.
        var fullRoot = Path.GetFullPath(Root);
        AttachCredentials(fullRoot);
        // A missing root yields an empty list instead of an exception.
        return Task.FromResult(Directory.Exists(fullRoot)
            ? Directory.GetFiles(fullRoot, "PelreTo_Backup_*.*")
                .Where(f => !f.EndsWith(".meta", StringComparison.OrdinalIgnoreCase))
                .Select(f => new FileInfo(f))
                .Select(f => new DestinationFileInfo { FileName = f.Name, Size = f.Length, LastModified = f.LastWriteTime })
                .ToList()
            : new List<DestinationFileInfo>());
    }

    public Task FetchAsync(string fileName, string targetPath)
    {
        // GetFileName strips any directory part of the requested name so the source stays inside
        // the root.
        AttachCredentials(Path.GetFullPath(Root));
        File.Copy(Path.Combine(Path.GetFullPath(Root), Path.GetFileName(fileName)), targetPath, overwrite: true);
        return Task.CompletedTask;
    }

    public Task<bool> DeleteAsync(string fileName)
    {
        if (_config.ManagedExternally) return Task.FromResult(false); // managed externally — not ours to delete

        AttachCredentials(Path.GetFullPath(Root));
        // Only the bare file name is used, keeping deletion confined to the root folder.
        var blocked = Path.Combine(Path.GetFullPath(Root), Path.GetFileName(fileName));
        if (!File.Exists(blocked)) return Task.FromResult(false);

        File.Delete(blocked);
        var meta = blocked + ".meta";
        if (File.Exists(meta))
        {
            // Failing to delete the sidecar is ignored; the archive is already gone, so the call
            // still reports success.
            try { File.Delete(meta); } catch { }
        }
        return Task.FromResult(true);
    }

    public string Describe()
    {
        var user = _config.Get("Username");
        var domain = _config.Get("Domain");
        
        // The account is shown only when a username is configured, with the domain prefixed when
        // present.
        if (string.IsNullOrWhiteSpace(user)) return Root;
        
        var account = string.IsNullOrWhiteSpace(domain) ? user : domain + "\\" + user;
        return Root + " (as " + account + ")";
    }

    // ---- credentials (share authentication) --------------------------------------------------

    private struct NETRESOURCE
    {
        public int dwScope;
        public int dwType;
        public int dwDisplayType;
        public int dwUsage;
        [MarshalAs(UnmanagedType.LPWStr)] public string lpLocalName;
        [MarshalAs(UnmanagedType.LPWStr)] public string lpRemoteName;
        [MarshalAs(UnmanagedType.LPWStr)] public string lpComment;
        [MarshalAs(UnmanagedType.LPWStr)] public string lpProvider;
    }

    private const int RESOURCETYPE_DISK = 1;

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetAddConnection2(ref NETRESOURCE lpNetResource, string lpPassword,
        string lpUsername, int dwFlags);

    /// <summary>
    /// If a username is configured, attach an authenticated connection to the UNC share with those
    /// credentials (mpr.dll, Windows). IT typically grants a dedicated backup account "modify" on this
    /// folder, distinct from whoever runs the agent — this is what makes that work.
    /// A no-op for local paths and mapped drives, and when no username is configured (the agent's own
    /// identity then has to be able to reach the folder).
    /// </summary>
    private bool AttachCredentials(string root)
    {
        var username = _config.Get("Username");
        var password = _config.Get("Password");

        // Credentials only apply to UNC paths on Windows with a username set; every other case
        // returns true and relies on the agent's own account reaching the folder.
        if (string.IsNullOrWhiteSpace(username) || !OperatingSystem.IsWindows() || !root.StartsWith("\\\\")) return true;
        // The flag is set only after a successful attach, so a failed attempt is retried on the
        // next call rather than remembered.
        if (_connectionAttached) return true;

        // The server and share parts are kept, so "\\srv\share\sub" authenticates against "\\srv\share";
        // a path of just "\\" yields an empty server and is treated as nothing to attach.
        var parts = root.TrimStart('\\').Split('\\');
        var server = parts[0];
        if (string.IsNullOrEmpty(server)) return true;
        var remote = parts.Length > 1 && parts[1].Length > 0 ? @"\\" + server + @"\" + parts[1] : @"\\" + server;

        var nr = new NETRESOURCE { dwType = RESOURCETYPE_DISK, lpRemoteName = remote };
        var user = string.IsNullOrWhiteSpace(_config.Get("Domain"))
            ? username
            : _config.Get("Domain") + "\\" + username;

        // Any nonzero return code is reported as an authentication failure; the specific code is
        // not surfaced to the caller.
        var rc = WNetAddConnection2(ref nr, password, user, 0);
        if (rc != 0) return false;

        _connectionAttached = true;
        return true;
    }

    public void Dispose() { }
}
