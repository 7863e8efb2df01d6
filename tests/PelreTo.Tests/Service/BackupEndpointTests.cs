using System.Net;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using PelreTo.DatabaseLayer.Helpers;
using PelreTo.DatabaseLayer.Models;

namespace PelreTo.Tests.Service;

/// <summary>
/// A service of its own (restores replace its database) whose database was set up before the
/// start with the daily backup due at 00:00, so the scheduler's first pass makes it.
/// </summary>
public sealed class BackupServiceHost() : IDisposable
{
    public ServiceHost Host { get; } = new(_ =>
    {
        Migration.DoMigrations(TestEnv.AppVersion);
        Setting.SaveSettings(new Setting { Name = "BackupDailyTime", Value = "00:00" });
        // A new database has changes to back up. The change flag of this test process persists that
        // in the background, or not at all when another database armed it already: wait, then set it.
        SpinWait.SpinUntil(() => Setting.GetSettingsByName("BackupPendingChanges").ID != 0, TimeSpan.FromSeconds(2));
        var pending = Setting.GetSettingsByName("BackupPendingChanges");
        pending.Value = "1";
        Setting.SaveSettings(pending);
    });

    public void Dispose() => Host.Dispose();
}

/// <summary>Backups and off-site backup destinations through the web API.</summary>
public class BackupEndpointTests(BackupServiceHost fixture) : IClassFixture<BackupServiceHost>
{
    private readonly ServiceHost host = fixture.Host;

    [Fact]
    public async Task TheDailyBackupAndBackupsCreatedDownloadedRestoredAndDeleted()
    {
        using var client = await host.LoginAsync();

        var backupSettings = await client.GetJson("/api/backups/settings");
        var daily = (await client.GetJson("/api/backups")).AsArray().Where(b => (string)b["backupType"] == "Daily");
        var created = await CreateBackup(client);
        var path = (string)created["backupPath"];
        var name = Path.GetFileName(path);
        await client.PutJson("/api/settings/AfterTheBackup", new { value = "x" });
        var file = await client.GetByteArrayAsync($"/api/backups/{name}/download");
        await client.PostJson("/api/backups/restore", new { filePath = path });
        var goneAfterRestore = await client.GetAsync("/api/settings/AfterTheBackup");
        await client.PutJson("/api/settings/AfterTheBackup", new { value = "x" });
        await Task.Delay(1100); // the restore's own safety backup is named by the second too
        var upload = new ByteArrayContent(file);
        upload.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        await (await client.PostAsync("/api/backups/restore-upload", new MultipartFormDataContent { { upload, "file", name } })).Json();
        var goneAfterUpload = await client.GetAsync("/api/settings/AfterTheBackup");
        await client.DeleteJson($"/api/backups/{name}", HttpStatusCode.OK);
        await client.DeleteJson("/api/backups/cleanup", HttpStatusCode.OK);

        Assert.True(backupSettings["lastDailyBackupAt"] is not null, host.Output);
        Assert.NotEmpty(daily);
        Assert.True((bool)created["success"]);
        Assert.NotEmpty(file);
        Assert.Equal(HttpStatusCode.NotFound, goneAfterRestore.StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, goneAfterUpload.StatusCode);
        Assert.DoesNotContain(name, (await client.GetJson("/api/backups")).ToJsonString());
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/backups/{name}/download")).StatusCode);
    }

    [Fact]
    public async Task AFolderDestinationIsTestedSyncedBrowsedAndRestoredFrom()
    {
        using var client = await host.LoginAsync();
        using var target = new LocalServer();

        var id = await RoundTrip(client, new { name = "NAS", type = "Folder", enabled = true, settings = new Dictionary<string, string> { ["Path"] = target.Dir } });

        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/backup-destinations/{id}/browse")).StatusCode);
    }

    [Fact]
    public async Task AnSftpDestinationPinsTheHostKeyAndSyncs()
    {
        using var client = await host.LoginAsync();
        using var server = new LocalServer();
        var dir = server.Dir;
        server.StartSshd();

        var id = await RoundTrip(client, new
        {
            name = "SFTP", type = "Sftp", enabled = true,
            settings = new Dictionary<string, string>
            {
                ["Host"] = "127.0.0.1", ["Port"] = server.Port.ToString(), ["Username"] = Environment.UserName,
                ["AuthMode"] = "Key", ["KeyFile"] = $"{dir}/client_key", ["RemotePath"] = $"{dir}/remote",
            },
        });

        Assert.Empty((await client.GetJson("/api/backup-destinations")).AsArray().Where(d => (string)d["id"] == id));
    }

    /// <summary>A manual backup; backup files are named by the second, so it waits for the next one.</summary>
    private static async Task<JsonNode> CreateBackup(HttpClient client)
    {
        await Task.Delay(1100);
        return await client.PostJson("/api/backups", new { note = "from the tests" });
    }

    /// <summary>
    /// Creates the destination, tests it, backs up (so the backup holds the destination), syncs
    /// the local backups to it, browses, downloads and restores that backup, then removes the
    /// destination with its remote files.
    /// </summary>
    private static async Task<string> RoundTrip(HttpClient client, object destination)
    {
        var id = (string)(await client.PostJson("/api/backup-destinations", destination))["id"];

        var tested = await client.PostJson($"/api/backup-destinations/{id}/test", null);
        var name = Path.GetFileName((string)(await CreateBackup(client))["backupPath"]);
        var synced = await client.PostJson($"/api/backup-destinations/{id}/sync-now", null);
        var files = (await client.GetJson($"/api/backup-destinations/{id}/browse")).AsArray();
        var file = await client.GetByteArrayAsync($"/api/backup-destinations/{id}/download?fileName={Uri.EscapeDataString(name)}");
        var restored = await client.PostJson($"/api/backup-destinations/{id}/restore", new { fileName = name });
        await client.DeleteJson($"/api/backup-destinations/{id}?deleteRemote=true", HttpStatusCode.OK);

        Assert.True((bool)tested["success"], tested.ToJsonString());
        Assert.Equal("Sync completed.", (string)synced["message"]);
        Assert.Contains(name, files.Select(f => (string)f["fileName"]));
        Assert.NotEmpty(file);
        Assert.True((bool)restored["success"]);
        return id;
    }
}
