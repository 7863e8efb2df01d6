using System.Text;
using System.Text.Json;
using System.Net.Http.Headers;
using System.Collections.Concurrent;

namespace PelreTo.BackupLayer.Drivers;

/// <summary>
/// Google Drive destination. Authorization goes through the OAuth2 device flow; the
/// refresh token the user receives is stored in the destination config and used to
/// read/write files in a "PelreTo Backups" folder (or a configured folder path).
/// Until a refresh token is stored, the destination reports that it is not connected.
/// </summary>
public sealed class GoogleDriveDestination : IBackupDestination, IDisposable
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private static readonly ConcurrentDictionary<string, (string Token, DateTime Expiry)> TokenCache = new();
    /// <summary>Parent folder used when the destination has no custom path; each machine
    /// gets its own subfolder under it.</summary>
    private const string RootFolderName = "PelreTo Backups";
    private readonly DestinationConfig _config;

    public GoogleDriveDestination(DestinationConfig config)
    {
        _config = config;
    }

    private string ClientId => _config.Get("ClientId") ?? GoogleOAuthDefaults.ClientId ?? "";
    private string ClientSecret => _config.Get("ClientSecret") ?? GoogleOAuthDefaults.ClientSecret ?? "";
    private string? RefreshToken => _config.Get("RefreshToken");

    public static bool IsAuthorized(DestinationConfig config) => !string.IsNullOrWhiteSpace(config.Get("RefreshToken"));

    /// <summary>Parses the destination's optional "which folder" setting into its
    /// chain of folder names. Accepts either a single subfolder ("Backups") or a multi-level
    /// path ("Company A/Backups/July") — both work, splits on '/', empty entries dropped.
    /// Returns false (with <paramref name="error"/> filled in) if the path is malformed.</summary>
    public static bool TryParseFolderPath(string? value, out List<string> segments, out string? error)
    {
        segments = new List<string>();
        error = null;
        if (string.IsNullOrWhiteSpace(value)) return true;

        // Outer whitespace is trimmed first and slashes second, so " /a/ " becomes "a". A value of
        // only slashes ends up empty and is rejected.
        var path = value.Trim().Trim('/');
        if (path.Length == 0) { error = "Folder path cannot be just slashes."; return false; }

        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length > 10) { error = "Folder path is too deep (max 10 levels)."; return false; }

        char[] invalid = { '"', '\\', '|', '?', '*', '<', '>', ':' };
        foreach (var part in parts)
        {
            var name = part.Trim();
            // Names made only of dots, such as "." or "..", are rejected; Trim('.') reduces them
            // to empty.
            if (name.Length == 0 || name == "." || name.Trim('.') == "") { error = $"Folder path segment '{part}' is not a valid folder name."; return false; }
            if (name.IndexOfAny(invalid) >= 0) { error = $"Folder name '{name}' contains characters Drive does not allow (\" \\ | ? * < > :)."; return false; }
            // The length is checked after trimming, so surrounding spaces don't count toward the
            // 100.
            if (name.Length > 100) { error = $"Folder name '{name}' is too long (max 100 characters)."; return false; }
            segments.Add(name);
        }
        return true;
    }

    private string? CustomFolderPath => string.IsNullOrWhiteSpace(_config.Get("FolderPath")) ? null : _config.Get("FolderPath");

    public string Describe()
    {
        if (!IsAuthorized(_config)) return "Google Drive (not connected)";
        // The shown folder mirrors EnsureFolderAsync's choice. A custom path is shown as typed,
        // not as parsed segments.
        var folder = CustomFolderPath is { Length: > 0 } path ? path.Trim().Trim('/') : $"{RootFolderName}/{Environment.MachineName}";
        return $"Google Drive — {_config.Get("UserEmail") ?? "connected account"} / {folder}";
    }

    public async Task<DestinationTestResult> TestAsync()
    {
        var result = new DestinationTestResult { Target = Describe() };
        if (!IsAuthorized(_config)) { result.Message = "Not connected yet — use 'Sign in with Google' to authorize this destination."; return result; }
        // The path is checked here so a malformed FolderPath is reported. Otherwise
        // EnsureFolderAsync would quietly fall back to the default folder.
        if (!TryParseFolderPath(CustomFolderPath, out _, out var pathError)) { result.Message = pathError!; return result; }

        try
        {
            var token = await GetAccessTokenAsync().ConfigureAwait(false);
            using var req = new HttpRequestMessage(HttpMethod.Get, GoogleOAuthDefaults.ApiBaseUrl + "/drive/v3/about?fields=user,storageQuota");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var resp = await Http.SendAsync(req).ConfigureAwait(false);
            var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                result.Message = GoogleDeviceFlow.ParseError(json, $"Google rejected the connection ({(int)resp.StatusCode}).");
                // A 401 after a successful refresh means the access token was refused. The message
                // points the user to reconnecting rather than retrying.
                if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized) result.Message += " The stored authorization was revoked — reconnect the account.";
                return result;
            }

            var doc = JsonDocument.Parse(json).RootElement;
            var quota = doc.GetProperty("storageQuota");
            // Drive returns the quota numbers as JSON strings, not numbers, so they are read with
            // GetString and parsed to long.
            var limit = quota.TryGetProperty("limit", out var lm) ? lm.GetString() : null; // null on unlimited edition accounts
            var usage = quota.GetProperty("usage").GetString();

            // Verify the backup folder can be created or found — an OAuth grant alone
            // doesn't prove the account's folder/sharing state allows a later Push.
            await EnsureFolderAsync(token).ConfigureAwait(false);

            result.Success = true;
            result.Protection = ProtectionLevel.Basic;
            // Usage is shown in decimal megabytes and the limit in decimal gigabytes. For example,
            // usage "2500000000" shows as 2,500 MB and limit "15000000000" as 15.0 GB.
            result.Message = limit != null
                ? $"Connected as {doc.GetProperty("user").GetProperty("emailAddress").GetString()}. Used {long.Parse(usage!) / 1_000_000:N0} MB of {long.Parse(limit) / 1_000_000_000.0:N1} GB."
                : $"Connected as {doc.GetProperty("user").GetProperty("emailAddress").GetString()}. Folder verified.";
            return result;
        }
        catch (Exception ex) { result.Message = ex.Message; return result; }
    }

    public async Task<DestinationSendResult> SendAsync(string localPath)
    {
        var result = new DestinationSendResult();
        if (!IsAuthorized(_config)) { result.Message = "Destination is not connected."; return result; }

        try
        {
            var token = await GetAccessTokenAsync().ConfigureAwait(false);
            var folderId = await EnsureFolderAsync(token).ConfigureAwait(false);

            await UploadFileAsync(token, folderId, localPath).ConfigureAwait(false);
            var metaPath = localPath + ".meta";
            // The sidecar is uploaded after the backup and only if it exists locally. If the
            // backup upload throws, the sidecar is never sent.
            if (File.Exists(metaPath)) await UploadFileAsync(token, folderId, metaPath).ConfigureAwait(false);

            result.Success = true;
        }
        catch (Exception ex) { result.Message = ex.Message; }
        return result;
    }

    /// <summary>Lists the backup files in the destination folder on Drive, skipping the
    /// ".meta" sidecars. Throws if the folder path is invalid or the destination is not
    /// connected.</summary>
    public async Task<List<DestinationFileInfo>> ListAsync()
    {
        if (!TryParseFolderPath(CustomFolderPath, out _, out var pathError))
            throw new InvalidOperationException(pathError!);
        var token = await GetAccessTokenAsync().ConfigureAwait(false);
        var folderId = await EnsureFolderAsync(token).ConfigureAwait(false);

        var results = new List<DestinationFileInfo>();
        string? pageToken = null;
        do
        {
            var url = $"{GoogleOAuthDefaults.ApiBaseUrl}/drive/v3/files?q={Uri.EscapeDataString("'" + folderId + "' in parents and trashed = false")}&fields=nextPageToken,files(id,name,size,modifiedTime)&pageSize=200";
            // The page token is appended unescaped, as Drive returns it.
            if (pageToken != null) url += "&pageToken=" + pageToken;

            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var resp = await Http.SendAsync(req).ConfigureAwait(false);
            var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();

            var root = JsonDocument.Parse(json).RootElement;
            foreach (var f in root.GetProperty("files").EnumerateArray())
            {
                var name = f.GetProperty("name").GetString() ?? "";
                // Only files with this prefix count as backups, so other files a user keeps in the
                // same folder are not listed.
                if (!name.StartsWith("PelreTo_Backup_", StringComparison.Ordinal)) continue;
                if (name.EndsWith(".meta", StringComparison.OrdinalIgnoreCase)) continue; // tiny sidecars, not restorable backups themselves
                results.Add(new DestinationFileInfo
                {
                    FileName = name,
                    Size = long.TryParse(f.TryGetProperty("size", out var s) ? s.GetString() : null, out var n) ? n : 0,
                    LastModified = DateTime.TryParse(f.GetProperty("modifiedTime").GetString(), out var t) ? t.ToLocalTime() : null,
                });
            }
            // Looping until Drive stops returning nextPageToken collects every page of 200, so
            // folders with more files are listed in full.
            pageToken = root.TryGetProperty("nextPageToken", out var np) ? np.GetString() : null;
        } while (pageToken != null);

        return results;
    }

    /// <summary>Downloads one backup file (fileName) to targetPath — what "Restore" does to
    /// get the remote zip back on disk before the engine reads it like any local backup.
    /// Throws if the file isn't on Drive, rather than leaving a 0-byte file at
    /// targetPath.</summary>
    public async Task FetchAsync(string fileName, string targetPath)
    {
        var token = await GetAccessTokenAsync().ConfigureAwait(false);
        var id = await FindFileIdAsync(token, fileName).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"'{fileName}' was not found on Google Drive.");

        using var req = new HttpRequestMessage(HttpMethod.Get, $"{GoogleOAuthDefaults.ApiBaseUrl}/drive/v3/files/{id}?alt=media");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        await using var stream = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
        // File.Create truncates an existing file at targetPath. It only runs after the lookup and
        // the HTTP status both succeed, so a missing remote file leaves the target untouched.
        await using var file = File.Create(targetPath);
        await stream.CopyToAsync(file).ConfigureAwait(false);
    }

    public async Task<bool> DeleteAsync(string fileName)
    {
        var token = await GetAccessTokenAsync().ConfigureAwait(false);
        var id = await FindFileIdAsync(token, fileName).ConfigureAwait(false);
        // False means the backup wasn't found; it is not an error.
        if (id == null) return false;

        using var req = new HttpRequestMessage(HttpMethod.Delete, $"{GoogleOAuthDefaults.ApiBaseUrl}/drive/v3/files/{id}");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var resp = await Http.SendAsync(req).ConfigureAwait(false);
        // The sidecar is deleted only after the backup itself is gone. A failure here throws
        // before the sidecar is touched.
        resp.EnsureSuccessStatusCode();

        var metaId = await FindFileIdAsync(token, fileName + ".meta").ConfigureAwait(false);
        if (metaId != null)
        {
            using var metaReq = new HttpRequestMessage(HttpMethod.Delete, $"{GoogleOAuthDefaults.ApiBaseUrl}/drive/v3/files/{metaId}");
            metaReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            await Http.SendAsync(metaReq).ConfigureAwait(false); // best-effort sidecar delete, its status is not checked
        }
        return true;
    }

    // ---------------- internals ----------------

    private async Task<string> GetAccessTokenAsync()
    {
        // The cache is keyed by destination id and shared by every instance, so a second instance
        // for the same destination reuses the token. A token is treated as expired two minutes
        // early so a request started just before expiry doesn't reach Google with a dead token.
        if (TokenCache.TryGetValue(_config.Id, out var cached) && cached.Expiry > DateTime.UtcNow.AddMinutes(2))
            return cached.Token;

        var refresh = RefreshToken ?? throw new InvalidOperationException("Destination is not connected.");
        var tokens = await GoogleDeviceFlow.RefreshTokenAsync(ClientId, ClientSecret, refresh).ConfigureAwait(false);
        TokenCache[_config.Id] = (tokens.AccessToken, DateTime.UtcNow.AddSeconds(tokens.ExpiresIn));
        return tokens.AccessToken;
    }

    /// <summary>Resolves the destination's folder path, creating any missing segment along
    /// the way. Default path ("") falls back to the "PelreTo Backups/{machine}"
    /// two-level structure.</summary>
    private async Task<string> EnsureFolderAsync(string token)
    {
        // An invalid or empty configured path falls through to the default "PelreTo
        // Backups/{machine}" folders, so a malformed FolderPath never fails here. TestAsync and
        // ListAsync parse the path first to report the error instead.
        if (TryParseFolderPath(CustomFolderPath, out var segments, out _) && segments.Count > 0)
        {
            // Segments are resolved one level at a time from the drive root, each under the id of
            // the one before. For "Company A/Backups/July" that is three search-or-create round
            // trips.
            var current = await FindOrCreateFolderAsync(token, segments[0], null).ConfigureAwait(false);
            foreach (var segment in segments.Skip(1))
                current = await FindOrCreateFolderAsync(token, segment, current).ConfigureAwait(false);
            return current;
        }

        var root = await FindOrCreateFolderAsync(token, RootFolderName, null).ConfigureAwait(false);
        return await FindOrCreateFolderAsync(token, Environment.MachineName, root).ConfigureAwait(false);
    }

    private async Task<string> FindOrCreateFolderAsync(string token, string name, string? parent)
    {
        // A null parent means the top level of My Drive, which the query names with the 'root'
        // alias.
        var parentClause = parent == null ? "'root' in parents" : $"'{parent}' in parents";
        var search = GoogleOAuthDefaults.ApiBaseUrl + "/drive/v3/files?q=" +
                     Uri.EscapeDataString($"name = '{EscapeQueryValue(name)}' and mimeType = 'application/vnd.google-apps.folder' and trashed = false and {parentClause}") +
                     "&fields=files(id)&pageSize=1";
        using var searchReq = new HttpRequestMessage(HttpMethod.Get, search);
        searchReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var searchResp = await Http.SendAsync(searchReq).ConfigureAwait(false);
        var searchJson = await searchResp.Content.ReadAsStringAsync().ConfigureAwait(false);
        searchResp.EnsureSuccessStatusCode();
        var files = JsonDocument.Parse(searchJson).RootElement.GetProperty("files");
        // Only the first match is used; when several folders share a name under the same parent,
        // whichever Drive returns first becomes the backup folder.
        if (files.GetArrayLength() > 0) return files[0].GetProperty("id").GetString() ?? "";

        var metadata = new Dictionary<string, object> { ["name"] = name, ["mimeType"] = "application/vnd.google-apps.folder" };
        // Without "parents", Drive creates the folder at the top level of My Drive, which matches
        // the null-parent search above.
        if (parent != null) metadata["parents"] = new[] { parent };
        using var create = new HttpRequestMessage(HttpMethod.Post, GoogleOAuthDefaults.ApiBaseUrl + "/drive/v3/files")
        {
            Content = new StringContent(JsonSerializer.Serialize(metadata), Encoding.UTF8, "application/json"),
        };
        create.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var createResp = await Http.SendAsync(create).ConfigureAwait(false);
        var createJson = await createResp.Content.ReadAsStringAsync().ConfigureAwait(false);
        createResp.EnsureSuccessStatusCode();
        return JsonDocument.Parse(createJson).RootElement.GetProperty("id").GetString() ?? "";
    }

    private async Task<string?> FindFileIdAsync(string token, string fileName)
    {
        // Every lookup resolves the folder again from scratch, so a delete costs the folder round
        // trips on top of the search. A missing folder is created even when only looking up a
        // file.
        var folderId = await EnsureFolderAsync(token).ConfigureAwait(false);
        // Folder ids are put into the query unescaped; only the file name goes through
        // EscapeQueryValue.
        var query = Uri.EscapeDataString($"name = '{EscapeQueryValue(fileName)}' and '{folderId}' in parents and trashed = false");
        using var req = new HttpRequestMessage(HttpMethod.Get, $"{GoogleOAuthDefaults.ApiBaseUrl}/drive/v3/files?q={query}&fields=files(id)&pageSize=1");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var resp = await Http.SendAsync(req).ConfigureAwait(false);
        var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();

        var files = JsonDocument.Parse(json).RootElement.GetProperty("files");
        return files.GetArrayLength() > 0 ? files[0].GetProperty("id").GetString() : null;
    }

    /// <summary>Escapes a value for use inside a quoted Drive query string literal.</summary>
    private static string EscapeQueryValue(string value) => (value ?? "").Replace("\\", "\\\\").Replace("'", "\\'");

    /// <summary>Two-step resumable upload — simple/multipart uploads have a hard size limit;
    /// this backup zip can reasonably be larger than what that path allows.</summary>
    private static async Task UploadFileAsync(string token, string folderId, string path)
    {
        // supportsAllDrives=true lets the upload target a folder that lives on a shared drive.
        var metadata = JsonSerializer.Serialize(new { name = Path.GetFileName(path), parents = new[] { folderId } });
        // The session request carries only the JSON metadata: the file's name and its single
        // parent folder.
        using var session = new HttpRequestMessage(HttpMethod.Post, GoogleOAuthDefaults.ApiBaseUrl + "/upload/drive/v3/files?uploadType=resumable&supportsAllDrives=true")
        {
            Content = new StringContent(metadata, Encoding.UTF8, "application/json"),
        };
        session.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var sessionResponse = await Http.SendAsync(session).ConfigureAwait(false);
        sessionResponse.EnsureSuccessStatusCode();
        // The first request only opens the session. The Location header holds the URL that the
        // file bytes are then sent to in a single PUT.
        var uploadUrl = sessionResponse.Headers.Location?.ToString()
            ?? throw new InvalidOperationException("Google did not return an upload session URL.");

        // The file is streamed rather than read into memory, so a large backup zip doesn't have to
        // fit in RAM. The 10-minute client timeout still limits how long the whole PUT may take.
        await using var stream = File.OpenRead(path);
        using var upload = new HttpRequestMessage(HttpMethod.Put, uploadUrl)
        {
            Content = new StreamContent(stream),
        };
        upload.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        using var uploadResponse = await Http.SendAsync(upload).ConfigureAwait(false);
        uploadResponse.EnsureSuccessStatusCode();
    }

    public void Dispose() { } // HttpClient is process-wide and shared; nothing per-instance to release
}
