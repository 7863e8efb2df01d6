using System;
using PelreTo.DatabaseLayer.Models;

namespace PelreTo.CLI.Services;

/// <summary>
/// Result of a CLI authentication attempt.
/// </summary>
public record CliAuthResult(bool Success, User? User = null, string? ErrorMessage = null);

/// <summary>
/// Simplified authentication service for CLI TUI.
/// Authenticates against the same DB User model as the Web API
/// but skips anti-forgery tokens and cookie auth.
/// </summary>
public sealed class CliAuthenticationService
{
    private static readonly TimeSpan LockoutDuration = TimeSpan.FromMinutes(15);
    private const int MaxFailedAttempts = 5;

    /// <summary>
    /// Authenticates a user, verifying password AND RBAC permission.
    /// </summary>
    public CliAuthResult Authenticate(string username, string password)
    {
        // An ID of 0 means no such user. Unknown, inactive and wrong-password cases all return the
        // same message.
        var user = User.GetUserByUserName(username);
        if (user.ID == 0)
            return new CliAuthResult(false, null, "Invalid username or password");

        if (!user.Active)
            return new CliAuthResult(false, null, "Invalid username or password");

        // LockedUntil holds a round-trip ("O") string read back as UTC. A value that fails to
        // parse goes to the reset branch and is cleared.
        if (user.LockedUntil != null &&
            DateTime.TryParse(user.LockedUntil, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal, out var lockUntil) &&
            lockUntil > DateTime.UtcNow)
        {
            return new CliAuthResult(false, null, "Account is locked. Try again later.");
        }
        else if (user.LockedUntil != null)
        {
            // Lockout has expired — reset
            user.FailedAttempts = 0;
            user.LockedUntil = null;
            User.SaveUser(user);
        }

        if (!User.CheckUserLogin(password, user.Password))
        {
            // Failures add up until a success or an expired lock resets them. The fifth one sets a
            // 15-minute lock.
            user.FailedAttempts++;
            if (user.FailedAttempts >= MaxFailedAttempts)
            {
                user.LockedUntil = DateTime.UtcNow.Add(LockoutDuration).ToString("O");
            }
            User.SaveUser(user);
            return new CliAuthResult(false, null, "Invalid username or password");
        }

        user.FailedAttempts = 0;
        user.LockedUntil = null;
        User.SaveUser(user);

        // The permission is checked after the counters are reset. A correct password without
        // CliAccess still clears the failures and is then refused.
        var permissions = UserPermission.GetPermissionByUserID(user.ID);
        var hasCliAccess = permissions.Exists(p => p.Permission == "CliAccess");

        if (!hasCliAccess)
            return new CliAuthResult(false, null, "You do not have permission to access the management interface");

        return new CliAuthResult(true, user);
    }
}
