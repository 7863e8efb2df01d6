using System.Security.Cryptography;
using System.Security.Principal;
using PelreTo.Services;

namespace PelreTo.Operations.Windows;

/// <summary>
/// Windows implementation of IUserCreator: a local account with a generated password (net user),
/// linked to the service with sc.exe after it is granted "Log on as a service" (secedit).
/// </summary>
public sealed class WindowsUserCreator : IUserCreator
{
    private const string DefaultUsername = "PelreToService";
    private string? _lastGeneratedPassword;

    /// <summary>
    /// Creates the account, or gives an existing one a new password, so the generated password is
    /// always the one the service can log on with.
    /// </summary>
    public bool CreateServiceUser(string? username = null)
    {
        var user = username ?? DefaultUsername;
        var password = GeneratePassword();
        var ok = UserExists(user)
            ? ResetPassword(user, password)
            : RunNet("user", user, password, "/add", "/passwordchg:no", "/expires:never",
                "/comment:PelreTo service account").ExitCode == 0;
        _lastGeneratedPassword = ok ? password : null;
        return ok;
    }

    public string? GetLastGeneratedPassword() => _lastGeneratedPassword;

    public bool CheckPermissions() => FirewallService.IsRunningAsAdmin();

    public string GetCurrentUser() => Environment.UserName;

    public string GetDefaultServiceUsername() => DefaultUsername;

    public bool UserExists(string? username = null) => RunNet("user", username ?? DefaultUsername).ExitCode == 0;

    /// <summary>
    /// Reads "Account active" and the group lines ("*Users  *Administrators") of "net user".
    /// </summary>
    public UserInfo? GetUserInfo(string? username = null)
    {
        var user = username ?? DefaultUsername;
        var (exitCode, output, _) = RunNet("user", user);
        if (exitCode != 0) return null;

        var enabled = true;
        var groups = new List<string>();
        foreach (var line in output.Split('\n'))
        {
            if (line.StartsWith("Account active", StringComparison.OrdinalIgnoreCase))
                enabled = line.TrimEnd().EndsWith("Yes", StringComparison.OrdinalIgnoreCase);
            else if (line.Contains('*'))
                groups.AddRange(line.Split('*', StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(g => g.Trim()));
        }
        return new UserInfo(user, enabled, groups);
    }

    public bool ResetPassword(string username, string password) => RunNet("user", username, password).ExitCode == 0;

    /// <summary>
    /// "LocalSystem" unlinks: the service runs as LocalSystem again.
    /// </summary>
    public bool LinkServiceToUser(string serviceName, string username, string? password = null)
    {
        if (string.Equals(username, "LocalSystem", StringComparison.OrdinalIgnoreCase))
            return RunSc("config", serviceName, "obj=", "LocalSystem", "password=", "").ExitCode == 0;

        if (!GrantServiceLogonRight(username))
            return false;
        return RunSc("config", serviceName, "obj=", $".\\{username}", "password=", password ?? "").ExitCode == 0;
    }

    /// <summary>
    /// SERVICE_START_NAME from "sc qc", e.g. ".\PelreToService" or "LocalSystem".
    /// </summary>
    public string? GetServiceAccount(string serviceName)
    {
        var (exitCode, output, _) = RunSc("qc", serviceName);
        if (exitCode != 0) return null;
        return output.Split('\n')
            .Select(line => line.Split(':', 2))
            .Where(parts => parts.Length == 2 && parts[0].Trim() == "SERVICE_START_NAME")
            .Select(parts => parts[1].Trim())
            .FirstOrDefault();
    }

    public bool DeleteUser(string username) => RunNet("user", username, "/delete").ExitCode == 0;

    public bool RequiresPassword() => true;

    private static string GeneratePassword()
    {
        // 24 characters; the fixed tail gives every character class the complexity policy asks for.
        const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789";
        return RandomNumberGenerator.GetString(chars, 20) + "aZ7#";
    }

    /// <summary>
    /// Adds the account's SID to SeServiceLogonRight through a secedit export and import of the
    /// user-rights area.
    /// </summary>
    private static bool GrantServiceLogonRight(string username)
    {
        var temp = Path.Combine(Path.GetTempPath(), "pelreto-rights-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        try
        {
            var sid = new NTAccount(Environment.MachineName, username).Translate(typeof(SecurityIdentifier)).Value;
            var cfg = Path.Combine(temp, "rights.inf");
            if (SystemCommand.Run("secedit.exe", "/export", "/cfg", cfg, "/areas", "USER_RIGHTS").ExitCode != 0)
                return false;

            var lines = File.ReadAllLines(cfg).ToList();
            var index = lines.FindIndex(l => l.StartsWith("SeServiceLogonRight", StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
            {
                if (lines[index].Contains(sid, StringComparison.OrdinalIgnoreCase)) return true;
                lines[index] += ",*" + sid;
            }
            else
            {
                var section = lines.FindIndex(l => l.Trim().Equals("[Privilege Rights]", StringComparison.OrdinalIgnoreCase));
                if (section < 0) lines.Add("[Privilege Rights]");
                lines.Insert(section < 0 ? lines.Count : section + 1, "SeServiceLogonRight = *" + sid);
            }
            File.WriteAllLines(cfg, lines, System.Text.Encoding.Unicode);
            return SystemCommand.Run("secedit.exe", "/configure", "/db", Path.Combine(temp, "rights.sdb"), "/cfg", cfg, "/areas", "USER_RIGHTS").ExitCode == 0;
        }
        catch
        {
            return false;
        }
        finally
        {
            try { Directory.Delete(temp, true); } catch { }
        }
    }

    private static (int ExitCode, string Output, string Error) RunNet(params string[] args) => SystemCommand.Run("net.exe", args);

    private static (int ExitCode, string Output, string Error) RunSc(params string[] args) => SystemCommand.Run("sc.exe", args);
}
