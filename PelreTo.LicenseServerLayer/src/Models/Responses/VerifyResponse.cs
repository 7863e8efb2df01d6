/*
 * Verification reply with a message and an optional expiration date, kept as an unparsed string.
 */
using Newtonsoft.Json;

namespace PelreTo.LicenseServerLayer.Models.Responses;

public class VerifyResponse
{
    [JsonProperty("message")]
    public string Message {  get; set; } = "";

    [JsonProperty("expiration_date")]
    public string? ExpirationDate { get; set; }
}
