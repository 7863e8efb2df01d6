/*
 * Stores backups as objects in an S3-compatible bucket, each key being
 * DestinationRegistry.RemotePrefix followed by the bare local file name. Every public operation
 * builds a fresh S3RestClient from the config through CreateClient, so the instance keeps no
 * connection state beyond the config. SendAsync uploads the archive and then its optional .meta
 * sidecar. ListAsync pages through the prefix and hides sidecars, while FetchAsync and DeleteAsync
 * rebuild the same key from a file name. TestAsync and SendAsync turn failures into result
 * messages; ListAsync, FetchAsync and DeleteAsync let exceptions reach the caller.
 */
using PelreTo.BackupLayer.Http;

namespace PelreTo.BackupLayer.Drivers;

/// <summary>
/// Amazon S3 (and S3-compatible: MinIO, Ceph, DigitalOcean Spaces, ...) destination. Object keys are
/// scoped under <see cref="DestinationRegistry.RemotePrefix"/>.
/// </summary>
public sealed class S3Destination : IBackupDestination
{
    private readonly DestinationConfig _config;

    public S3Destination(DestinationConfig config)
    {
        _config = config;
    }

    /// <summary>
    /// These accessors read the config on every use, and a missing key becomes an empty string
    /// rather than null.
    /// </summary>
    private string Bucket => _config.Get("Bucket") ?? "";
    private string Endpoint => (_config.Get("Endpoint") ?? "").Trim();
    private string AccessKey => _config.Get("AccessKey") ?? "";

    public async Task<DestinationTestResult> TestAsync()
    {
        DestinationTestResult result = new()
        {
            Target = Describe()
        };
        try
        {
            S3RestClient client = CreateClient();

            // Listing at most one key under the prefix checks read and list access before any
            // write is attempted.
            await client.ListObjectsV2Async(DestinationRegistry.RemotePrefix, maxKeys: 1).ConfigureAwait(false);

            // The GUID in "N" format is 32 hex digits without hyphens, so each test writes a
            // distinct key under the same prefix that real backups use.
            string probeKey =
                $"{DestinationRegistry.RemotePrefix}pelreto_probe_{Guid.NewGuid():N}.tmp";
            await client.PutObjectAsync(probeKey, new byte[] {
                1
            }, "application/octet-stream").ConfigureAwait(false);
            // The probe is removed at once; if this delete throws, the catch blocks report the
            // test as failed.
            await client.DeleteObjectAsync(probeKey).ConfigureAwait(false);

            result.Success = true;
            result.Message = $"Connected. Bucket {Bucket} is reachable and writable (probe object created and deleted).";
            // Only reachability and write access are checked, so the test reports Basic
            // protection.
            result.Protection = ProtectionLevel.Basic;
        }
        catch (S3RestException ex)
        {
            // A 403 gets a fixed hint; any other S3 error shows its error code, or "S3 error" when
            // there is none, followed by the message, just as S3Friendly does.
            result.Message =
                ex.StatusCode == System.Net.HttpStatusCode.Forbidden
                    ? "Access denied — the keys lack permission on this bucket, or the bucket/region is wrong."
                    : $"{ex.ErrorCode ?? "S3 error"}: {ex.Message}";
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
            S3RestClient client = CreateClient();
            // The archive goes first; if its upload throws, the sidecar is never sent.
            await PutFileAsync(client, localPath).ConfigureAwait(false);

            string metaPath = localPath + ".meta";
            if (File.Exists(metaPath))
            {
                await PutFileAsync(client, metaPath).ConfigureAwait(false);
            }

            result.Success = true;
        }
        catch (Exception ex)
        {
            result.Message = ex is S3RestException s3 ? S3Friendly(s3) : ex.Message;
        }

        return result;
    }

    private Task PutFileAsync(S3RestClient client, string path)
    {
        // Only the file name is kept, so a local path ending in "a.zip" maps to the key
        // RemotePrefix + "a.zip" whatever directory it came from.
        string name = Path.GetFileName(path);
        return client.PutObjectAsync(DestinationRegistry.RemotePrefix + name, path);
    }

    private static string S3Friendly(S3RestException ex)
    {
        // Emit a friendly error for 403 specifically.
        return ex.StatusCode == System.Net.HttpStatusCode.Forbidden
            ? "Access denied — the keys lack permission on this bucket, or the bucket/region is wrong."
            : $"{ex.ErrorCode ?? "S3 error"}: {ex.Message}";
    }

    public async Task<List<DestinationFileInfo>> ListAsync()
    {
        S3RestClient client = CreateClient();
        List<DestinationFileInfo> files = new();
        string? token = null;
        do
        {
            List<S3RestClient.S3ObjectInfo> page = await client
                .ListObjectsV2Async(DestinationRegistry.RemotePrefix, continuationToken: token)
                .ConfigureAwait(false);

            // Sidecar keys are dropped, and slicing off the prefix length turns the key
            // RemotePrefix + "b.zip" back into "b.zip", the same name FetchAsync and DeleteAsync
            // expect.
            files.AddRange(page
                .Where(o => !o.Key.EndsWith(".meta", StringComparison.OrdinalIgnoreCase))
                .Select(o => new DestinationFileInfo
                {
                    FileName =
                        o.Key[DestinationRegistry.RemotePrefix.Length..],
                    Size = o.Size,
                    LastModified = o.LastModifiedUtc.ToLocalTime()
                }));

            // The client exposes the truncation state of its last list call, so pages are read one
            // after another on the same client until no continuation token is left.
            token = client.IsTruncated ? client.NextContinuationToken : null;
        }
        while (token is not null);

        return files;
    }

    public async Task FetchAsync(string fileName, string targetPath)
    {
        S3RestClient client = CreateClient();
        // Stripping any directory means a caller may pass either a bare name or a full path and
        // still reach the same key.
        string name = Path.GetFileName(fileName);
        await client.GetObjectAsync(DestinationRegistry.RemotePrefix + name, targetPath).ConfigureAwait(false);
    }

    public async Task<bool> DeleteAsync(string fileName)
    {
        S3RestClient client = CreateClient();
        string name = Path.GetFileName(fileName);
        string key = DestinationRegistry.RemotePrefix + name;
        // An exception from deleting the archive propagates; only the sidecar delete below is
        // swallowed.
        await client.DeleteObjectAsync(key).ConfigureAwait(false);
        try
        {
            // The sidecar may not exist, so any error here is ignored and does not change the
            // result.
            await client.DeleteObjectAsync(key + ".meta").ConfigureAwait(false);
        }
        catch {
            /* best effort */
        }

        return true;
    }

    public string Describe()
    {
        // With no endpoint the AWS host is shown with the configured region, or the literal word
        // "region" when none is set.
        string host = string.IsNullOrWhiteSpace(Endpoint)
            ? $"s3.amazonaws.com ({_config.Get("Region") ?? "region"})"
            : Endpoint;
        return $"{host} / {Bucket} / {DestinationRegistry.RemotePrefix}";
    }

    private S3RestClient CreateClient()
    {
        // Endpoint empty → AWS (s3.{region}.amazonaws.com, virtual-hosted). Endpoint set → custom
        // (MinIO, Spaces, Ceph) path-style unless "VirtualHostStyle" is "true".
        bool virtualHostStyle = Endpoint.Length == 0
                      || string.Equals(
                          _config.Get("VirtualHostStyle"), "true",
                          StringComparison.OrdinalIgnoreCase);

        return new S3RestClient(
            Endpoint, _config.Get("Region") ?? "", Bucket, virtualHostStyle,
            AccessKey, _config.Get("SecretKey") ?? "");
    }

    public void Dispose()
    {
    }
}
