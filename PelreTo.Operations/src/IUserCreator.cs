namespace PelreTo.Operations;

/// <summary>
/// Platform-specific user creation and service account management.
/// </summary>
public interface IUserCreator
{
    /// <summary>
    /// Creates a local service account for the service.
    /// On Linux: creates pelreto user with nologin shell
    /// </summary>
    /// <param name="username">Username to create (optional, uses default if not provided).</param>
    /// <returns>True if user was created or already exists.</returns>
    bool CreateServiceUser(string? username = null);

    /// <summary>
    /// Gets the last generated password for the service account.
    /// Returns null if password was declined or not generated in this session.
    /// </summary>
    string? GetLastGeneratedPassword();

    /// <summary>
    /// Checks if the current user has permission to create/modify service accounts.
    /// Linux: requires root or sudo
    /// </summary>
    bool CheckPermissions();

    /// <summary>
    /// Gets the current user's username.
    /// </summary>
    string GetCurrentUser();

    /// <summary>
    /// Gets the configured default service account username.
    /// </summary>
    string GetDefaultServiceUsername();

    /// <summary>
    /// Checks if a user account already exists.
    /// </summary>
    bool UserExists(string? username = null);

    /// <summary>
    /// Gets information about a user account.
    /// Returns null if user does not exist.
    /// </summary>
    UserInfo? GetUserInfo(string? username = null);

    /// <summary>
    /// Resets the password for the specified user account.
    /// On Linux: uses chpasswd.
    /// </summary>
    bool ResetPassword(string username, string password);

    /// <summary>
    /// Links a service to run under a specific user account.
    /// On Linux: updates the systemd unit file User/Group directive.
    /// </summary>
    bool LinkServiceToUser(string serviceName, string username, string? password = null);

    /// <summary>
    /// Gets the service account that a given service is currently linked to.
    /// Returns null if the service does not exist or account cannot be determined.
    /// </summary>
    string? GetServiceAccount(string serviceName);

    /// <summary>
    /// Deletes a user account. Used for cleanup on failed installation.
    /// Does NOT delete the folder — only the user account.
    /// </summary>
    bool DeleteUser(string username);

    /// <summary>
    /// Returns true if the user creation flow requires password input/generation
    /// (prompt Y/n). Returns false if no password needed (e.g. Linux nologin users).
    /// </summary>
    bool RequiresPassword();
}
