using Newtonsoft.Json;
using PelreTo.DatabaseLayer.Helpers;
using PelreTo.DatabaseLayer.Models;
using PelreTo.LicenseServerLayer.Extensions;
using PelreTo.LicenseServerLayer.Helpers;
using PelreTo.LicenseServerLayer.Models.Responses;
using System.Text;

namespace PelreTo.LicenseServerLayer;

/// <summary>
/// Client of the licence server: fetches (activates) the licence of a key for this machine,
/// verifies a stored licence and sends support requests. A refusal throws
/// <see cref="Exceptions.SimpleHttpResponseException"/> carrying the server's error body.
/// </summary>
public static class LicenseServerService
{
    /// <summary>
    /// Base URL of the licence server. The program's start sets it from configuration
    /// "LicenseServer:Url"; while it is unset every call fails.
    /// </summary>
    public static string? BaseUrl { get; set; }

    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Asks the server for the licence of the key bound to this machine and stores it. An empty
    /// key means the stored licence's key. False when there is no key or the answer holds no licence.
    /// </summary>
    public static async Task<bool> GetServerLicenceAsync(string key)
    {
        if (string.IsNullOrEmpty(key))
            key = License.GetLicenseInfo()?.LicenseKey ?? "";

        if (string.IsNullOrEmpty(key))
        {
            LicenseLogger.LogWarning("[LicenseServer] GetServerLicenceAsync - no licence key given or stored");
            return false;
        }

        var json = await PostAsync("api/license/activate", new
        {
            license_key = key,
            server_id = DeviceSerial.GetDeviceSerial()
        });

        var serverLicense = JsonConvert.DeserializeObject<LicenseServerResponse>(json)?.License;
        if (serverLicense is null || string.IsNullOrEmpty(serverLicense.LicenseKey))
        {
            LicenseLogger.LogWarning("[LicenseServer] GetServerLicenceAsync - the answer holds no licence");
            return false;
        }

        License.SaveLicenseInfo(new License
        {
            ServerID = serverLicense.ServerID,
            LicenseKey = serverLicense.LicenseKey,
            ExpirationDate = serverLicense.ExpirationDate,
            MinimumAllowedVersion = serverLicense.MinimumAllowedVersion,
            Devices = serverLicense.Devices.Select(ToSupportedDevice).ToList()
        });
        LicenseLogger.LogInfo($"[LicenseServer] Licence stored, expires {serverLicense.ExpirationDate}, {serverLicense.Devices.Count} device type(s)");
        return true;
    }

    public static async Task<VerifyResponse> VerifyAsync(string licenseKey, string serverId)
    {
        var json = await PostAsync("api/license/verify", new
        {
            license_key = licenseKey,
            server_id = serverId
        });
        return JsonConvert.DeserializeObject<VerifyResponse>(json) ?? new VerifyResponse();
    }

    public static async Task<bool> ContactSupportAsync(string key, string serverId, string problemType, string? message = null, string? contactEmail = null)
    {
        await PostAsync("api/license/contact-support", new
        {
            license_key = key,
            server_id = serverId,
            problem_type = problemType,
            message,
            contact_email = contactEmail
        });
        return true;
    }

    /// <summary>
    /// The licensed device types are kept in supported_devices under the server's ID; a type
    /// already stored under another ID keeps its local one.
    /// </summary>
    private static SupportedDevice ToSupportedDevice(ServerDevice device)
    {
        var saved = SupportedDevice.SaveDevice(new SupportedDevice { ID = device.ID, Name = device.Name, Class = device.Class });
        return new SupportedDevice { ID = saved?.ID ?? device.ID, Name = device.Name, Class = device.Class, Count = device.Count };
    }

    private static async Task<string> PostAsync(string route, object body)
    {
        if (string.IsNullOrWhiteSpace(BaseUrl))
            throw new InvalidOperationException("The licence server URL is not configured (LicenseServer:Url)");

        var url = BaseUrl.TrimEnd('/') + "/" + route;
        var client = HttpHelper.HttpClientFactory.CreateClient();
        client.Timeout = RequestTimeout;

        try
        {
            using var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            using var response = await client.PostAsync(url, content);
            response.EnsureIsSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            LicenseLogger.LogError($"[LicenseServer] POST {url} failed: {ex.Message}", "", ex.ToString());
            throw;
        }
    }
}
