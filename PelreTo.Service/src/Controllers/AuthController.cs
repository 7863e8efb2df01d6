/*
 * Handles cookie sign-in, sign-out, password changes and the current-user profile for the API.
 * Login looks the user up through the configuration facade and enforces a failed-attempt lockout
 * that is stored on the user record. On success it writes a cookie whose claims carry the user ID,
 * the names and each permission. The password-change and profile endpoints parse the
 * NameIdentifier claim from that cookie back to an int and reload the user by ID. Changes to
 * attempts, lock time or password are persisted with SaveUser.
 */
using PelreTo.DatabaseLayer.Helpers;
using PelreTo.DatabaseLayer.Models;
using PelreTo.DTOs;
using PelreTo.Facades;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Globalization;
using System.Security.Claims;

namespace PelreTo.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    [Authorize] // Default: all endpoints require auth unless [AllowAnonymous]
    public class AuthController : ControllerBase
    {
        private readonly IConfigurationFacade _config;
        private readonly IConfiguration _configuration;

        /// <summary>
        /// Five consecutive failures lock the account, and the lock lasts 15 minutes from the
        /// failure that triggered it.
        /// </summary>
        private const int MAX_FAILED_ATTEMPTS = 5;
        private const int LOCKOUT_DURATION_MINUTES = 15;

        public AuthController(IConfigurationFacade config, IConfiguration configuration)
        {
            _config = config;
            _configuration = configuration;
        }

        /// <summary>
        /// Login endpoint - returns a cookie-based auth session.
        /// </summary>
        [HttpPost("login")]
        [AllowAnonymous]
        public async Task<ActionResult<object>> Login([FromBody] LoginRequest request)
        {
            // Blank or whitespace-only credentials are rejected before any lookup, so no attempt
            // counter changes.
            if (string.IsNullOrWhiteSpace(request.Username) || string.IsNullOrWhiteSpace(request.Password))
                return BadRequest(new { success = false, error = "Username and password are required" });

            var user = _config.GetUserByUserName(request.Username);

            // An ID of 0 is treated as no matching user. Unknown and inactive accounts get the
            // same message as a wrong password.
            if (user.ID == 0)
                return Unauthorized(new { success = false, error = "Invalid username or password" });

            if (!user.Active)
                return Unauthorized(new { success = false, error = "Invalid username or password" });

            // Check lockout
            if (user.LockedUntil != null)
            {
                // The stored lock time is the round-trip string written below, and
                // AdjustToUniversal reads it back as UTC so it compares with UtcNow. If the time
                // has passed, or does not parse, the code falls through and clears the lock.
                if (DateTime.TryParse(user.LockedUntil, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var lockExpiry))
                {
                    if (lockExpiry > DateTime.UtcNow)
                        return Unauthorized(new { success = false, error = "Account is locked. Try again later." });
                }

                // Lockout expired — reset counter
                user.FailedAttempts = 0;
                user.LockedUntil = null;
                // The clearing is saved before the password check, so a failure below starts
                // counting again from 1.
                _config.SaveUser(user);
            }

            // Validate password
            if (!_config.CheckUserLogin(request.Password, user.Password))
            {
                // Increment failed attempts
                user.FailedAttempts++;

                // Example: with four earlier failures, this failure makes the count 5, which meets
                // the limit, so LockedUntil becomes now plus 15 minutes. The count itself stays at
                // 5 until the lock is cleared.
                if (user.FailedAttempts >= MAX_FAILED_ATTEMPTS)
                {
                    user.LockedUntil = DateTime.UtcNow.AddMinutes(LOCKOUT_DURATION_MINUTES).ToString("O");
                }

                // The counter is saved on every failure, whether or not a lock was set.
                _config.SaveUser(user);
                return Unauthorized(new { success = false, error = "Invalid username or password" });
            }

            // Success — reset failed attempts
            user.FailedAttempts = 0;
            user.LockedUntil = null;
            // Success clears both the counter and the lock, even when they were already empty.
            _config.SaveUser(user);

            // Build claims
            var claims = new List<Claim>
            {
                new Claim(ClaimTypes.NameIdentifier, user.ID.ToString()),
                new Claim(ClaimTypes.Name, user.UserName ?? ""),
                new Claim(ClaimTypes.GivenName, user.Name ?? "")
            };

            // Add permissions as claims
            var permissions = _config.GetPermissionsByUserId(user.ID);
            foreach (var p in permissions)
            {
                // Each permission becomes its own claim of type permission, so a user with three
                // permissions carries three such claims.
                claims.Add(new Claim("permission", p.Permission));
            }

            var identity = new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme);
            var principal = new ClaimsPrincipal(identity);
            // SignInAsync issues the authentication cookie, which carries the permissions as they
            // stand at this moment.
            await HttpContext.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, principal);

            return Ok(new
            {
                success = true,
                userName = user.UserName,
                userID = user.ID,
                name = user.Name,
                active = user.Active
            });
        }

        /// <summary>
        /// Logout - clears cookie auth and the API key cookie
        /// </summary>
        [HttpPost("logout")]
        [AllowAnonymous]
        public async Task<IActionResult> Logout()
        {
            await HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
            // Besides ending the cookie session, this removes the api_key cookie. Both steps run
            // even for an unauthenticated caller.
            Response.Cookies.Delete("api_key");
            return Ok(new { success = true, message = "Logged out successfully" });
        }

        /// <summary>
        /// Change own password (requires current password)
        /// </summary>
        [HttpPost("change-own-password")]
        public ActionResult<object> ChangeOwnPassword([FromBody] ChangeOwnPasswordRequest request)
        {
            // Get user ID from the claims identity
            var userIdClaim = User.FindFirstValue(ClaimTypes.NameIdentifier);
            // The user ID comes from the NameIdentifier claim written at login. A missing or
            // non-numeric value is answered as unauthenticated.
            if (string.IsNullOrEmpty(userIdClaim) || !int.TryParse(userIdClaim, out var userId))
                return Unauthorized(new { success = false, error = "Authentication required" });

            if (string.IsNullOrWhiteSpace(request.CurrentPassword))
                return BadRequest(new { success = false, error = "Current password is required" });
            if (string.IsNullOrWhiteSpace(request.NewPassword))
                return BadRequest(new { success = false, error = "New password is required" });

            var user = PelreTo.DatabaseLayer.Models.User.GetUserByID(userId);
            if (user.ID == 0)
                return NotFound(new { success = false, error = "User not found" });

            // The current password must verify against the stored hash before a new hash replaces
            // it.
            if (!_config.CheckUserLogin(request.CurrentPassword, user.Password))
                return BadRequest(new { success = false, error = "Current password is incorrect" });

            // Only the password changes here; the failed-attempt count and lock time are saved as
            // loaded.
            user.Password = PasswordHash.CreateHash(request.NewPassword);
            _config.SaveUser(user);

            return Ok(new { success = true, message = "Password changed successfully" });
        }

        /// <summary>
        /// Admin reset a user's password (requires SecurityUsers permission)
        /// </summary>
        [HttpPost("admin-reset-password")]
        [Authorize(Policy = "SecurityUsers")]
        public ActionResult<object> AdminResetPassword([FromBody] AdminResetPasswordRequest request)
        {
            // Unlike the self-service change, no current password is needed; access rests on the
            // SecurityUsers policy on this action.
            var user = PelreTo.DatabaseLayer.Models.User.GetUserByID(request.UserId);
            if (user.ID == 0)
                return NotFound(new { success = false, error = "User not found" });

            user.Password = PasswordHash.CreateHash(request.NewPassword);
            _config.SaveUser(user);

            return Ok(new { success = true, message = "Password reset successfully" });
        }

        /// <summary>
        /// Return the current authenticated user's profile and permissions.
        /// </summary>
        [HttpGet("me")]
        public ActionResult<object> GetCurrentUser()
        {
            // Principals with an AuthMethod claim of ApiKey have no user lookup and get only their
            // auth method back.
            if (User.FindFirstValue("AuthMethod") == "ApiKey")
            {
                return Ok(new { authMethod = "apiKey" });
            }

            var userIdClaim = User.FindFirstValue(ClaimTypes.NameIdentifier);
            if (string.IsNullOrEmpty(userIdClaim))
                return Unauthorized(new { success = false, error = "Authentication required" });
            if (!int.TryParse(userIdClaim, out var userId))
                return Unauthorized(new { success = false, error = "Authentication required" });

            var user = PelreTo.DatabaseLayer.Models.User.GetUserByID(userId);
            if (user.ID == 0)
                return NotFound(new { success = false, error = "User not found" });

            // Load permissions
            var permissions = _config.GetPermissionsByUserId(user.ID)
                .Select(p => p.Permission)
                .ToList();

            // Permissions are reloaded from storage rather than read from the cookie claims, so
            // the list reflects current assignments.
            return Ok(new
            {
                userID = user.ID,
                userName = user.UserName,
                name = user.Name,
                active = user.Active,
                permissions
            });
        }
    }

    /// <summary>
    /// Request body for Login. Both properties default to empty strings, which the blank check in
    /// Login rejects.
    /// </summary>
    public class LoginRequest
    {
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
    }
}
