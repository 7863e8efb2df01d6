using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;

namespace PelreTo.Middleware;

/// <summary>
/// Lets the CLI in with the configured key (WebApi:ApiKey) sent as header X-API-Key or cookie
/// api_key: the request then runs as a principal with AuthMethod=ApiKey and every permission.
/// No key configured or none sent: the request passes unchanged; a wrong key gets 401.
/// </summary>
public class ApiKeyMiddleware
{
    private static readonly string[] Permissions =
    [
        "Dashboard", "SecurityUsers", "SecurityUserPermissions", "SettingsAnalyzers", "BackupManager",
        "MonitorDevices", "LogViewer", "NameTranslation", "SettingsTestsData", "SettingsCopyTests",
        "SettingsConnectionLis", "LISTest", "SettingsDeviceTestLists", "UpdateLicense", "ExtraOptions",
        "FirewallDiagnostics", "TCPTest", "CliAccess"
    ];

    private readonly RequestDelegate _next;
    private readonly IConfiguration _configuration;

    public ApiKeyMiddleware(RequestDelegate next, IConfiguration configuration)
    {
        _next = next;
        _configuration = configuration;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        var configuredKey = _configuration["WebApi:ApiKey"];
        string? sentKey = context.Request.Headers["X-API-Key"].FirstOrDefault() ?? context.Request.Cookies["api_key"];

        if (string.IsNullOrEmpty(configuredKey) || string.IsNullOrEmpty(sentKey))
        {
            await _next(context);
            return;
        }

        if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(sentKey), Encoding.UTF8.GetBytes(configuredKey)))
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            await context.Response.WriteAsJsonAsync(new { success = false, error = "Invalid API key" });
            return;
        }

        var claims = new List<Claim> { new("AuthMethod", "ApiKey"), new(ClaimTypes.Name, "api-key") };
        claims.AddRange(Permissions.Select(p => new Claim("permission", p)));
        context.User = new ClaimsPrincipal(new ClaimsIdentity(claims, "ApiKey"));
        await _next(context);
    }
}
