/*
 * Talks to one Azure Blob Storage container over REST, with every request signed by Shared Key.
 * Each public operation ends in SendForResponseAsync. It builds the URL from BuildPath and the
 * sorted query, adds the x-ms headers and gets the signature from SharedKeySigner. BuildPath and
 * BuildCanonicalResource both start from _baseUri's path, so the requested URL and the signed
 * resource stay in step. Any non-success status becomes an AzureBlobRestException through
 * ThrowAzureAsync. SendForStringAsync reads the body as text. ListBlobsAsync repeats the call page
 * by page until the listing returns no marker.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Xml.Linq;

namespace PelreTo.BackupLayer.Http;

/// <summary>
/// Azure Blob Storage client via HTTP/REST with Shared Key signing.
/// All methods make single HTTP calls with no hidden retries.
/// </summary>
public sealed class AzureBlobRestClient
{
    private readonly string _accountName;
    /// <summary>
    /// Holds the decoded key bytes, which SharedKeySigner uses directly as the HMAC key.
    /// </summary>
    private readonly byte[] _accountKey;
    /// <summary>
    /// Ends with the escaped container name, and its AbsolutePath is the prefix of every request
    /// path and signed resource.
    /// </summary>
    private readonly Uri _baseUri;
    private const string ApiVersion = "2021-08-06";

    /// <summary>
    /// One shared HttpClient for all instances, so sockets are reused; the 10-minute timeout covers
    /// each request until its response headers arrive, including whole-file uploads, and no retry
    /// wraps it.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>
    /// Keys match case-insensitively and a later duplicate overwrites an earlier one. Entries with
    /// no '=' or an empty key are skipped.
    /// </summary>
    public AzureBlobRestClient(string connectionString, string containerName)
    {
        // Parse connection string
        string? accountName = null, accountKey = null, blobEndpoint = null;
        foreach (var part in connectionString.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var idx = part.IndexOf('=');
            if (idx <= 0) continue;
            var key = part[..idx].ToLowerInvariant();
            // Everything after the first '=' is kept, so base64 padding survives:
            // "AccountKey=abc==" yields "abc==".
            var val = part[(idx + 1)..];
            if (key == "accountname") accountName = val;
            else if (key == "accountkey") accountKey = val;
            else if (key == "blobendpoint") blobEndpoint = val;
        }
        if (string.IsNullOrEmpty(accountName) || string.IsNullOrEmpty(accountKey))
            throw new InvalidOperationException("The connection string must contain AccountName and AccountKey.");
        _accountName = accountName;
        // Throws FormatException when the key is not valid base64.
        _accountKey = Convert.FromBase64String(accountKey);
        // Trailing slashes are trimmed so the container path is not joined with a double slash.
        var endpoint = string.IsNullOrWhiteSpace(blobEndpoint)
            ? $"https://{accountName}.blob.core.windows.net"
            : blobEndpoint.TrimEnd('/');
        _baseUri = new Uri($"{endpoint}/{Uri.EscapeDataString(containerName)}");
    }

    /// <summary>
    /// Does no validation and always targets the public blob endpoint for the account.
    /// </summary>
    public AzureBlobRestClient(string accountName, string accountKey, string containerName)
    {
        _accountName = accountName;
        _accountKey = Convert.FromBase64String(accountKey);
        _baseUri = new Uri($"https://{accountName}.blob.core.windows.net/{Uri.EscapeDataString(containerName)}");
    }

    public async Task CreateContainerIfNotExistsAsync()
    {
        try
        {
            // Only a 409 is swallowed; any other failure propagates.
            await SendForStringAsync(HttpMethod.Put, "", [("restype", "container")]).ConfigureAwait(false);
        }
        catch (AzureBlobRestException ex) when (ex.Status == 409) { /* container already exists */ }
    }

    public async Task PutBlobAsync(string blobName, string filePath)
    {
        await using var stream = File.OpenRead(filePath);
        // The signer reads Content-Length from the content headers, which for this seekable file
        // stream comes from the file's length.
        await SendForStringAsync(HttpMethod.Put, blobName, null, new StreamContent(stream)).ConfigureAwait(false);
    }

    public async Task PutBlobTextAsync(string blobName, byte[] bytes)
    {
        // An empty array gives length 0, which the signer writes as an empty Content-Length field.
        using var content = new ByteArrayContent(bytes);
        await SendForStringAsync(HttpMethod.Put, blobName, null, content).ConfigureAwait(false);
    }

    public async Task GetBlobAsync(string blobName, string targetPath)
    {
        // The response is read from its headers onward, so the body is streamed into the file
        // rather than buffered; File.Create truncates an existing target.
        using var response = await SendForResponseAsync(HttpMethod.Get, blobName).ConfigureAwait(false);
        await using var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        await using var target = File.Create(targetPath);
        await source.CopyToAsync(target).ConfigureAwait(false);
    }

    public async Task<bool> DeleteBlobIfExistsAsync(string blobName)
    {
        try
        {
            // Success returns true, 404 returns false, and any other status throws.
            using var _ = await SendForResponseAsync(HttpMethod.Delete, blobName).ConfigureAwait(false);
            return true;
        }
        catch (AzureBlobRestException ex) when (ex.Status == 404) { return false; }
    }

    public async Task<List<BlobInfo>> ListBlobsAsync(string prefix)
    {
        var query = new List<(string Key, string Value)>
        {
            ("comp", "list"), ("prefix", prefix), ("restype", "container")
        };
        var files = new List<BlobInfo>();
        string? marker = null;
        do
        {
            // Copying the base query keeps it at three entries, so each page adds only its own
            // marker.
            var queryWithMarker = new List<(string Key, string Value)>(query);
            if (marker is not null) queryWithMarker.Add(("marker", marker));
            var xmlString = await SendForStringAsync(HttpMethod.Get, "", queryWithMarker).ConfigureAwait(false);
            var xml = System.Xml.Linq.XDocument.Parse(xmlString);
            // The namespace is taken from the root, so the element lookups work with or without a
            // default namespace.
            var ns = xml.Root?.Name.NamespaceName ?? "";
            foreach (var blob in xml.Root!.Descendants(XName.Get("Blob", ns)))
            {
                var props = blob.Element(XName.Get("Properties", ns));
                files.Add(new BlobInfo
                {
                    Name = (string)blob.Element(XName.Get("Name", ns))!,
                    Size = (long?)props?.Element(XName.Get("Content-Length", ns)) ?? 0,
                    LastModifiedUtc = DateTime.Parse(
                        (string?)props?.Element(XName.Get("Last-Modified", ns)) ?? "1970-01-01T00:00:00Z",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal)
                });
            }
            // A missing or empty NextMarker ends the loop.
            marker = (string?)xml.Root.Element(XName.Get("NextMarker", ns));
        } while (!string.IsNullOrEmpty(marker));
        return files;
    }

    public async Task<bool> HasImmutableStorageWithVersioningAsync()
    {
        try
        {
            using var response = await SendForResponseAsync(HttpMethod.Get, "", [("restype", "container")]).ConfigureAwait(false);
            // Check response headers for immutable storage indicator
            var immutable = response.Headers.FirstOrDefault(h =>
                h.Key.Equals("x-ms-immutable-storage-with-versioning-enabled", StringComparison.OrdinalIgnoreCase));
            return immutable.Value?.FirstOrDefault()?.Equals("true", StringComparison.OrdinalIgnoreCase) == true;
        }
        catch { return false; }
    }

    private async Task<string> SendForStringAsync(HttpMethod method, string blobName,
        List<(string Key, string Value)>? query = null, HttpContent? content = null)
    {
        using var response = await SendForResponseAsync(method, blobName, query, content).ConfigureAwait(false);
        return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
    }

    private async Task<HttpResponseMessage> SendForResponseAsync(HttpMethod method, string blobName,
        List<(string Key, string Value)>? query = null, HttpContent? content = null)
    {
        // Any "restype" key marks the request as a container operation.
        var isContainerOperation = query?.Count > 0 && query.Any(q => q.Key == "restype");
        // Query pairs are sorted by key ordinally and escaped once for the URL; the signed
        // resource decodes them again.
        var canonicalQuery = query is null || query.Count == 0 ? ""
            : string.Join("&", query.OrderBy(q => q.Key, StringComparer.Ordinal)
                .Select(q => $"{Uri.EscapeDataString(q.Key)}={Uri.EscapeDataString(q.Value)}"));
        var relativePath = BuildPath(blobName);
        // BuildPath already starts with the base path (container), so only the authority goes in front.
        var url = new Uri(_baseUri.GetLeftPart(UriPartial.Authority) + relativePath + (canonicalQuery.Length > 0 ? "?" + canonicalQuery : ""));
        using var request = new HttpRequestMessage(method, url);
        // The "R" format gives an RFC 1123 date. Because the signer includes every x-ms-* header,
        // this timestamp and the version are part of the signature.
        request.Headers.TryAddWithoutValidation("x-ms-date", DateTime.UtcNow.ToString("R"));
        request.Headers.TryAddWithoutValidation("x-ms-version", ApiVersion);
        request.Headers.TryAddWithoutValidation("x-ms-blob-type", "BlockBlob");
        // Content must be attached before signing, so its length and media type go into the string
        // to sign.
        if (content is not null) request.Content = content;
        var canonicalResource = BuildCanonicalResource(blobName, isContainerOperation, canonicalQuery);
        var auth = SharedKeySigner.Sign(method, request, _accountName, _accountKey, canonicalResource);
        request.Headers.TryAddWithoutValidation("Authorization", auth);
        // The shared 10-minute timeout runs only until the response headers arrive.
        var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // ThrowAzureAsync always throws, so only successful responses reach the caller, who
            // disposes them.
            await ThrowAzureAsync(response).ConfigureAwait(false);
        }
        return response;
    }

    /// <summary>
    /// Empty segments are dropped and each segment is escaped. With container "backups", "daily//a
    /// b.zip" gives "/backups/daily/a%20b.zip", and an empty name gives just "/backups".
    /// </summary>
    private string BuildPath(string blobName)
    {
        var basePath = _baseUri.AbsolutePath.TrimEnd('/');
        var encoded = string.Join("/", blobName.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(Uri.EscapeDataString));
        return basePath + (encoded.Length > 0 ? "/" + encoded : "");
    }

    /// <summary>
    /// Example: account "acct", container "backups" and a list query give
    /// "/acct/backups\ncomp:list\nprefix:a b\nrestype:container". The lines come out in the query's
    /// ordinal key order.
    /// </summary>
    private string BuildCanonicalResource(string blobName, bool isContainerOperation, string canonicalQuery)
    {
        var basePath = _baseUri.AbsolutePath.TrimEnd('/');
        var encoded = string.Join("/", blobName.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(Uri.EscapeDataString));
        var pathWithBlob = basePath + (encoded.Length > 0 ? "/" + encoded : "");
        var result = "/" + _accountName + pathWithBlob;
        if (!string.IsNullOrEmpty(canonicalQuery))
            // Shared Key wants one "name:value" line per parameter, lower-case names, decoded values.
            result += "\n" + string.Join("\n", canonicalQuery.Split('&').Select(pair => pair.Split('=', 2))
                .Select(kv => Uri.UnescapeDataString(kv[0]).ToLowerInvariant() + ":" + Uri.UnescapeDataString(kv[1])));
        return result;
    }

    private static async Task ThrowAzureAsync(HttpResponseMessage response)
    {
        var xml = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        var message = $"Azure Blob error {(int)response.StatusCode}";
        try
        {
            var doc = System.Xml.Linq.XDocument.Parse(xml);
            // Matching on the local name finds Message whatever namespace the error body uses; a
            // body that fails to parse leaves the status-only message.
            var messageElement = doc.Root?.Descendants().FirstOrDefault(e => e.Name.LocalName == "Message");
            if (messageElement is not null) message = (string)messageElement;
        }
        catch { }
        // An empty Message element falls back to the status-only text.
        throw new AzureBlobRestException((int)response.StatusCode, string.IsNullOrWhiteSpace(message) ? $"Azure Blob error {(int)response.StatusCode}" : message);
    }

    public sealed class BlobInfo
    {
        public string Name { get; set; } = "";
        public long Size { get; set; }
        public DateTime LastModifiedUtc { get; set; }
    }
}
