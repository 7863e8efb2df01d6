/*
 * Shape of the license server's JSON error body, mapped by Newtonsoft through snake_case names.
 * The nested objects explain a refusal (disabled, expired, or reassignment limits) and stay null
 * when the server omits them.
 */
using Newtonsoft.Json;

namespace PelreTo.LicenseServerLayer.Models.Responses;

public class ErrorResponse
{
    /// <summary>
    /// The default survives only when the JSON has no "message" key; an explicit null replaces it.
    /// </summary>
    [JsonProperty("message")]
    public string Message { get; set; } = "no response error message";

    [JsonProperty("errors")]
    public string[] Errors { get; set; } = [];

    [JsonProperty("disabled")]
    public DisabledInfo? Disabled { get; set; }

    [JsonProperty("expired")]
    public ExpiredInfo? Expired { get; set; }

    [JsonProperty("reassignment")]
    public ReassignmentInfo? Reassignment { get; set; }

    public class DisabledInfo
    {
        /// <summary>
        /// Dates are kept as raw strings, and no parsing happens here.
        /// </summary>
        [JsonProperty("disabled_at")]
        public string? DisabledAt { get; set; }
    }

    public class ExpiredInfo
    {
        [JsonProperty("expiration_date")]
        public string? ExpirationDate { get; set; }
    }

    /// <summary>
    /// Information about reassignment eligibility and timing
    /// </summary>
    public class ReassignmentInfo
    {
        [JsonProperty("allowed")]
        public bool Allowed { get; set; }

        [JsonProperty("wait_hours_required")]
        public int WaitHoursRequired { get; set; }

        /// <summary>
        /// This is in seconds while WaitHoursRequired is in hours, so 5400 here means 1.5 hours.
        /// </summary>
        [JsonProperty("remaining_wait_seconds")]
        public int RemainingWaitSeconds { get; set; }

        [JsonProperty("next_allowed_at")]
        public string? NextAllowedAt { get; set; }

        [JsonProperty("current_attempt")]
        public int CurrentAttempt { get; set; }

        [JsonProperty("reason")]
        public string Reason { get; set; } = "";
    }
}
