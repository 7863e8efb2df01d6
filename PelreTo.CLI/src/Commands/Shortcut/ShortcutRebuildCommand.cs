/*
 * Rebuilds the master shortcut for an installation with the Windows or Linux helper, chosen by the
 * running OS. The directory comes from --install-dir or, when that is omitted, from the install
 * manager's default. After the helper call the command names the directory in its output and
 * returns Success.
 */
using PelreTo.CLI.Output;
using PelreTo.Operations;
using PelreTo.Operations.Windows;
using PelreTo.Operations.Linux;
using Spectre.Console.Cli;

namespace PelreTo.CLI.Commands.Shortcut;

public class ShortcutRebuildCommand : AsyncCommand<ShortcutRebuildSettings>
{
    private readonly IOutputFormatter _output;
    private readonly IInstallManager _installManager;

    public ShortcutRebuildCommand(IOutputFormatter output, IInstallManager installManager)
    {
        _output = output;
        _installManager = installManager;
    }

    protected override Task<int> ExecuteAsync(CommandContext context, ShortcutRebuildSettings settings, CancellationToken cancellationToken)
    {
        _output.SetFormat(settings.Format);

        var installDir = settings.InstallDir ?? _installManager.DefaultInstallDirectory;

        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
        {
            WindowsShortcutHelper.RebuildMasterShortcut(installDir);
        }
        else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
        {
            LinuxDesktopIntegration.RebuildMasterShortcut(installDir);
        }

        if (_output.IsJson)
            _output.WriteSuccess("", new { installDir });
        else
            Console.WriteLine($"Master shortcut rebuilt in {installDir}");

        return Task.FromResult(ExitCodes.Success);
    }
}
