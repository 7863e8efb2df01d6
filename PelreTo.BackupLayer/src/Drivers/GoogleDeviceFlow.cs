/*
 * Runs the OAuth device sign-in against Google and refreshes its access tokens.
 * StartDeviceFlowAsync gets the device code and user code. The caller then calls PollTokenAsync
 * with that device code until it stops reporting Pending or SlowDown. RefreshTokenAsync later
 * trades the stored refresh token for a new access token. All three go through PostAsync, which
 * form-posts to the OAuth base URL and returns the success flag with the raw body. ParseError and
 * ErrorCode read Google's error bodies, and ReadTokens reads the token answer.
 */
using System.Net.Http;
using System.Text.Json;

namespace PelreTo.BackupLayer.Drivers;

/// <summary>
/// OAuth 2.0 device flow against the endpoints under <see cref="GoogleOAuthDefaults.OAuthBaseUrl"/>:
/// start (device code + user code), poll for the tokens, and refresh an access token later.
/// </summary>
public static class GoogleDeviceFlow
{
    /// <summary>
    /// One client is shared by every request and reused across calls; a request taking over 30
    /// seconds fails with TaskCanceledException.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static async Task<GoogleDeviceCode> StartDeviceFlowAsync(string clientId)
    {
        var (ok, json) = await PostAsync("/device/code", new()
        {
            ["client_id"] = clientId,
            ["scope"] = GoogleOAuthDefaults.Scope,
        }).ConfigureAwait(false);
        // A refusal does not throw in PostAsync, so it is turned into an exception here, carrying
        // Google's own message when the body has one.
        if (!ok) throw new InvalidOperationException(ParseError(json, "Google refused to start the sign-in."));

        var root = JsonDocument.Parse(json).RootElement;
        // Google names the page "verification_url"; RFC 8628 servers name it "verification_uri".
        var url = root.TryGetProperty("verification_url", out var u) ? u : root.GetProperty("verification_uri");
        // A missing device_code, user_code or expires_in makes GetProperty throw; a missing
        // interval means polling every 5 seconds.
        return new GoogleDeviceCode(
            root.GetProperty("device_code").GetString()!,
            root.GetProperty("user_code").GetString()!,
            url.GetString()!,
            root.GetProperty("expires_in").GetInt32(),
            root.TryGetProperty("interval", out var interval) ? interval.GetInt32() : 5);
    }

    /// <summary>One poll of the token endpoint; never throws, a failure comes back as Error.</summary>
    public static async Task<GooglePollOutcome> PollTokenAsync(string clientId, string clientSecret, string deviceCode)
    {
        // Everything, including network failures and a token answer without access_token, ends up
        // in the catch below, so the caller's poll loop needs no exception handling.
        try
        {
            var (ok, json) = await PostAsync("/token", new()
            {
                ["client_id"] = clientId,
                ["client_secret"] = clientSecret,
                ["device_code"] = deviceCode,
                ["grant_type"] = "urn:ietf:params:oauth:grant-type:device_code",
            }).ConfigureAwait(false);
            // Passing null means the outcome has an empty refresh token unless Google's answer
            // includes one.
            if (ok) return new GooglePollOutcome(GoogleDeviceFlowStatus.Completed, ReadTokens(json, null));

            // Only a string "error" field is matched; pending and slow_down keep the flow going,
            // and the other known codes end it with a fixed message.
            return ErrorCode(json) switch
            {
                "authorization_pending" => new GooglePollOutcome(GoogleDeviceFlowStatus.Pending),
                "slow_down" => new GooglePollOutcome(GoogleDeviceFlowStatus.SlowDown),
                "access_denied" => new GooglePollOutcome(GoogleDeviceFlowStatus.AccessDenied, ErrorMessage: GoogleDeviceFlowResult.Denied().ErrorMessage),
                "expired_token" => new GooglePollOutcome(GoogleDeviceFlowStatus.Expired, ErrorMessage: GoogleDeviceFlowResult.Expired().ErrorMessage),
                _ => new GooglePollOutcome(GoogleDeviceFlowStatus.Error, ErrorMessage: ParseError(json, "Google refused the sign-in.")),
            };
        }
        catch (Exception ex)
        {
            return new GooglePollOutcome(GoogleDeviceFlowStatus.Error, ErrorMessage: ex.Message);
        }
    }

    /// <summary>Trades the stored refresh token for a new access token; throws with Google's message on refusal.</summary>
    public static async Task<GoogleTokens> RefreshTokenAsync(string clientId, string clientSecret, string refreshToken)
    {
        var (ok, json) = await PostAsync("/token", new()
        {
            ["client_id"] = clientId,
            ["client_secret"] = clientSecret,
            ["refresh_token"] = refreshToken,
            ["grant_type"] = "refresh_token",
        }).ConfigureAwait(false);
        // Rebuilding is left to the caller: a revoked or expired refresh token lands here as an
        // exception with Google's description or the fallback text.
        if (!ok) throw new InvalidOperationException(ParseError(json, "Google refused to refresh the authorization — reconnect the account."));
        // A refresh answer usually carries no new refresh token; the stored one stays valid.
        return ReadTokens(json, refreshToken);
    }

    /// <summary>
    /// The readable message of a Google error body: OAuth's {"error","error_description"} or the
    /// API's {"error":{"message"}}; <paramref name="fallback"/> when there is none.
    /// </summary>
    public static string ParseError(string json, string fallback)
    {
        try
        {
            var root = JsonDocument.Parse(json).RootElement;
            // Empty or non-JSON text is caught below as JsonException, and a non-object root
            // returns the fallback, so callers can pass any response body.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("error", out var error)) return fallback;
            if (error.ValueKind == JsonValueKind.Object)
                return error.TryGetProperty("message", out var m) && m.GetString() is { Length: > 0 } message ? message : fallback;
            // The description is preferred over the bare code:
            // {"error":"invalid_grant","error_description":"Bad Request"} gives "Bad Request",
            // while {"error":"invalid_grant"} alone gives "invalid_grant".
            if (root.TryGetProperty("error_description", out var d) && d.GetString() is { Length: > 0 } description) return description;
            return error.GetString() is { Length: > 0 } code ? code : fallback;
        }
        catch (JsonException)
        {
            return fallback;
        }
    }

    /// <summary>
    /// Returns the OAuth error code only when "error" is a string; the nested API form or an
    /// unparsable body gives null, which PollTokenAsync treats as a general error.
    /// </summary>
    private static string? ErrorCode(string json)
    {
        try
        {
            var root = JsonDocument.Parse(json).RootElement;
            return root.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// With currentRefreshToken "abc" and an answer lacking refresh_token the result keeps "abc";
    /// with null and no refresh_token it holds "". A missing expires_in is taken as 3600 seconds.
    /// </summary>
    private static GoogleTokens ReadTokens(string json, string? currentRefreshToken)
    {
        var root = JsonDocument.Parse(json).RootElement;
        var refresh = root.TryGetProperty("refresh_token", out var r) ? r.GetString() : currentRefreshToken;
        return new GoogleTokens(
            root.GetProperty("access_token").GetString()!,
            refresh ?? "",
            root.TryGetProperty("expires_in", out var e) ? e.GetInt32() : 3600);
    }

    /// <summary>
    /// The base URL's trailing slash is trimmed because each path starts with "/"; any HTTP status
    /// returns normally with its body, and only transport errors or timeouts throw.
    /// </summary>
    private static async Task<(bool Ok, string Json)> PostAsync(string path, Dictionary<string, string> form)
    {
        using var response = await Http.PostAsync(GoogleOAuthDefaults.OAuthBaseUrl.TrimEnd('/') + path, new FormUrlEncodedContent(form)).ConfigureAwait(false);
        return (response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync().ConfigureAwait(false));
    }
}
