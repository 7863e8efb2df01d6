/*
 * Implements the "config set" command and the settings classes for the config commands. The
 * command first applies the output format and the --config-path override, so that the existence
 * check and the write both act on the chosen file. It stops with ConfigError if the file is
 * missing or the provider's Set returns false. When the key is the WebApi URL, it also tries to
 * rebuild the master shortcut for Windows or Linux. It then reports the key and value.
 */
using System.Runtime.InteropServices;
using System.ComponentModel;
using PelreTo.CLI.Output;
using PelreTo.CLI.Settings;
using PelreTo.Operations;
using PelreTo.Operations.Linux;
using PelreTo.Operations.Windows;
using Spectre.Console.Cli;

namespace PelreTo.CLI.Commands.Config;

/// <summary>
/// Takes one positional key and inherits --config-path and the shared options from ConfigSettings.
/// </summary>
public class ConfigGetSettings : ConfigSettings
{
    [CommandArgument(0, "<KEY>")]
    [Description("Configuration key in dot notation (e.g. WebApi.Url)")]
    public string Key { get; set; } = "";
}

public class ConfigSetSettings : ConfigSettings
{
    [CommandArgument(0, "<KEY>")]
    [Description("Configuration key in dot notation (e.g. WebApi.Url)")]
    public string Key { get; set; } = "";

    /// <summary>
    /// The value is handed to the provider's Set as the raw string, and the same text is echoed
    /// back in the output.
    /// </summary>
    [CommandArgument(1, "<VALUE>")]
    [Description("Value to set (strings, numbers, booleans supported)")]
    public string Value { get; set; } = "";
}

public class ConfigSetCommand : AsyncCommand<ConfigSetSettings>
{
    private readonly IConfigProvider _provider;
    private readonly IOutputFormatter _output;
    private readonly IInstallManager _installManager;

    public ConfigSetCommand(IConfigProvider provider, IOutputFormatter output, IInstallManager installManager)
    {
        _provider = provider;
        _output = output;
        _installManager = installManager;
    }

    protected override Task<int> ExecuteAsync(CommandContext context, ConfigSetSettings settings, CancellationToken cancellationToken)
    {
        _output.SetFormat(settings.Format);
        _provider.SetConfigPathOverride(settings.ConfigPath);

        // A missing file ends the command with ConfigError (4) before anything is written.
        if (!_provider.ConfigFileExists())
        {
            _output.WriteError("config_not_found", $"Configuration file not found: {_provider.GetConfigFilePath()}", ExitCodes.GeneralError);
            return Task.FromResult(ExitCodes.ConfigError);
        }

        if (!_provider.Set(settings.Key, settings.Value))
        {
            _output.WriteError("set_failed", $"Failed to set '{settings.Key}'. The parent path may not exist.", ExitCodes.GeneralError);
            return Task.FromResult(ExitCodes.ConfigError);
        }

        // The key check is case-insensitive and accepts dot or colon separators. For example,
        // "webapi:url" also triggers the rebuild.
        if (IsWebApiUrlKey(settings.Key))
        {
            try
            {
                // Resolving the directory inside the try means a bad --config-path that makes
                // GetFullPath throw is swallowed as well. On an OS other than Windows or Linux,
                // nothing is rebuilt.
                var installDir = ResolveInstallDir(settings);
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    WindowsShortcutHelper.RebuildMasterShortcut(installDir);
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    LinuxDesktopIntegration.RebuildMasterShortcut(installDir);
            }
            catch
            {
                // Shortcut rebuild is best-effort — don't fail the config set
            }
        }

        // JSON mode sends key and value through the formatter with an empty message. Text mode
        // writes a plain line straight to the console.
        if (_output.IsJson)
        {
            _output.WriteSuccess("", new { key = settings.Key, value = settings.Value });
        }
        else
        {
            Console.WriteLine($"Set {settings.Key} = {settings.Value}");
        }
        return Task.FromResult(ExitCodes.Success);
    }

    private static bool IsWebApiUrlKey(string key) =>
        string.Equals(key, "WebApi.Url", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(key, "WebApi:Url", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Resolves the install directory for shortcut rebuild.
    /// If --config-path was specified, derives the install dir from its parent directory.
    /// Otherwise falls back to the standard install directory.
    /// </summary>
    private string ResolveInstallDir(ConfigSetSettings settings)
    {
        if (!string.IsNullOrEmpty(settings.ConfigPath))
        {
            // Relative paths are resolved against the current directory first. For example,
            // "/opt/app/appsettings.json" yields "/opt/app".
            var configDir = Path.GetDirectoryName(Path.GetFullPath(settings.ConfigPath));
            // GetDirectoryName gives null for a root path, so that case falls back to the default
            // install directory.
            if (!string.IsNullOrEmpty(configDir))
                return configDir;
        }
        return _installManager.DefaultInstallDirectory;
    }
}

/// <summary>
/// Adds no options of its own beyond the inherited --config-path.
/// </summary>
public class ConfigListSettings : ConfigSettings
{
}

public class ConfigSettings : PelreToSettings
{
    [CommandOption("--config-path")]
    [Description("Path to the configuration file (default: appsettings.json next to CLI)")]
    public string? ConfigPath { get; set; }
}
