using System.Diagnostics;

namespace PelreTo.Operations.Linux;

/// <summary>
/// Desktop launchers (freedesktop .desktop files) that open the web interface at
/// http://localhost:&lt;port&gt;. Best effort: failures are swallowed, since shortcuts never decide
/// an install.
/// </summary>
public static class LinuxDesktopIntegration
{
    private const string FileName = "pelreto.desktop";

    /// <summary>
    /// The applications menu: $XDG_DATA_HOME/applications when set, else the system-wide folder.
    /// </summary>
    private static string MenuPath
    {
        get
        {
            var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            var dir = string.IsNullOrEmpty(dataHome) ? "/usr/share/applications" : Path.Combine(dataHome, "applications");
            return Path.Combine(dir, FileName);
        }
    }

    /// <summary>
    /// The Desktop of the user who ran sudo, else of the current user.
    /// </summary>
    private static string DesktopPath
    {
        get
        {
            var sudoUser = Environment.GetEnvironmentVariable("SUDO_USER");
            var home = string.IsNullOrEmpty(sudoUser) ? Environment.GetEnvironmentVariable("HOME") : GetHome(sudoUser);
            return Path.Combine(home ?? "/root", "Desktop", FileName);
        }
    }

    public static void CreateShortcuts(bool createDesktop, bool createStartMenu)
    {
        var port = InstallManagerBase.ReadPortFromConfigFile(PelreToDefaults.GetSharedConfigFilePath()) ?? PelreToDefaults.DefaultPort;
        if (createStartMenu)
            Write(MenuPath, port);
        if (createDesktop)
            Write(DesktopPath, port);
    }

    public static void DeleteShortcuts()
    {
        foreach (var path in new[] { MenuPath, DesktopPath })
        {
            try { File.Delete(path); } catch { }
        }
    }

    /// <summary>
    /// Rewrites the launchers that exist after a port change: the port comes from the shared
    /// config, else the install directory's config, as the service reads them.
    /// </summary>
    public static void RebuildMasterShortcut(string installDir)
    {
        var port = InstallManagerBase.ReadPortFromConfigFile(PelreToDefaults.GetSharedConfigFilePath())
            ?? InstallManagerBase.ReadPortFromConfigFile(Path.Combine(installDir, "appsettings.json"))
            ?? PelreToDefaults.DefaultPort;
        foreach (var path in new[] { MenuPath, DesktopPath })
        {
            if (File.Exists(path))
                Write(path, port);
        }
    }

    private static void Write(string path, int port)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path,
                "[Desktop Entry]\n" +
                "Type=Application\n" +
                "Name=PelreTo\n" +
                "Comment=PelreTo Medical Platform\n" +
                $"Exec=xdg-open http://localhost:{port}\n" +
                "Icon=applications-internet\n" +
                "Terminal=false\n" +
                "Categories=Network;Office;\n");
            // Executable, so file managers run the launcher instead of opening it as text.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                | UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
        }
        catch
        {
        }
    }

    private static string? GetHome(string user)
    {
        try
        {
            var psi = new ProcessStartInfo("getent", new[] { "passwd", user })
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var process = Process.Start(psi);
            var line = process?.StandardOutput.ReadToEnd() ?? "";
            process?.WaitForExit(5000);
            // passwd fields: name:password:uid:gid:gecos:home:shell
            var fields = line.Trim().Split(':');
            return fields.Length >= 7 ? fields[5] : null;
        }
        catch
        {
            return null;
        }
    }
}
