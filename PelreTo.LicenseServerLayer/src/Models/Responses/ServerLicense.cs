using Newtonsoft.Json;
using PelreTo.DatabaseLayer.Models;

namespace PelreTo.LicenseServerLayer.Models.Responses;

/// <summary>
/// Licence record the server returns; it is stored locally as a <see cref="License"/>.
/// </summary>
public class ServerLicense
{
    [JsonProperty("license_key")]
    public string LicenseKey { get; set; } = "";

    [JsonProperty("server_id")]
    public string ServerID { get; set; } = "";

    [JsonProperty("expiration_date")]
    public DateOnly? ExpirationDate { get; set; }

    [JsonProperty("minimum_allowed_version")]
    public string? MinimumAllowedVersion { get; set; }

    [JsonProperty("devices")]
    public List<ServerDevice> Devices { get; set; } = [];
}
