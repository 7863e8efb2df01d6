/*
 * Stores backups in an Azure Blob container through AzureBlobRestClient, keeping each file under
 * DestinationRegistry.RemotePrefix by its bare file name. Every operation builds a fresh client
 * from config. Sending creates the container if needed, uploads the file, then uploads a sibling
 * ".meta" file if one exists locally. Listing hides ".meta" blobs, and deleting removes both
 * blobs. Test and send report errors in their result objects, while list, fetch and delete let
 * exceptions propagate.
 */
using PelreTo.BackupLayer.Http;

namespace PelreTo.BackupLayer.Drivers;

/// <summary>
/// Destino Azure Blob Storage vía <see cref="AzureBlobRestClient"/>. Soporta
/// cadena de conexión o cuenta + clave. Sin dependencia de Azure.Storage.Blobs.
/// </summary>
public sealed class AzureBlobDestination : IBackupDestination, IDisposable
{
    private readonly DestinationConfig _config;

    public AzureBlobDestination(DestinationConfig config) => _config = config;

    /// <summary>
    /// Missing settings become empty strings rather than null, so CreateClient and Describe always
    /// receive a value.
    /// </summary>
    private string Container => _config.Get("Container") ?? "";
    private string AccountName => _config.Get("AccountName") ?? "";
    private string? ConnectionString => _config.Get("ConnectionString");

    public async Task<DestinationTestResult> TestAsync()
    {
        DestinationTestResult result = new();
        try
        {
            AzureBlobRestClient client = CreateClient();
            await client.CreateContainerIfNotExistsAsync().ConfigureAwait(false);

            result.Success = true;
            result.Message = "Container " + Container + " accessible.";
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = ex.Message;
        }
        return result;
    }

    public async Task<DestinationSendResult> SendAsync(string localPath)
    {
        DestinationSendResult result = new();
        try
        {
            AzureBlobRestClient client = CreateClient();
            // Container creation runs before every upload, so a first send to an empty account
            // works without a prior TestAsync.
            await client.CreateContainerIfNotExistsAsync().ConfigureAwait(false);

            await UploadFileAsync(client, localPath).ConfigureAwait(false);
            // The sidecar is the local path plus ".meta", e.g. "db.bak" gives "db.bak.meta",
            // stored remotely as prefix + "db.bak.meta".
            string metaPath = localPath + ".meta";
            if (File.Exists(metaPath))
            {
                await UploadFileAsync(client, metaPath).ConfigureAwait(false);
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
        AzureBlobRestClient client = CreateClient();
        List<AzureBlobRestClient.BlobInfo> blobs = await client.ListBlobsAsync(DestinationRegistry.RemotePrefix)
            .ConfigureAwait(false);

        // The prefix is sliced off so returned names match what FetchAsync and DeleteAsync take,
        // since both add it back.
        return blobs
            .Where(b => !b.Name.EndsWith(".meta", StringComparison.OrdinalIgnoreCase))
            .Select(b => new DestinationFileInfo
            {
                FileName = b.Name[DestinationRegistry.RemotePrefix.Length..],
                Size = b.Size,
                LastModified = b.LastModifiedUtc.ToLocalTime(),
            }).ToList();
    }

    public Task FetchAsync(string fileName, string targetPath)
        => CreateClient().GetBlobAsync(DestinationRegistry.RemotePrefix + Path.GetFileName(fileName), targetPath);

    public async Task<bool> DeleteAsync(string fileName)
    {
        // Path.GetFileName drops any directory part, so a full path and a bare name address the
        // same blob.
        string name = DestinationRegistry.RemotePrefix + Path.GetFileName(fileName);
        AzureBlobRestClient client = CreateClient();
        // Only the main blob decides the return value; the ".meta" delete's outcome and any
        // exception from it are discarded.
        bool deleted = await client.DeleteBlobIfExistsAsync(name).ConfigureAwait(false);
        try
        {
            await client.DeleteBlobIfExistsAsync(name + ".meta").ConfigureAwait(false);
        }
        catch
        {
        }
        return deleted;
    }

    public string Describe() => $"{AccountName}.blob.core.windows.net / {Container} / {DestinationRegistry.RemotePrefix}";

    /// <summary>
    /// A non-blank connection string wins; otherwise account name plus AccountKey is used, with a
    /// missing key passed as an empty string.
    /// </summary>
    private AzureBlobRestClient CreateClient()
        => !string.IsNullOrWhiteSpace(ConnectionString)
            ? new AzureBlobRestClient(ConnectionString!, Container)
            : new AzureBlobRestClient(AccountName, _config.Get("AccountKey") ?? "", Container);

    private static Task UploadFileAsync(AzureBlobRestClient client, string path)
        => client.PutBlobAsync(DestinationRegistry.RemotePrefix + Path.GetFileName(path), path);

    /// <summary>
    /// Nothing is held to release, because clients are created per call and never stored.
    /// </summary>
    public void Dispose()
    {
    }
}
