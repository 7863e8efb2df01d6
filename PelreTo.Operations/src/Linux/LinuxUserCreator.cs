/*
 * Manages Linux system accounts for the service by running command-line tools and reading or
 * editing systemd unit files. Every command goes through the overridable RunProcess, which returns
 * the exit code and both output streams. Most methods turn a zero exit code into true and any
 * exception into false or null. Where a username is optional, null falls back to the literal
 * pelreto. Creating a user checks for the account with id, removes a leftover same-named group,
 * then runs useradd. Linking and account lookup work on the User= and Group= lines in
 * /etc/systemd/system/<name>.service.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace PelreTo.Operations.Linux;

/// <summary>
/// Linux implementation of IUserCreator for managing Linux system users.
/// Uses useradd, userdel, groupdel, id, getent and chpasswd commands.
/// </summary>
public class LinuxUserCreator : IUserCreator
{
    /// <summary>
    /// An existing account returns true at once, so repeated calls change nothing; otherwise the
    /// result is useradd's exit status.
    /// </summary>
    public bool CreateServiceUser(string? username = null)
    {
        var user = username ?? "pelreto";

        if (UserExists(user))
            return true;

        // Remove stale group if it exists but user doesn't
        try
        {
            // groupdel's exit code is ignored and any exception is swallowed, so useradd still
            // runs when the group cannot be removed.
            if (GroupExists(user))
            {
                var grp = new ProcessStartInfo("groupdel", new[] { user })
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                RunProcess(grp, 5000);
            }
        }
        catch { }

        try
        {
            // With --system, no home directory and the nologin shell, the account is meant only to
            // run the service, not for interactive login.
            var psi = new ProcessStartInfo("useradd",
                new[] { "--system", "--no-create-home", "--shell", "/usr/sbin/nologin", user })
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            var (exitCode, _, _) = RunProcess(psi, 10000);
            return exitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// id exits with zero only when the name resolves to an account; a failed start or an exception
    /// reads as not existing.
    /// </summary>
    public bool UserExists(string? username = null)
    {
        var user = username ?? "pelreto";
        try
        {
            var psi = new ProcessStartInfo("id", new[] { user })
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            var (exitCode, _, _) = RunProcess(psi, 5000);
            return exitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// getent group exits with zero when the group database has the name; being protected and
    /// virtual, a subclass can replace the lookup.
    /// </summary>
    protected virtual bool GroupExists(string group)
    {
        try
        {
            var psi = new ProcessStartInfo("getent", new[] { "group", group })
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            var (exitCode, _, _) = RunProcess(psi, 5000);
            return exitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Runs the same id command as UserExists and returns null on a nonzero exit or an exception,
    /// so a returned UserInfo always carries true as its second argument.
    /// </summary>
    public UserInfo? GetUserInfo(string? username = null)
    {
        var user = username ?? "pelreto";
        try
        {
            var psi = new ProcessStartInfo("id", new[] { user })
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            var (exitCode, output, _) = RunProcess(psi, 5000);
            if (exitCode != 0) return null;

            var groups = new List<string>();
            // Only names in parentheses after "groups=" are collected, e.g.
            // "groups=999(pelreto),4(adm)" gives pelreto and adm.
            var groupsStart = output.IndexOf("groups=");
            if (groupsStart >= 0)
            {
                var groupsPart = output[groupsStart..];
                var inParens = groupsPart.IndexOf('(');
                // Each search resumes after the last closing parenthesis, and an opening one
                // without a match ends the loop, keeping the names read so far; without groups=
                // the list stays empty.
                while (inParens >= 0)
                {
                    var closeParen = groupsPart.IndexOf(')', inParens);
                    if (closeParen < 0) break;
                    groups.Add(groupsPart[(inParens + 1)..closeParen]);
                    inParens = groupsPart.IndexOf('(', closeParen);
                }
            }

            return new UserInfo(user, true, groups);
        }
        catch
        {
            return null;
        }
    }

    public bool ResetPassword(string username, string password)
    {
        try
        {
            // chpasswd reads one user:password pair per line, so a colon in the name or a line
            // break in either value would change which account or password it applies to; such
            // input returns false before anything runs.
            if (username.IndexOfAny(new[] { ':', '\r', '\n' }) >= 0 || password.IndexOfAny(new[] { '\r', '\n' }) >= 0)
                return false;

            var psi = new ProcessStartInfo("chpasswd")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = Process.Start(psi);
            if (process == null) return false;

            // The pair is passed through standard input rather than the argument list; closing the
            // stream signals end of input so chpasswd can finish.
            process.StandardInput.WriteLine($"{username}:{password}");
            process.StandardInput.Close();

            // If chpasswd is still running after ten seconds, reading ExitCode throws and the
            // catch returns false.
            process.WaitForExit(10000);
            return process.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The password argument is not used here; only the unit file changes.
    /// </summary>
    public bool LinkServiceToUser(string serviceName, string username, string? password = null)
    {
        try
        {
            var unitFile = $"/etc/systemd/system/{serviceName}.service";
            if (!File.Exists(unitFile)) return false;

            var content = File.ReadAllText(unitFile);
            var lines = content.Split('\n');
            var changed = false;

            // Every User= and Group= line is replaced without its indentation, and the group is
            // set to the username.
            for (int i = 0; i < lines.Length; i++)
            {
                var trimmed = lines[i].TrimStart();
                if (trimmed.StartsWith("User="))
                {
                    lines[i] = $"User={username}";
                    changed = true;
                }
                else if (trimmed.StartsWith("Group="))
                {
                    lines[i] = $"Group={username}";
                    changed = true;
                }
            }

            // A unit with neither directive is left untouched and false is returned, so the
            // directives are never added.
            if (!changed) return false;

            // The lines are rejoined on the same separator they were split on, so any carriage
            // returns survive; daemon-reload's exit status is ignored.
            File.WriteAllText(unitFile, string.Join('\n', lines));
            var psi = new ProcessStartInfo("systemctl", "daemon-reload")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            RunProcess(psi, 10000);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public string? GetServiceAccount(string serviceName)
    {
        try
        {
            var unitFile = $"/etc/systemd/system/{serviceName}.service";
            if (!File.Exists(unitFile)) return null;

            // Only the first User= line counts, trimmed of whitespace; a missing file or a unit
            // without that line gives null.
            var lines = File.ReadAllLines(unitFile);
            foreach (var line in lines)
            {
                var trimmed = line.TrimStart();
                if (trimmed.StartsWith("User="))
                    return trimmed["User=".Length..].Trim();
            }
            return null;
        }
        catch
        {
            return null;
        }
    }

    public bool DeleteUser(string username)
    {
        try
        {
            // userdel runs without options, so the home directory is not removed.
            var psi = new ProcessStartInfo("userdel", new[] { username })
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            var (exitCode, _, _) = RunProcess(psi, 10000);
            return exitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Runs a process and returns exit code, stdout, and stderr.
    /// </summary>
    protected virtual (int ExitCode, string StdOut, string StdErr) RunProcess(ProcessStartInfo psi, int timeoutMs)
    {
        using var process = Process.Start(psi);
        // A start that yields no process gives exit code -1 and empty output.
        if (process == null) return (-1, "", "");

        // Both streams are read to the end before waiting; a process still running after the
        // timeout makes ExitCode throw, and each caller's catch turns that into its failure value.
        var stdout = process.StandardOutput.ReadToEnd();
        var stderr = process.StandardError.ReadToEnd();
        process.WaitForExit(timeoutMs);

        return (process.ExitCode, stdout, stderr);
    }

    public string GetDefaultServiceUsername()
    {
        // This is the same literal the optional-username methods fall back to.
        return "pelreto";
    }

    public string? GetLastGeneratedPassword()
    {
        // No password is generated here, because the accounts get the nologin shell.
        return null;
    }

    public bool CheckPermissions()
    {
        // The process's own identity counts (root), not USER or SUDO_USER from the environment.
        return Environment.IsPrivilegedProcess;
    }

    public string GetCurrentUser()
    {
        // The process's own user name, whatever the USER variable says.
        return Environment.UserName;
    }

    /// <summary>
    /// Consistent with GetLastGeneratedPassword returning null, the user creation flow needs no
    /// password prompt.
    /// </summary>
    public bool RequiresPassword() => false;
}
