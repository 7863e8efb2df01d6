/*
 * Handles license status, key updates, support requests and recovery when more analyzers exist for
 * a device type than the license allows. The validation, update, reactivation, support and
 * overflow endpoints opt out of the class-level authorization. In the overflow flow, a caller
 * first posts credentials to overflow-session. That endpoint enforces lockout and password checks,
 * requires the UpdateLicense permission and issues a token from OverflowSessionService. Later
 * calls send that token in the X-Overflow-Token header, or come from a signed-in principal with
 * the UpdateLicense claim, to list the type's analyzers and delete enough of them. Failed-login
 * counters and lock timestamps live on the user record and are saved through the configuration
 * facade.
 */
using System.Globalization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using PelreTo.DatabaseLayer.Models;
using PelreTo.DatabaseLayer.Helpers;
using PelreTo.DTOs;
using PelreTo.Enums.UI;
using PelreTo.Facades;
using PelreTo.Models;
using PelreTo.Operations;
using PelreTo.Services;

namespace PelreTo.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public class LicenseController : ControllerBase
{
    private const string OverflowTokenHeader = "X-Overflow-Token";
    /// <summary>
    /// A counter at or above this value sets LockedUntil. Counting from zero, the fifth consecutive
    /// wrong password locks the account.
    /// </summary>
    private const int MaxFailedAttempts = 5;
    /// <summary>
    /// The lock runs for this many minutes from the failing attempt and is stored as UTC round-trip
    /// text.
    /// </summary>
    private const int LockoutDurationMinutes = 15;

    private readonly IConfigurationFacade _config;
    private readonly ILicenseService _licenseService;
    private readonly IDataAccessFacade _data;
    private readonly OverflowSessionService _overflowSessions;
    private readonly ILogger<LicenseController> _logger;

    public LicenseController(IConfigurationFacade config, ILicenseService licenseService, IDataAccessFacade data, OverflowSessionService overflowSessions, ILogger<LicenseController> logger)
    {
        _config = config;
        _licenseService = licenseService;
        _data = data;
        _overflowSessions = overflowSessions;
        _logger = logger;
    }

    [HttpGet]
    public async Task<ActionResult> GetCurrent()
    {
        var isValid = await _config.GetServerLicenceAsync("");
        return Ok(new { isValid });
    }

    [HttpGet("info")]
    public ActionResult GetInfo()
    {
        var license = _config.GetLicenseInfo();
        // With no license loaded, the caller still gets 200 with an empty DTO rather than 404.
        if (license is null)
            return Ok(new LicenseInfoResponseDto());

        // Only callers holding the CliAccess permission claim get the full record. Everyone else
        // sees a masked key and the expiration, with the server ID, device list and minimum
        // version set to null.
        var isCli = User.HasClaim("permission", "CliAccess");
        return isCli ? Ok(MapToDto(license)) : Ok(new LicenseInfoResponseDto
        {
            ServerID = null,
            LicenseKey = LicenseValidationService.MaskKey(license.LicenseKey),
            ExpirationDate = license.ExpirationDate?.ToString(),
            Devices = null,
            MinimumAllowedVersion = null
        });
    }

    [HttpGet("device-count/{deviceTypeId}")]
    public ActionResult<int> GetDeviceCount(int deviceTypeId)
    {
        return _config.GetLicenseDeviceCount(deviceTypeId);
    }

    [HttpGet("validate")]
    [AllowAnonymous]
    public ActionResult<LicenseValidationResult> Validate()
    {
        return Ok(LicenseValidationService.PerformLocalValidation());
    }

    [HttpPost("update")]
    [AllowAnonymous]
    public async Task<ActionResult<LicenseUpdateResult>> UpdateLicense([FromBody] LicenseUpdateRequest request)
    {
        // The length is checked before calling the service, so a malformed key returns 400 without
        // any update attempt.
        if (string.IsNullOrWhiteSpace(request.LicenseKey) || request.LicenseKey.Length != 29)
        {
            return BadRequest(new LicenseUpdateResult
            {
                Success = false,
                Error = "License key must be exactly 29 characters"
            });
        }

        var result = await _licenseService.UpdateAsync(request.LicenseKey);
        if (result.Success)
        {
            return Ok(new LicenseUpdateResult { Success = true, ValidationResult = result.ValidationResult });
        }

        // Status mapping: success gives 200; a failure with a validation result gives 503 for
        // SoftwareTemporarilyUnavailable and 422 otherwise. A failure without a validation result
        // still returns 200, so clients must read Success.
        if (result.ValidationResult is not null)
        {
            if (result.ValidationResult.ErrorType == LicenseErrorType.SoftwareTemporarilyUnavailable)
                return StatusCode(503, new LicenseUpdateResult
                {
                    Success = false,
                    Error = result.Error,
                    ValidationResult = result.ValidationResult
                });

            return UnprocessableEntity(new LicenseUpdateResult
            {
                Success = false,
                Error = result.Error,
                ValidationResult = result.ValidationResult
            });
        }

        return Ok(new LicenseUpdateResult { Success = false, Error = result.Error });
    }

    [HttpPost("reactivate")]
    [AllowAnonymous]
    public async Task<ActionResult<LicenseValidationResult>> ReactivateLicense()
    {
        var result = await _licenseService.ReactivateAsync();
        return Ok(result);
    }

    [HttpPost("overflow-session")]
    [AllowAnonymous]
    public ActionResult<OverflowSessionResponse> CreateOverflowSession(
        [FromBody] OverflowSessionRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Username) || string.IsNullOrWhiteSpace(request.Password))
            return BadRequest(new { message = "Username and password are required" });

        var user = _config.GetUserByUserName(request.Username);
        // ID 0 is treated as no such user. Unknown and inactive accounts get the same message as a
        // wrong password.
        if (user.ID == 0 || !user.Active)
            return Unauthorized(new { message = "Invalid username or password" });

        // A lock that is unparseable or already past is cleared, and the counter is reset before
        // the password check. The user therefore starts a fresh run of five attempts.
        if (user.LockedUntil is not null)
        {
            if (DateTime.TryParse(user.LockedUntil, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var lockedUntil) && lockedUntil > DateTime.UtcNow)
                return Unauthorized(new { message = "Account is locked. Try again later." });

            user.FailedAttempts = 0;
            user.LockedUntil = null;
            _config.SaveUser(user);
        }

        // Each failure increments and saves the counter. Example: a counter at 4 plus a wrong
        // password becomes 5, which stores a lock 15 minutes after now.
        if (!_config.CheckUserLogin(request.Password, user.Password))
        {
            user.FailedAttempts++;
            if (user.FailedAttempts >= MaxFailedAttempts)
                user.LockedUntil = DateTime.UtcNow.AddMinutes(LockoutDurationMinutes).ToString("O");
            _config.SaveUser(user);
            return Unauthorized(new { message = "Invalid username or password" });
        }

        // Failures are reset on a correct password even when the permission check below then
        // refuses the request.
        user.FailedAttempts = 0;
        user.LockedUntil = null;
        _config.SaveUser(user);

        // The permission is checked only after the credentials pass, so valid credentials without
        // UpdateLicense get 403 instead of 401.
        if (!_config.GetPermissionsByUserId(user.ID).Any(p => p.Permission == "UpdateLicense"))
            return StatusCode(403, new { message = "This account is not allowed to resolve analyzer overflow" });

        var token = _overflowSessions.Create(user.ID, user.UserName!);
        _logger.LogWarning("Overflow session issued to user {UserName} (ID {UserId}) for analyzer overflow resolution.", user.UserName, user.ID);
        return Ok(new OverflowSessionResponse
        {
            Token = token,
            UserName = user.UserName!,
            ExpiresInMinutes = 20
        });
    }

    [HttpGet("overflow-analyzers")]
    [AllowAnonymous]
    public ActionResult<IEnumerable<OverflowAnalyzerDto>> GetOverflowAnalyzers([FromQuery] int supportedDeviceId)
    {
        // Either form of authority is enough here; the actor name is discarded because nothing is
        // changed or logged.
        if (!TryGetOverflowAuthority(out _))
            return Unauthorized(new { message = "Overflow session required" });

        var analyzers = _data.SearchAnalyzers(supportedDeviceId: supportedDeviceId);

        return Ok(analyzers.Select(a => new OverflowAnalyzerDto
        {
            Id = a.ID,
            Name = a.Name
        }));
    }

    [HttpPost("resolve-overflow")]
    [AllowAnonymous]
    public ActionResult<ResolveOverflowResponse> ResolveOverflow(
        [FromBody] ResolveOverflowRequest request)
    {
        if (!TryGetOverflowAuthority(out var actor))
            return Unauthorized(new { message = "Authentication required: sign in with an overflow session or an account with UpdateLicense permission" });

        if (request.DeleteAnalyzerIds == null || request.DeleteAnalyzerIds.Count == 0)
        {
            return BadRequest(new ResolveOverflowResponse
            {
                Success = false,
                Error = "No analyzers specified"
            });
        }

        // The license's device entry supplies Count, the number of analyzers of this type the
        // license allows.
        var device = _config.GetCurrentLicense()?.Devices?
            .FirstOrDefault(d => d.ID == request.SupportedDeviceId);
        if (device == null)
        {
            return BadRequest(new ResolveOverflowResponse
            {
                Success = false,
                Error = "Device type not found in license"
            });
        }

        var analyzersOfType = _data.SearchAnalyzers(supportedDeviceId: request.SupportedDeviceId);

        // Filtering within this device type means IDs belonging to other types are never matched.
        var analyzersToDelete = analyzersOfType
            .Where(a => request.DeleteAnalyzerIds.Contains(a.ID))
            .ToList();

        // A mismatch also covers IDs that do not exist, belong to another type, or are repeated in
        // the request, because each analyzer can match only once.
        if (analyzersToDelete.Count != request.DeleteAnalyzerIds.Count)
        {
            return BadRequest(new ResolveOverflowResponse
            {
                Success = false,
                Error = "Some analyzers not found"
            });
        }

        // Example: 7 analyzers against a licensed count of 5. Deleting 1 leaves 6, which is more
        // than 5, so the error says at least 2 must be deleted. Deleting 2 leaves 5, which is
        // accepted.
        var remaining = analyzersOfType.Count - analyzersToDelete.Count;
        if (remaining > device.Count)
        {
            var needed = analyzersOfType.Count - device.Count;
            return BadRequest(new ResolveOverflowResponse
            {
                Success = false,
                Error = $"Must delete at least {needed} analyzers"
            });
        }

        // Deletion starts only after every check has passed. Each analyzer is deleted and logged
        // with the acting user in turn.
        foreach (var analyzer in analyzersToDelete)
        {
            _data.DeleteAnalyzer(analyzer);
            _logger.LogWarning("ResolveOverflow: Deleted overflow analyzer {Name} (ID: {Id}) for device {Device} by {Actor}.",
                analyzer.Name, analyzer.ID, device.Name, actor);
        }

        return Ok(new ResolveOverflowResponse
        {
            Success = true
        });
    }

    /// <summary>
    /// An authenticated principal with the UpdateLicense claim is checked first. Otherwise the
    /// header token is tried, and a validated session supplies its user name as the actor.
    /// </summary>
    private bool TryGetOverflowAuthority(out string actor)
    {
        if (User.Identity?.IsAuthenticated == true &&
            User.HasClaim("permission", "UpdateLicense"))
        {
            actor = User.Identity.Name ?? "authenticated user";
            return true;
        }

        // An absent header gives a null token, which is passed to Validate as is.
        var token = Request.Headers[OverflowTokenHeader].FirstOrDefault();
        var session = _overflowSessions.Validate(token);
        if (session is not null)
        {
            actor = session.UserName;
            return true;
        }

        actor = "";
        return false;
    }

    [HttpPost("contact-support")]
    [AllowAnonymous]
    public async Task<ActionResult> ContactSupport([FromBody] ContactSupportRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.ProblemType))
            return BadRequest(new { success = false, message = "Problem type is required" });

        // The installed license's key takes precedence over the one in the request. An empty
        // string is sent when neither is present.
        var licenseKey = _config.GetLicenseInfo()?.LicenseKey ?? request.LicenseKey ?? "";
        var deviceSerial = DeviceSerial.GetDeviceSerial();

        try
        {
            var success = await _config.ContactSupportAsync(
                licenseKey,
                deviceSerial,
                request.ProblemType,
                request.Message,
                request.ContactEmail);

            return success
                ? Ok(new { success = true, message = "Support request submitted successfully" })
                : StatusCode(500, new { success = false, message = "Failed to submit support request" });
        }
        catch
        {
            return StatusCode(500, new { success = false, message = "Failed to submit support request" });
        }
    }

    /// <summary>
    /// Used only for CliAccess callers. Device entries are flattened to ID, name and count.
    /// </summary>
    private static LicenseInfoResponseDto MapToDto(License license) => new()
    {
        ServerID = license.ServerID,
        LicenseKey = license.LicenseKey,
        ExpirationDate = license.ExpirationDate?.ToString(),
        Devices = license.Devices?
            .Select(d => new DeviceInfoDto { Id = d.ID, Name = d.Name, Count = d.Count })
            .ToList(),
        MinimumAllowedVersion = license.MinimumAllowedVersion
    };
}
