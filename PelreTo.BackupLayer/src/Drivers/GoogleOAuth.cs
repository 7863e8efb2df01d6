using System.Net.Http;
using System.Text.Json;

namespace PelreTo.BackupLayer.Drivers;

/// <summary>OAuth client identifiers for the Google destinations (installed app — these are public by design).</summary>
public static class GoogleOAuthDefaults
{
    /// <summary>
    /// Both are null until assigned elsewhere, so callers must set them before starting a device
    /// flow.
    /// </summary>
    public static string? ClientId { get; set; }
    public static string? ClientSecret { get; set; }
    
    /// <summary>
    /// drive.file — the destination can only see and change files THIS application created.
    /// It literally cannot read the rest of the clinic's Drive.
    /// </summary>
    public const string Scope = "https://www.googleapis.com/auth/drive.file";

    /// <summary>
    /// Host of the OAuth device-code and token endpoints ("/device/code", "/token"). The service
    /// sets it from configuration (BackupDestinations:Google:OAuthBaseUrl) to use another host.
    /// </summary>
    public static string OAuthBaseUrl { get; set; } = "https://oauth2.googleapis.com";

    /// <summary>
    /// Host of the Drive v3 API ("/drive/v3/...", "/upload/drive/v3/..."); set from
    /// BackupDestinations:Google:ApiBaseUrl.
    /// </summary>
    public static string ApiBaseUrl { get; set; } = "https://www.googleapis.com";
}

/// <summary>
/// OAuth 2.0 "device flow" for an agent that has no browser and no way to receive a redirect.
/// The agent shows a short code + URL; the administrator approves it on any device; the agent then
/// polls until Google issues a refresh token. No credentials are ever typed into a backup tool.
/// </summary>
public sealed record GoogleDeviceFlowResult(GoogleDeviceFlowStatus Status, string? ErrorMessage = null)
{
    /// <summary>
    /// Pending and SlowDown mean keep polling; SlowDown asks the poller to wait longer between
    /// attempts.
    /// </summary>
    public static GoogleDeviceFlowResult Pending() => new(GoogleDeviceFlowStatus.Pending);
    public static GoogleDeviceFlowResult SlowDown() => new(GoogleDeviceFlowStatus.SlowDown);
    public static GoogleDeviceFlowResult Completed() => new(GoogleDeviceFlowStatus.Completed);
    /// <summary>
    /// Denied and Expired carry fixed user-facing messages; only Error takes a caller-supplied one.
    /// </summary>
    public static GoogleDeviceFlowResult Denied() => new(GoogleDeviceFlowStatus.AccessDenied,
        "You declined the permission request on the Google screen.");
    public static GoogleDeviceFlowResult Expired() => new(GoogleDeviceFlowStatus.Expired,
        "The code expired — start the connection again.");
    public static GoogleDeviceFlowResult Error(string message) => new(GoogleDeviceFlowStatus.Error, message);
}

/// <summary>
/// ExpiresIn and Interval are in seconds, as returned by the device-code endpoint; Interval is the
/// minimum wait between polls.
/// </summary>
public sealed record GoogleDeviceCode(string DeviceCode, string UserCode, string VerificationUrl, int ExpiresIn, int Interval);

public sealed record GooglePollOutcome(GoogleDeviceFlowStatus Status, GoogleTokens? Tokens = null, string? ErrorMessage = null);

/// <summary>
/// UserEmail is optional and may be absent when the account address was not obtained.
/// </summary>
public sealed record GoogleTokens(string AccessToken, string RefreshToken, int ExpiresIn, string? UserEmail = null);
