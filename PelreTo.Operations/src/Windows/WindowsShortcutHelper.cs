namespace PelreTo.Operations.Windows;

/// <summary>
/// Internet shortcuts (.url) to the web interface at http://localhost:&lt;port&gt;: a master copy
/// in the install directory, copied to the all-users Desktop and Start Menu.
/// </summary>
public static class WindowsShortcutHelper
{
    private const string FileName = "PelreTo.url";

    private static string DesktopPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), FileName);

    private static string StartMenuPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "PelreTo", FileName);

    /// <summary>
    /// Problems are added to warnings (when given) instead of thrown: shortcuts never fail an
    /// install.
    /// </summary>
    public static void CreateShortcuts(string installDir, int port, bool createDesktop, bool createStartMenu, List<string>? warnings = null)
    {
        var master = Path.Combine(installDir, FileName);
        if (!TryWrite(master, installDir, port, warnings))
            return;
        if (createDesktop)
            TryCopy(master, DesktopPath, warnings);
        if (createStartMenu)
            TryCopy(master, StartMenuPath, warnings);
    }

    public static void DeleteShortcuts(string installDir)
    {
        foreach (var path in new[] { Path.Combine(installDir, FileName), DesktopPath, StartMenuPath })
        {
            try { File.Delete(path); } catch { }
        }
        try { Directory.Delete(Path.GetDirectoryName(StartMenuPath)!); } catch { }
    }

    /// <summary>
    /// Rewrites the master shortcut with the port now in the install directory's config (else the
    /// shared config) and refreshes the Desktop and Start Menu copies that exist.
    /// </summary>
    public static void RebuildMasterShortcut(string installDir)
    {
        var port = InstallManagerBase.ReadPortFromConfigFile(Path.Combine(installDir, "appsettings.json"))
            ?? InstallManagerBase.ReadPortFromConfigFile(PelreToDefaults.GetSharedConfigFilePath())
            ?? PelreToDefaults.DefaultPort;
        var master = Path.Combine(installDir, FileName);
        if (!TryWrite(master, installDir, port, null))
            return;
        foreach (var copy in new[] { DesktopPath, StartMenuPath })
        {
            if (File.Exists(copy))
                TryCopy(master, copy, null);
        }
    }

    private static bool TryWrite(string path, string installDir, int port, List<string>? warnings)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path,
                "[InternetShortcut]\r\n" +
                $"URL=http://localhost:{port}/\r\n" +
                $"IconFile={Path.Combine(installDir, "PelreTo.Service.exe")}\r\n" +
                "IconIndex=0\r\n");
            return true;
        }
        catch (Exception ex)
        {
            warnings?.Add($"{path}: {ex.Message}");
            return false;
        }
    }

    private static void TryCopy(string source, string target, List<string>? warnings)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(source, target, overwrite: true);
        }
        catch (Exception ex)
        {
            warnings?.Add($"{target}: {ex.Message}");
        }
    }
}
