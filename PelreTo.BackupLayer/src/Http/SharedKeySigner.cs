using System.Security.Cryptography;
using System.Text;

namespace PelreTo.BackupLayer.Http;

/// <summary>
/// HMAC-SHA256 Shared Key signing for Azure Blob Storage REST API.
/// Implements the Azure Storage Shared Key authentication scheme.
/// Reference: https://learn.microsoft.com/en-us/rest/api/storageservices/authorize-with-shared-key
/// </summary>
internal static class SharedKeySigner
{
    public static string Sign(HttpMethod method, HttpRequestMessage request,
        string accountName, byte[] accountKey, string canonicalResource)
    {
        // 1. Content-Length
        var contentLength = "";
        // A zero or unknown length signs as empty, so an empty body and no body sign alike.
        if (request.Content?.Headers.ContentLength is { } cl && cl > 0)
            contentLength = cl.ToString();

        // 2. Canonicalized x-ms-* headers (lowercased, sorted)
        var msHeaders = request.Headers
            .Where(h => h.Key.StartsWith("x-ms-", StringComparison.OrdinalIgnoreCase))
            .Select(h => new { Key = h.Key.ToLowerInvariant(), Values = string.Join(",", h.Value) })
            .OrderBy(h => h.Key, StringComparer.Ordinal)
            .ToList();

        // Example: x-ms-blob-type:BlockBlob, x-ms-date:..., x-ms-version:... in ordinal key order,
        // one per line.
        var canonicalHeaders = string.Join("\n", msHeaders.Select(h => $"{h.Key}:{h.Values}"));

        // 3. StringToSign
        var stringToSign = string.Join("\n",
            method.Method.ToUpperInvariant(),
            "",
            "",
            contentLength,
            "",
            request.Content?.Headers?.ContentType?.MediaType ?? "",
            // Date, If-Modified-Since, If-Match, If-None-Match, If-Unmodified-Since, Range
            "", "", "", "", "", "",
            canonicalHeaders,
            canonicalResource);

        // 4. Sign with HMAC-SHA256
        using var hmac = new HMACSHA256(accountKey);
        // The base64 HMAC of the UTF-8 string goes into "SharedKey account:signature".
        var signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(stringToSign)));
        return $"SharedKey {accountName}:{signature}";
    }
}
