/*
 * Runs the folder, encrypted folder, SFTP, S3, WebDAV, Azure Blob and Google Drive destinations
 * end to end against a server process started on a free local port per test. Each test builds a
 * DestinationConfig with Config and hands it to RoundTrip, which resets the database, stores and
 * tests the config, uploads a random file through the DestinationSyncManager singleton, then
 * lists, fetches and deletes it. Most tests then change one credential and use RefusedTest to
 * check that TestAsync fails with that destination's own wording. The Google Drive test also
 * points the static GoogleOAuthDefaults at its local server before the device flow runs.
 */
using System.Security.Cryptography;
using PelreTo.BackupLayer;
using PelreTo.BackupLayer.Drivers;
using PelreTo.BackupLayer.Security;

namespace PelreTo.Tests.Backup;

/// <summary>
/// Each destination type against its stand-in on 127.0.0.1: test the connection, send a backup
/// through DestinationSyncManager, list it, fetch it back byte-identical, delete it; then a wrong
/// secret gives the destination's own error.
/// </summary>
public class BackupDestinationTests
{
    [Fact]
    public async Task FolderDestinationRoundTrip()
    {
        // No server process is started for the folder type; only the LocalServer directory is used
        // as the target path.
        using var target = new LocalServer();
        await RoundTrip(Config(DestinationRegistry.FolderType, ("Path", target.Dir)));
    }

    [Fact]
    public async Task EncryptedDestinationRoundTripAndWrongPassword()
    {
        using var target = new LocalServer();
        var config = Config(DestinationRegistry.FolderType, ("Path", target.Dir), ("Encrypt", "true"), ("EncryptionPassword", "correct horse"));
        // The callback runs after the fetched bytes have matched, and before RoundTrip deletes the
        // file, so the remote copy still exists for these checks.
        await RoundTrip(config, async (stored, name) =>
        {
            // Single() fails the test if the uploaded name is missing or appears more than once
            // anywhere under the directory.
            var remote = Directory.GetFiles(target.Dir, name, SearchOption.AllDirectories).Single();
            Assert.True(BackupFileEncryption.IsEncrypted(remote));
            stored.Settings["EncryptionPassword"] = "wrong password";
            using var wrong = DestinationRegistry.Create(stored);
            // ThrowsAnyAsync also accepts subclasses of CryptographicException. The new instance
            // is built from the config whose password was just changed.
            await Assert.ThrowsAnyAsync<CryptographicException>(() => wrong.FetchAsync(name, Path.Combine(target.Dir, "out.zip")));
        });
    }

    [Fact]
    public async Task SftpDestinationRoundTripAndWrongPassword()
    {
        using var server = new LocalServer();
        var dir = server.Dir;
        server.StartSshd();

        // The key file and remote path both sit under the server directory, so they depend on what
        // StartSshd has put there.
        var config = Config(DestinationRegistry.SftpType, ("Host", "127.0.0.1"), ("Port", server.Port.ToString()),
            ("Username", Environment.UserName), ("AuthMode", "Key"), ("KeyFile", $"{dir}/client_key"), ("RemotePath", $"{dir}/remote"));
        await RoundTrip(config);

        // The same config object is reused after the round trip, so key authentication has already
        // been shown to work before the password path is refused.
        config.Settings["AuthMode"] = "Password";
        config.Settings["Password"] = "not-the-password";
        Assert.Contains("rejected the credentials", await RefusedTest(config));
    }

    [Fact]
    public async Task S3DestinationRoundTripAndWrongSecret()
    {
        using var server = new LocalServer();
        server.Start(LocalServer.NpmTool("s3rver"), $"-d {server.Dir} -a 127.0.0.1 -p {server.Port} --configure-bucket backups --silent");

        var config = Config(DestinationRegistry.S3Type, ("Endpoint", $"http://127.0.0.1:{server.Port}"), ("Bucket", "backups"),
            ("Region", "us-east-1"), ("AccessKey", "S3RVER"), ("SecretKey", "S3RVER"));
        await RoundTrip(config);

        // s3rver checks the access key but not the SigV4 signature, so the wrong credential is the key id.
        config.Settings["AccessKey"] = "WRONG";
        Assert.Contains("Access denied", await RefusedTest(config));
    }

    [Fact]
    public async Task WebDavDestinationRoundTripAndWrongPassword()
    {
        using var server = new LocalServer();
        Directory.CreateDirectory($"{server.Dir}/share");
        server.Start("rclone", $"serve webdav {server.Dir}/share --addr 127.0.0.1:{server.Port} --user backup --pass s3cret --config {server.Dir}/rclone.conf");

        var config = Config(DestinationRegistry.WebDavType, ("Url", $"http://127.0.0.1:{server.Port}/"), ("Username", "backup"), ("Password", "s3cret"));
        await RoundTrip(config);

        config.Settings["Password"] = "wrong";
        // rclone answers OPTIONS without credentials, so the refusal comes at the write probe.
        Assert.Contains("(401)", await RefusedTest(config));
    }

    [Fact]
    public async Task AzureBlobDestinationRoundTripAndWrongKey()
    {
        using var server = new LocalServer();
        // A fresh random 64-byte key, base64-encoded, is given to the server process through
        // AZURITE_ACCOUNTS as account:key. The local Connection function builds the matching
        // connection string.
        var key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(64));
        server.Start(LocalServer.NpmTool("azurite-blob"),
            $"--blobHost 127.0.0.1 --blobPort {server.Port} --location {server.Dir} --silent --disableTelemetry",
            new() { ["AZURITE_ACCOUNTS"] = "pelreto:" + key });

        string Connection(string accountKey) => $"DefaultEndpointsProtocol=http;AccountName=pelreto;AccountKey={accountKey};BlobEndpoint=http://127.0.0.1:{server.Port}/pelreto";
        var config = Config(DestinationRegistry.AzureBlobType, ("AccountName", "pelreto"), ("Container", "backups"), ("ConnectionString", Connection(key)));
        await RoundTrip(config);

        // A second random key is used, so the signature the server computes no longer matches and
        // authentication fails.
        config.Settings["ConnectionString"] = Connection(Convert.ToBase64String(RandomNumberGenerator.GetBytes(64)));
        Assert.Contains("authenticate", await RefusedTest(config));
    }

    [Fact]
    public async Task GoogleDriveDeviceFlowRoundTripAndWrongSecret()
    {
        using var server = new LocalServer();
        server.StartStub("google_oauth_drive.py", "test-client", "test-secret");
        var baseUrl = $"http://127.0.0.1:{server.Port}";
        // These are static settings, so they still point at this local server after the test ends.
        GoogleOAuthDefaults.OAuthBaseUrl = GoogleOAuthDefaults.ApiBaseUrl = baseUrl;
        GoogleOAuthDefaults.ClientId = "test-client";
        GoogleOAuthDefaults.ClientSecret = "test-secret";

        // The device flow as DestinationsController runs it; the approval is what the person does on the page.
        var denied = await GoogleDeviceFlow.StartDeviceFlowAsync("test-client");
        // The denied code is checked on its own; a separate flow is started afterwards for the
        // approval path.
        await Approve(baseUrl, denied.UserCode, "deny");
        Assert.Equal(GoogleDeviceFlowStatus.AccessDenied, (await GoogleDeviceFlow.PollTokenAsync("test-client", "test-secret", denied.DeviceCode)).Status);

        var device = await GoogleDeviceFlow.StartDeviceFlowAsync("test-client");
        // Polling before approval must report Pending, which shows the status changes only after
        // Approve posts allow.
        Assert.Equal(GoogleDeviceFlowStatus.Pending, (await GoogleDeviceFlow.PollTokenAsync("test-client", "test-secret", device.DeviceCode)).Status);
        await Approve(baseUrl, device.UserCode, "allow");
        var poll = await GoogleDeviceFlow.PollTokenAsync("test-client", "test-secret", device.DeviceCode);
        Assert.Equal(GoogleDeviceFlowStatus.Completed, poll.Status);

        var config = Config(DestinationRegistry.GoogleDriveType, ("RefreshToken", poll.Tokens!.RefreshToken));
        await RoundTrip(config);

        // The refresh token is still the valid one; only the ClientSecret setting differs, so the
        // refusal has to come from the secret.
        var wrong = Config(DestinationRegistry.GoogleDriveType, ("RefreshToken", poll.Tokens.RefreshToken), ("ClientSecret", "wrong"));
        Assert.Contains("wrong secret", await RefusedTest(wrong));
    }

    private static async Task Approve(string baseUrl, string userCode, string decision)
    {
        using var http = new HttpClient();
        // The user code and decision are posted as form fields to the server's /device page, the
        // way a person answers it. EnsureSuccessStatusCode throws on any non-2xx reply.
        var response = await http.PostAsync(baseUrl + "/device", new FormUrlEncodedContent(new Dictionary<string, string> { ["user_code"] = userCode, ["decision"] = decision }));
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Name is set to the type. A key repeated in the settings makes ToDictionary throw.
    /// </summary>
    private static DestinationConfig Config(string type, params (string Key, string Value)[] settings) => new()
    {
        Name = type, Type = type, Settings = settings.ToDictionary(s => s.Key, s => s.Value),
    };

    private static async Task<string> RefusedTest(DestinationConfig config)
    {
        // The destination is disposed when this method returns; the message is returned for the
        // caller's substring check.
        using var destination = DestinationRegistry.Create(config);
        var result = await destination.TestAsync();
        Assert.False(result.Success);
        return result.Message;
    }

    /// <summary>The service's path: the config is stored, tested, synced by the manager, listed, fetched for restore and deleted.</summary>
    private static async Task RoundTrip(DestinationConfig config, Func<DestinationConfig, string, Task>? whileStored = null)
    {
        TestEnv.FreshDatabase();
        DestinationSettingsStore.Instance.AddOrUpdate(config);
        // The copy read back from the store is used from here on, so the run covers the settings
        // as they come back from storage.
        var stored = DestinationSettingsStore.Instance.Find(config.Id)!;
        using var destination = DestinationRegistry.Create(stored);
        var test = await destination.TestAsync();
        Assert.True(test.Success, test.Message);

        var backups = Directory.CreateTempSubdirectory("pelreto-backups-").FullName;
        var local = Path.Combine(backups, $"PelreTo_Backup_{Guid.NewGuid():N}.zip");
        var bytes = RandomNumberGenerator.GetBytes(300_000);
        File.WriteAllBytes(local, bytes);
        var manager = DestinationSyncManager.Instance;
        // The artifacts provider reports only this file and NotifyArtifact queues it. Awaiting
        // ProcessQueueAsync makes sure the upload has finished before the statuses are read.
        manager.SetLocalArtifactsProvider(() => [local]);
        manager.NotifyArtifact(local);
        await manager.ProcessQueueAsync();
        var status = manager.GetStatuses().Single(s => s.DestinationId == config.Id);
        // LastError becomes the assertion message when the sync status is not Ok.
        Assert.True(status.Ok, status.LastError);

        var name = Path.GetFileName(local);
        Assert.Contains(name, (await destination.ListAsync()).Select(f => f.FileName));
        var fetched = await manager.FetchToTempAsync(config.Id, name);
        // The fetched temp file must equal the random 300,000-byte payload byte for byte.
        Assert.Equal(bytes, File.ReadAllBytes(fetched));
        if (whileStored != null) await whileStored(stored, name);

        Assert.True(await destination.DeleteAsync(name));
        // After DeleteAsync reports true, a fresh listing must no longer include the file.
        Assert.DoesNotContain(name, (await destination.ListAsync()).Select(f => f.FileName));
        Directory.Delete(backups, true);
    }
}
