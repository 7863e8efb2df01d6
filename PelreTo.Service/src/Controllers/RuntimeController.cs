/*
 * Exposes the device runtime over HTTP to callers that meet the MonitorDevices policy: it lists
 * running devices, reads one device's status, disconnects, retries or removes a device, restarts
 * the runtime, sends a manual message and reports a health summary. Every action delegates to the
 * injected IDeviceRuntimeFacade and wraps the result in an anonymous object or RuntimeHealthDto.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using PelreTo.Facades;
using PelreTo.DTOs;

namespace PelreTo.Controllers;

[ApiController]
[Route("api/runtime")]
[Authorize(Policy = "MonitorDevices")]
public class RuntimeController : ControllerBase
{
    private readonly IDeviceRuntimeFacade _runtime;
    /// <summary>
    /// Static, so it is set once for the process rather than per request, since controllers are
    /// created per request; GetHealth measures uptime from it.
    /// </summary>
    private static readonly DateTime _startedAt = DateTime.UtcNow;

    public RuntimeController(IDeviceRuntimeFacade runtime)
    {
        _runtime = runtime;
    }

    [HttpGet("devices")]
    public ActionResult<object> GetRunningDevices()
    {
        // Flattens each running device's analyzer settings into one object, and sends the status
        // as the enum name rather than its number.
        return Ok(new
        {
            devices = _runtime.GetRunningDevices().Select(d => new
            {
                analyzerId = d.DeviceAnalyzer.ID,
                name = d.DeviceAnalyzer.Name,
                status = d.Status.ToString(),
                connectionType = d.DeviceAnalyzer.ConnectionType,
                tcpIPType = d.DeviceAnalyzer.TcpIPType,
                port = d.DeviceAnalyzer.Port,
                ipAddress = d.DeviceAnalyzer.IPAddress,
                useTestEnvironment = d.DeviceAnalyzer.UseTestEnvironment
            })
        });
    }

    [HttpGet("status/{analyzerId}")]
    public ActionResult<object> GetDeviceStatus(int analyzerId)
    {
        var status = _runtime.GetDeviceStatus(analyzerId);
        // A null status means the facade does not know this analyzer ID, which becomes a 404.
        if (status == null)
        {
            return NotFound(new { message = $"Device with analyzer ID {analyzerId} not found." });
        }

        return Ok(new { analyzerId, status = status.ToString() });
    }

    [HttpPost("disconnect/{analyzerId}")]
    public IActionResult DisconnectDevice(int analyzerId)
    {
        // There is no existence check here, so the response is 200 for any ID unless the facade
        // throws.
        _runtime.DisconnectDevice(analyzerId);
        return Ok(new { message = $"Device {analyzerId} disconnected." });
    }

    [HttpPost("retry/{analyzerId}")]
    public IActionResult RetryDevice(int analyzerId)
    {
        _runtime.RequestDeviceRetry(analyzerId);
        return Ok(new { message = $"Retry requested for device {analyzerId}." });
    }

    [HttpDelete("devices/{analyzerId}")]
    public IActionResult RemoveDeviceFromRuntime(int analyzerId)
    {
        _runtime.RemoveDeviceFromRuntime(analyzerId);
        return NoContent();
    }

    [HttpGet("health")]
    public ActionResult<RuntimeHealthDto> GetHealth()
    {
        var lastAlive = _runtime.GetLastAliveTimestamp();
        var devices = _runtime.GetRunningDevices();
        // Uptime is whole seconds between now and _startedAt. For example, a start at 10:00:00 and
        // a call at 10:02:30 give 150.
        var uptime = (int)((DateTimeOffset.UtcNow.ToUnixTimeSeconds()) - new DateTimeOffset(_startedAt).ToUnixTimeSeconds());

        // Healthy only while the last-alive Unix timestamp is under 60 seconds old. A value 75
        // seconds old gives false.
        bool isHealthy = (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - lastAlive) < 60;

        return Ok(new RuntimeHealthDto
        {
            LastAliveTimestamp = lastAlive,
            DeviceCount = devices.Count,
            IsHealthy = isHealthy,
            UptimeSeconds = uptime
        });
    }

    [HttpPost("restart")]
    public IActionResult RestartRuntime()
    {
        _runtime.RestartRuntime();
        return Ok(new { message = "Runtime restarted." });
    }

    [HttpPost("send-message")]
    public IActionResult SendMessage([FromBody] SendMessageRequest request)
    {
        // Device and SampleNumber go to the facade unchanged; this action does not validate them.
        _runtime.SendManualMessage(request.Device, request.SampleNumber);
        return Ok(new { message = "Manual message sent." });
    }
}
