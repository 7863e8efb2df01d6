/*
 * Creates desktop and start-menu shortcuts with the Windows or Linux helper, chosen by the running
 * OS. The install directory comes from --install-dir or the install manager's default. The port is
 * read from the configured WebApi.Url when it ends in a number, and otherwise is
 * PelreToDefaults.DefaultPort. The start-menu entry is always requested; --no-desktop drops only
 * the desktop one.
 */
using PelreTo.CLI.Output;
using PelreTo.Operations;
using PelreTo.Operations.Windows;
using PelreTo.Operations.Linux;
using Spectre.Console.Cli;

namespace PelreTo.CLI.Commands.Shortcut;

public class ShortcutCreateCommand : AsyncCommand<ShortcutCreateSettings>
{
    private readonly IConfigProvider _provider;
    private readonly IOutputFormatter _output;
    private readonly IInstallManager _installManager;

    public ShortcutCreateCommand(IConfigProvider provider, IOutputFormatter output, IInstallManager installManager)
    {
        _provider = provider;
        _output = output;
        _installManager = installManager;
    }

    protected override Task<int> ExecuteAsync(CommandContext context, ShortcutCreateSettings settings, CancellationToken cancellationToken)
    {
        _output.SetFormat(settings.Format);

        var installDir = settings.InstallDir ?? _installManager.DefaultInstallDirectory;
        var port = PelreToDefaults.DefaultPort;
        var apiUrl = _provider.Get("WebApi.Url");

        if (apiUrl is not null)
        {
            var lastColon = apiUrl.LastIndexOf(':');
            if (lastColon >= 0 && int.TryParse(apiUrl[(lastColon + 1)..].Split('/', '?', '#')[0], out var p))
                port = p;
        }

        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
        {
            WindowsShortcutHelper.CreateShortcuts(installDir, port, !settings.NoDesktop, createStartMenu: true);
        }
        else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
        {
            LinuxDesktopIntegration.CreateShortcuts(createDesktop: !settings.NoDesktop, createStartMenu: true);
        }

        if (_output.IsJson)
            _output.WriteSuccess("", new { installDir, port, desktop = !settings.NoDesktop });
        else
            Console.WriteLine($"Shortcuts created in {installDir} (port: {port}, desktop: {!settings.NoDesktop})");

        return Task.FromResult(ExitCodes.Success);
    }
}
