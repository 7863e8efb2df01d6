/*
 * Successful license-server reply: a message plus the license record, which defaults to a new
 * ServerLicense when absent.
 */
using Newtonsoft.Json;

namespace PelreTo.LicenseServerLayer.Models.Responses;

public class LicenseServerResponse
{
    [JsonProperty("message")]
    public string Message { get; set; } = "";

    [JsonProperty("license")]
    public ServerLicense License { get; set; } = new();
}
