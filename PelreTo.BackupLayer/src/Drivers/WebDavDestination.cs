/*
 * Stores backups on a WebDAV server under Url/PelreTo/<machine name>/ using plain HTTP verbs over
 * one HttpClient, which the instance owns and releases in Dispose. AddAuth attaches Basic
 * credentials to each request when a username is configured. SendAsync first makes sure both
 * folder levels exist by pairing PROPFIND with MKCOL, then PUTs the archive and its optional .meta
 * sidecar. ListAsync runs a depth-1 PROPFIND and takes names from href elements, FetchAsync
 * streams a GET to disk, and DeleteAsync removes the archive before trying the sidecar. TestAsync
 * and SendAsync report failures as messages, while the other operations let exceptions propagate.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;

namespace PelreTo.BackupLayer.Drivers;

/// <summary>
/// Generic WebDAV destination — Nextcloud, ownCloud, or any WebDAV share. Layout under the configured
/// root (e.g. .../remote.php/dav/files/USER/):
///
///     PelreTo/&lt;PC&gt;/PelreTo_Backup_*.zip
/// </summary>
public sealed partial class WebDavDestination : IBackupDestination
{
    private readonly DestinationConfig _config;
    private readonly HttpClient _client;

    public WebDavDestination(DestinationConfig config)
    {
        _config = config;
        HttpClientHandler handler = new();
        // When AllowInsecure is "true" (any case), the handler accepts any server certificate for
        // every request this client makes.
        if (string.Equals(config.Get("AllowInsecure"), "true",
                          StringComparison.OrdinalIgnoreCase))
        {
            handler.ServerCertificateCustomValidationCallback =
                HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
        }

        // The ten-minute timeout covers each whole request, including large archive uploads; a
        // download is timed until its response headers arrive.
        _client = new (handler)
        {
            Timeout = TimeSpan.FromMinutes(10)
        };
    }

    private string BaseUrl => (_config.Get("Url") ?? "").TrimEnd('/');

    public async Task<DestinationTestResult> TestAsync()
    {
        DestinationTestResult result = new()
        {
            Target = Describe()
        };
        try {
            // OPTIONS on the machine folder is the first request; a 401 or 404 gets its own
            // message, and any other status moves on to folder creation and the write probe.
            HttpRequestMessage request = new(HttpMethod.Options, FolderUrl(""));
            AddAuth(request);
            using HttpResponseMessage response = await _client.SendAsync(request).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                result.Message = "Wrong username/password — verify the credentials (Nextcloud: use an App password).";
                return result;
            }

            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                result.Message = "URL not found — check the address (Nextcloud: https://server/remote.php/dav/files/USER/).";
                return result;
            }

            // Write probe, same contract as S3: prove we can both create and remove. The folder is
            // created first, as SendAsync does, so the probe also works on a fresh server.
            await EnsureFolderAsync().ConfigureAwait(false);
            // The GUID makes each probe name unique inside the machine folder.
            string probeUrl = FileUrl($"pelreto_probe_{Guid.NewGuid():N}.tmp");
            HttpRequestMessage put = new(HttpMethod.Put, probeUrl)
            {
                Content = new StringContent("probe")
            };
            AddAuth(put);
            using (HttpResponseMessage putResponse = await _client.SendAsync(put).ConfigureAwait(false))
            {
                // A failed PUT reports the numeric status, for example 403, and stops before any
                // delete.
                if (!putResponse.IsSuccessStatusCode)
                {
                    result.Message =
                        $"Connected, but writing a test file failed ({(int)putResponse.StatusCode}). Check write permission.";
                    return result;
                }
            }

            HttpRequestMessage del = new(HttpMethod.Delete, probeUrl);
            AddAuth(del);
            await _client.SendAsync(del).ConfigureAwait(false);

            result.Success = true;
            result.Message = "Connected and verified write access.";
            result.Protection = ProtectionLevel.Basic;
        }
        catch (HttpRequestException ex)
        {
            // EnsureSuccessStatusCode also throws HttpRequestException, so a failed MKCOL during
            // EnsureFolderAsync is reported through this message too.
            result.Message = "Cannot reach the server: " + ex.Message + " — check the URL, certificate and network.";
        }
        catch (Exception ex)
        {
            result.Message = ex.Message;
        }

        return result;
    }

    public async Task<DestinationSendResult> SendAsync(string localPath)
    {
        DestinationSendResult result = new();
        try
        {
            // Folders come first because a PUT into a collection that does not exist cannot
            // succeed on WebDAV.
            await EnsureFolderAsync().ConfigureAwait(false);
            await PutFileAsync(localPath).ConfigureAwait(false);
            string metaPath = localPath + ".meta";
            if (File.Exists(metaPath))
            {
                // The sidecar is sent only after the archive PUT succeeds; any failure in either
                // PUT throws into the catch below.
                await PutFileAsync(metaPath).ConfigureAwait(false);
            }

            result.Success = true;
        }
        catch (Exception ex)
        {
            result.Message = ex.Message;
        }

        return result;
    }

    public async Task<List<DestinationFileInfo>> ListAsync()
    {
        // Depth 1 returns the folder itself plus its direct children; the folder's own entry ends
        // with the machine name, so the name filter drops it.
        string xml = await PropfindAsync(FolderUrl("")).ConfigureAwait(false);
        // Minimal WebDAV multistatus parse — only href names matter here.
        List<DestinationFileInfo> files = new();
        foreach (Match m in HrefRegex().Matches(xml))
        {
            // For example, the href "/dav/files/u/PelreTo/PC1/PelreTo_Backup_x.zip" is unescaped,
            // trimmed of any trailing slash, and reduced to its last segment
            // "PelreTo_Backup_x.zip".
            string name = Uri.UnescapeDataString(m.Groups[1].Value).TrimEnd('/').Split('/').LastOrDefault() ?? "";
            if (name.StartsWith("PelreTo_Backup_", StringComparison.Ordinal)
                && !name.EndsWith(".meta", StringComparison.OrdinalIgnoreCase))
            {
                // Only the href is parsed, so Size and LastModified keep their default values.
                files.Add(new DestinationFileInfo
                {
                    FileName = name
                });
            }
        }

        return files;
    }

    public async Task FetchAsync(string fileName, string targetPath)
    {
        HttpRequestMessage request = new(HttpMethod.Get, FileUrl(Path.GetFileName(fileName)));
        AddAuth(request);
        using HttpResponseMessage response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        await using FileStream file = File.Create(targetPath);
        await stream.CopyToAsync(file).ConfigureAwait(false);
    }

    public async Task<bool> DeleteAsync(string fileName)
    {
        HttpRequestMessage request = new(HttpMethod.Delete, FileUrl(Path.GetFileName(fileName)));
        AddAuth(request);
        using HttpResponseMessage response = await _client.SendAsync(request).ConfigureAwait(false);
        // Any non-success status returns false and leaves the sidecar untouched.
        if (!response.IsSuccessStatusCode)
        {
            return false;
        }

        // The sidecar URL is the archive URL plus ".meta"; its response is not checked.
        HttpRequestMessage metaRequest = new(HttpMethod.Delete, FileUrl(Path.GetFileName(fileName)) + ".meta");
        AddAuth(metaRequest);
        await _client.SendAsync(metaRequest).ConfigureAwait(false); // best effort
        return true;
    }

    public string Describe() => BaseUrl + "/PelreTo/" + Environment.MachineName;

    private async Task PutFileAsync(string path)
    {
        // The file stays open until the response arrives, because StreamContent reads from it
        // while the request is being sent.
        await using FileStream stream = File.OpenRead(path);
        HttpRequestMessage request = new(HttpMethod.Put, FileUrl(Path.GetFileName(path)))
        {
            Content = new StreamContent(stream)
        };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        AddAuth(request);
        using HttpResponseMessage response = await _client.SendAsync(request).ConfigureAwait(false);
        // A non-2xx status throws here, and SendAsync catches it into its result.
        response.EnsureSuccessStatusCode();
    }

    /// <summary>Creates root/PelreTo/&lt;PC&gt; step by step (PROPFIND → MKCOL only when missing).</summary>
    private async Task EnsureFolderAsync()
    {
        // The parent collection is created first, because MKCOL only creates one level and fails
        // when an intermediate collection is missing.
        await MkcolIfMissingAsync(BaseUrl + "/PelreTo").ConfigureAwait(false);
        await MkcolIfMissingAsync(BaseUrl + "/PelreTo/" + Environment.MachineName).ConfigureAwait(false);
    }

    private async Task MkcolIfMissingAsync(string url)
    {
        HttpRequestMessage find = new(new("PROPFIND"), url);
        // Depth 0 asks about the collection itself only, not its contents.
        find.Headers.TryAddWithoutValidation("Depth", "0");
        AddAuth(find);
        using HttpResponseMessage response = await _client.SendAsync(find).ConfigureAwait(false);
        // Only a 404 triggers MKCOL; other statuses are left for later requests to surface.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            HttpRequestMessage mkcol = new(new("MKCOL"), url);
            AddAuth(mkcol);
            using HttpResponseMessage mkResponse = await _client.SendAsync(mkcol).ConfigureAwait(false);
            mkResponse.EnsureSuccessStatusCode();
        }
    }

    private async Task<string> PropfindAsync(string url)
    {
        HttpRequestMessage request = new(new("PROPFIND"), url);
        request.Headers.TryAddWithoutValidation("Depth", "1");
        AddAuth(request);
        using HttpResponseMessage response = await _client.SendAsync(request).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
    }

    private string FolderUrl(string fileName) => $"{BaseUrl}/PelreTo/{Environment.MachineName}/{fileName}";

    // "PelreTo/<PC>/<fileName>". Empty fileName → the machine folder itself.
    private string FileUrl(string fileName) => FolderUrl(fileName);

    private void AddAuth(HttpRequestMessage request)
    {
        string? user = _config.Get("Username");
        string? pass = _config.Get("Password");
        // Without a username no header is sent; a missing password joins as empty text, so user
        // "u" alone encodes "u:".
        if (!string.IsNullOrEmpty(user))
        {
            request.Headers.Authorization =
                new ("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + pass)));
        }
    }

    /// <summary>
    /// Matches href elements with or without a namespace prefix, such as "d:href" or "D:href", and
    /// lazily captures the text inside each one.
    /// </summary>
    [GeneratedRegex("<(?:\\w+:)?href>(.*?)</(?:\\w+:)?href>", RegexOptions.IgnoreCase)]
    private static partial Regex HrefRegex();

    /// <summary>
    /// Disposing the client also releases the handler created in the constructor.
    /// </summary>
    public void Dispose() => _client.Dispose();
}
