/*
 * Exposes an HTTP API, gated by the "BackupManager" policy, for managing backup destinations:
 * listing, creating, editing and deleting them, testing and syncing them, browsing, downloading
 * and deleting remote files, restoring a remote backup, and connecting Google Drive through a
 * device-code flow. Most actions find the config in the DestinationSettingsStore singleton, build
 * a short-lived driver with DestinationRegistry.Create and dispose it through using. List blanks
 * secret settings, and Update puts stored values back when a secret arrives blank, so both depend
 * on the same SecretKeysFor list. The Google flow takes two calls: start records a session under a
 * random id in a static dictionary, and the client polls status until a final state.
 */
using PelreTo.BackupLayer;
using PelreTo.BackupLayer.Drivers;
using PelreTo.Facades;
using PelreTo.Services;
using PelreTo.DTOs;
using Microsoft.AspNetCore.Authorization;
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;

namespace PelreTo.Controllers;

[ApiController]
[Route("api/backup-destinations")]
[Authorize(Policy = "BackupManager")]
public class DestinationsController : ControllerBase
{
    /// <summary>
    /// Settings has its secret values blanked. Target is the driver's Describe text, or empty if
    /// the driver could not be built or described. Status is null when the sync manager holds no
    /// status for this id.
    /// </summary>
    public sealed record DestinationResponse(
        string Id,
        string Name,
        string Type,
        bool Enabled,
        bool ManagedExternally,
        Dictionary<string, string> Settings,
        string Target,
        DestinationStatus Status,
        bool Authorized);

    /// <summary>
    /// SecretKeys names the setting keys that List blanks and that Update restores from storage
    /// when they come back empty.
    /// </summary>
    public sealed record DestinationTypeDto(string Type, string Label, string[] SecretKeys);

    public sealed record GoogleConnectStartResponse(string ConnectId, string UserCode, string VerificationUrl, int ExpiresIn, int Interval);
    public sealed record GoogleConnectStatusResponse(string State, string? Message, string? AccountEmail);

    public sealed record GoogleConnectStartRequest(string DestinationId);
    /// <summary>
    /// The device code stays on the server, and the client only ever sees the connect id.
    /// StartedUtc drives the 18-minute cutoff in the status poll.
    /// </summary>
    private sealed record GoogleConnectSession(string DeviceCode, string DestinationId, DateTime StartedUtc);

    /// <summary>
    /// Create and Update do not read Id. Update takes the id from the route instead.
    /// </summary>
    public sealed record SaveDestinationRequest(
        string? Id,
        string Name,
        string Type,
        bool Enabled,
        bool ManagedExternally,
        Dictionary<string, string> Settings);

    /// <summary>
    /// Static, so sessions outlive the per-request controller instance. Concurrent, because several
    /// polls can arrive at once. Entries are removed only by a status poll, so a session that is
    /// never polled stays in the dictionary.
    /// </summary>
    private static readonly ConcurrentDictionary<string, GoogleConnectSession> GoogleSessions = new();

    private readonly IBackupFacade _backup;
    public DestinationsController(IBackupFacade backup)
    {
        _backup = backup;
    }

    /// <summary>
    /// Overwrites each non-empty secret with an empty string in the config's own dictionary. It
    /// does not remove the key. Keys that are absent or already empty are left as they are. List
    /// passes it configs from Load and never saves them back.
    /// </summary>
    private static void MaskSecrets(DestinationConfig config)
    {
        foreach (var key in DestinationRegistry.SecretKeysFor(config.Type))
        {
            if (config.Settings.TryGetValue(key, out var value) && !string.IsNullOrEmpty(value))
            {
                config.Settings[key] = "";
            }
        }
    }

    [HttpGet("types")]
    public ActionResult<List<DestinationTypeDto>> GetTypes()
    {
        // The type strings here are the ones DestinationRegistry uses to choose a driver and its
        // secret keys.
        var types = new List<DestinationTypeDto>
        {
            new("Folder", "Network Folder (SMB / NAS / watched)", DestinationRegistry.SecretKeysFor("Folder")),
            new("Sftp", "SFTP / SSH", DestinationRegistry.SecretKeysFor("Sftp")),
            new("S3", "Object Storage (S3-compatible)", DestinationRegistry.SecretKeysFor("S3")),
            new("WebDav", "WebDAV / Nextcloud", DestinationRegistry.SecretKeysFor("WebDav")),
            new("AzureBlob", "Azure Blob Storage", DestinationRegistry.SecretKeysFor("AzureBlob")),
            new("GoogleDrive", "Google Drive", DestinationRegistry.SecretKeysFor("GoogleDrive")),
        };
        return Ok(types);
    }

    [HttpGet]
    public ActionResult<List<DestinationResponse>> List()
    {
        // Keyed by destination id for the per-config lookup below. ToDictionary throws if two
        // statuses share an id.
        var statuses = DestinationSyncManager.Instance.GetStatuses().ToDictionary(s => s.DestinationId);

        var result = DestinationSettingsStore.Instance.Load().Select(config =>
        {
            string? target;
            try
            {
                // The driver is built only for its description and is disposed at once. Any
                // failure gives an empty target, so one broken config does not fail the whole
                // list.
                using var driver = DestinationRegistry.Create(config);
                target = driver.Describe();
            }
            catch
            {
                target = "";
            }

            // Google Drive destinations report whether they are authorized
            var authorized =
                config.Type == "GoogleDrive" &&
                GoogleDriveDestination.IsAuthorized(config);

            // Never ship plaintext secrets to the UI
            MaskSecrets(config);

            // When no status exists, null is passed on through the null-forgiving operator and
            // reaches the client as null.
            statuses.TryGetValue(config.Id, out var status);
            return new DestinationResponse(config.Id, config.Name, config.Type, config.Enabled, config.ManagedExternally, config.Settings, target!, status!, authorized);
            }).ToList();

            return Ok(result);
            }

    [HttpPost]
    public IActionResult Create([FromBody] SaveDestinationRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Name))
        {
            return BadRequest(new { message = "Name is required." });
        }
        if (!DestinationRegistry.IsKnownType(request.Type))
        {
            return BadRequest(new { message = $"Unknown destination type '{request.Type}'." });
        }

        // Id is not set here. The id returned is read from the config after AddOrUpdate.
        var config = new DestinationConfig
        {
            Name = request.Name.Trim(),
            Type = request.Type,
            Enabled = request.Enabled,
            ManagedExternally = request.ManagedExternally,
            Settings = request.Settings ?? new Dictionary<string, string>(),
        };
        DestinationSettingsStore.Instance.AddOrUpdate(config);
        return Ok(new { id = config.Id });
    }

    [HttpPut("{id}")]
    public IActionResult Update(string id, [FromBody] SaveDestinationRequest request)
    {
        var config = DestinationSettingsStore.Instance.Find(id);
        if (config is null)
        {
            return NotFound(new { message = "Destination not found." });
        }

        // A blank name keeps the stored name. Enabled and ManagedExternally are always
        // overwritten. Type cannot be changed through this endpoint.
        config.Name = string.IsNullOrWhiteSpace(request.Name) ? config.Name : request.Name.Trim();
        config.Enabled = request.Enabled;
        config.ManagedExternally = request.ManagedExternally;

        // Preserve stored secrets when the UI sends back an empty value (the GET endpoint
        // no longer returns plaintext secrets).
        var incoming = request.Settings ?? new Dictionary<string, string>();
        // EncryptionPassword is added to the type's secret keys. Example: stored Password "p1" and
        // incoming Password "" gives incoming Password "p1". If the key is missing from storage as
        // well, GetValueOrDefault yields null and null is stored. Non-secret keys are not merged:
        // the incoming dictionary replaces the whole set, so a stored Host the request leaves out
        // is dropped.
        foreach (var secretKey in DestinationRegistry.SecretKeysFor(config.Type).Append("EncryptionPassword"))
        {
            if (!incoming.TryGetValue(secretKey, out var value) || string.IsNullOrEmpty(value))
            {
                incoming[secretKey] = config.Settings.GetValueOrDefault(secretKey)!;
            }
        }
        config.Settings = incoming;

        DestinationSettingsStore.Instance.AddOrUpdate(config);
        return Ok();
    }

    [HttpDelete("{id}")]
    public async Task<IActionResult> Delete(string id, [FromQuery] bool deleteRemote)
    {
        var config = DestinationSettingsStore.Instance.Find(id);
        if (config is null)
        {
            return NotFound(new { message = "Destination not found." });
        }

        // Remote deletion is best-effort. A failed file is skipped, and a failure to build the
        // driver or list files skips the rest. The local entry is removed either way.
        if (deleteRemote)
        {
            try
            {
                using var driver = DestinationRegistry.Create(config);
                var files = await driver.ListAsync().ConfigureAwait(false);
                foreach (var file in files)
                {
                    try { await driver.DeleteAsync(file.FileName).ConfigureAwait(false); } catch { /* best-effort */ }
                }
            }
            catch
            {
                // unreachable / misconfigured destination: still remove the local entry
            }
        }

        DestinationSettingsStore.Instance.Remove(id);

        return Ok(new { message = deleteRemote ? "Destination removed and remote backups deleted." : "Destination removed." });
    }

    [HttpPost("{id}/test")]
    public async Task<ActionResult<DestinationTestResult>> Test(string id)
    {
        var config = DestinationSettingsStore.Instance.Find(id);
        if (config is null)
        {
            return NotFound(new { message = "Destination not found." });
        }
        using var driver = DestinationRegistry.Create(config);
        var result = await driver.TestAsync().ConfigureAwait(false);
        // Records the protection level reported by the test for use by the sync manager.
        DestinationSyncManager.Instance.SetProtection(id, result.Protection);

        // When the SFTP driver accepted a host key, persist its fingerprint so subsequent
        // connects can't be silently re-pinned to a different key (MITM defence).
        if (driver is SftpDestination sftp && sftp.AcceptedFingerprint is not null)
        {
            // The fingerprint is written to a fresh Find result and that object is saved. Any
            // edits stored since this request began are kept, and only the fingerprint is added.
            // The earlier config object itself is never saved.
            config.Settings["HostKeyFingerprint"] = sftp.AcceptedFingerprint;
            var latest = DestinationSettingsStore.Instance.Find(id);
            if (latest is not null)
            {
                latest.Settings["HostKeyFingerprint"] = sftp.AcceptedFingerprint;
                DestinationSettingsStore.Instance.AddOrUpdate(latest);
            }
        }

        return Ok(result);
    }

    [HttpPost("{id}/sync-now")]
    public async Task<IActionResult> SyncNow(string id)
    {
        var config = DestinationSettingsStore.Instance.Find(id);
        if (config is null)
        {
            return NotFound(new { message = "Destination not found." });
        }
        // Waits for the whole sync, then reads its status. If no summary is found, the reply says
        // the sync completed.
        await DestinationSyncManager.Instance.SyncNowAsync(id).ConfigureAwait(false);
        var summary = DestinationSyncManager.Instance.GetStatuses().FirstOrDefault(s => s.DestinationId == id);
        return Ok(new { message = summary?.LastError is null ? "Sync completed." : "Sync finished with errors: " + summary.LastError });
    }

    [HttpGet("{id}/browse")]
    public async Task<ActionResult<List<DestinationFileInfo>>> Browse(string id)
    {
        var config = DestinationSettingsStore.Instance.Find(id);
        if (config is null)
        {
            return NotFound(new { message = "Destination not found." });
        }
        try
        {
            using var driver = DestinationRegistry.Create(config);
            var files = await driver.ListAsync().ConfigureAwait(false);
            return Ok(files);
        }
        catch (Exception e)
        {
            // Driver failures come back as 500 carrying the exception message.
            return StatusCode(500, new { message = e.Message });
        }
    }

    [HttpPost("google/connect/start")]
    public async Task<ActionResult<GoogleConnectStartResponse>> StartGoogleConnect([FromBody] GoogleConnectStartRequest request)
    {
        var clientId = GoogleOAuthDefaults.ClientId;
        var clientSecret = GoogleOAuthDefaults.ClientSecret;
        // Both values are required here, although only the client id starts the flow. The secret
        // is needed later, when polling for tokens.
        if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(clientSecret))
        {
            return StatusCode(500, new { message = "Google OAuth client is not configured on this server (BackupDestinations:Google in appsettings / ProgramData)." });
        }

        // The destination must already exist (Save first) so we can write the tokens onto it.
        if (string.IsNullOrWhiteSpace(request.DestinationId) ||
            DestinationSettingsStore.Instance.Find(request.DestinationId) is not { Type: "GoogleDrive" })
        {
            return BadRequest(new { message = "Save the destination first, then connect it." });
        }

        try
        {
            var device = await GoogleDeviceFlow.StartDeviceFlowAsync(clientId).ConfigureAwait(false);
            // "N" format gives 32 hex digits with no dashes. This random id is separate from the
            // device code, so the code never leaves the server.
            var connectId = Guid.NewGuid().ToString("N");
            GoogleSessions[connectId] = new GoogleConnectSession(device.DeviceCode, request.DestinationId!, DateTime.UtcNow);

            return Ok(new GoogleConnectStartResponse(
                connectId,
                device.UserCode,
                device.VerificationUrl,
                device.ExpiresIn,
                device.Interval));
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = ex.Message });
        }
    }

    [HttpGet("google/connect/{connectId}/status")]
    public async Task<ActionResult<GoogleConnectStatusResponse>> GetGoogleConnectStatus(string connectId)
    {
        if (!GoogleSessions.TryGetValue(connectId, out var session))
        {
            return NotFound(new { message = "Connection session not found — start again." });
        }

        // Drop the session once it is older than 18 minutes.
        if (DateTime.UtcNow - session.StartedUtc > TimeSpan.FromMinutes(18))
        {
            GoogleSessions.TryRemove(connectId, out _);
            return Ok(new GoogleConnectStatusResponse("expired", "Code expired — start the connection again.", null));
        }

        // Falls back to empty strings if the client settings have become unavailable since start.
        // The poll result then decides the response.
        var clientId = GoogleOAuthDefaults.ClientId ?? "";
        var clientSecret = GoogleOAuthDefaults.ClientSecret ?? "";
        var poll = await GoogleDeviceFlow.PollTokenAsync(clientId, clientSecret, session.DeviceCode).ConfigureAwait(false);

        switch (poll.Status)
        {
            // Both states report pending and keep the session. How often to poll comes from the
            // Interval returned by start.
            case GoogleDeviceFlowStatus.Pending:
            case GoogleDeviceFlowStatus.SlowDown:
                return Ok(new GoogleConnectStatusResponse("pending", null, null));

            case GoogleDeviceFlowStatus.AccessDenied:
                GoogleSessions.TryRemove(connectId, out _);
                return Ok(new GoogleConnectStatusResponse("denied", poll.ErrorMessage, null));

            case GoogleDeviceFlowStatus.Expired:
                GoogleSessions.TryRemove(connectId, out _);
                return Ok(new GoogleConnectStatusResponse("expired", poll.ErrorMessage, null));

            // The guard sends Completed without tokens down to the error path after the switch.
            case GoogleDeviceFlowStatus.Completed when poll.Tokens is not null:
                var config = DestinationSettingsStore.Instance.Find(session.DestinationId);
                if (config is null)
                {
                    return NotFound(new { message = "Destination no longer exists." });
                }
                config.Settings["RefreshToken"] = poll.Tokens.RefreshToken;
                config.Settings["AccessToken"] = poll.Tokens.AccessToken;

                // Resolve and persist the Google account email while the token is in hand.
                var email = await TryGetAccountEmailAsync(clientId, clientSecret, poll.Tokens.RefreshToken).ConfigureAwait(false);
                if (email is not null)
                {
                    config.Settings["UserEmail"] = email;
                }

                DestinationSettingsStore.Instance.AddOrUpdate(config);

                GoogleSessions.TryRemove(connectId, out _);

                // Sets protection to Basic directly, without running the destination test.
                DestinationSyncManager.Instance.SetProtection(config.Id, ProtectionLevel.Basic);

                return Ok(new GoogleConnectStatusResponse("complete", null, email));
            }

        // Reached for any other status, including Completed with no tokens; the session is dropped
        // so the client must start again.
        GoogleSessions.TryRemove(connectId, out _);
        return Ok(new GoogleConnectStatusResponse("error", poll.ErrorMessage, null));
    }

    /// <summary>
    /// Exchanges the refresh token for a fresh access token, then asks the Drive about endpoint for
    /// user.emailAddress. It returns null on a non-success status or on any exception, a missing
    /// JSON property included. A new HttpClient is created on every call.
    /// </summary>
    private static async Task<string?> TryGetAccountEmailAsync(string clientId, string clientSecret, string refreshToken)
    {
        try
        {
            var tokens = await GoogleDeviceFlow.RefreshTokenAsync(clientId, clientSecret, refreshToken).ConfigureAwait(false);
            using var request = new HttpRequestMessage(HttpMethod.Get,
                GoogleOAuthDefaults.ApiBaseUrl + "/drive/v3/about?fields=user(emailAddress)");
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", tokens.AccessToken);
            using var response = await new HttpClient().SendAsync(request).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            using var doc = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync().ConfigureAwait(false)).ConfigureAwait(false);
            return doc.RootElement.GetProperty("user").GetProperty("emailAddress").GetString();
        }
        catch
        {
            return null; // email is optional
        }
    }

    [HttpDelete("{id}/browse")]
    public async Task<IActionResult> DeleteRemoteFile(string id, [FromQuery] string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return BadRequest(new { message = "fileName is required." });
        }
        var config = DestinationSettingsStore.Instance.Find(id);
        if (config is null)
        {
            return NotFound(new { message = "Destination not found." });
        }
        try
        {
            using var driver = DestinationRegistry.Create(config);
            // False covers both a missing file and one the driver refused to delete, as the
            // message says.
            var deleted = await driver.DeleteAsync(fileName).ConfigureAwait(false);
            return Ok(new { message = deleted ? "Deleted." : "File not found (or delete-protected)." });
        }
        catch (Exception e)
        {
            return StatusCode(500, new { message = e.Message });
        }
    }

    [HttpGet("{id}/download")]
    public async Task<IActionResult> Download(string id, [FromQuery] string fileName)
    {
        try
        {
            // The fetched temp file is opened with DeleteOnClose, so it is removed once the
            // response stream is disposed after sending. 1 << 16 is a 65,536-byte buffer.
            // Path.GetFileName keeps only the last path segment as the download name.
            var temp = await DestinationSyncManager.Instance.FetchToTempAsync(id, fileName).ConfigureAwait(false);
            var stream = new FileStream(temp, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, FileOptions.DeleteOnClose);
            return File(stream, "application/octet-stream", Path.GetFileName(fileName));
        }
        catch (Exception e)
        {
            return StatusCode(500, new { message = e.Message });
        }
    }

    /// <summary>
    /// Fetch a backup file from a destination and restore it directly into the database,
    /// bypassing the local restore staging.
    /// </summary>
    [HttpPost("{id}/restore")]
    public async Task<ActionResult<RestoreResult>> Restore(string id, [FromBody] DestinationRestoreRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.FileName))
        {
            return BadRequest(new { message = "fileName is required." });
        }

        string tempPath;
        try
        {
            tempPath = await DestinationSyncManager.Instance.FetchToTempAsync(id, request.FileName).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            return StatusCode(500, new { message = "Download from destination failed: " + e.Message });
        }

        // Runs the restore synchronously on the fetched file. The temp file is then deleted
        // whether the restore succeeded or not, and any error while deleting is ignored.
        var result = _backup.RestoreFromBackup(tempPath);

        try { if (System.IO.File.Exists(tempPath)) System.IO.File.Delete(tempPath); } catch { }

        // A failed restore returns its RestoreResult as the body of a 500 response.
        return result.Success ? Ok(result) : StatusCode(500, result);
    }
}
