/*
 * Runs the interactive settings menu for the listening port and the ASP.NET log level. Show loops
 * and rereads both values from the config provider on every pass, so the labels show any change
 * just made. It then hands each choice to its own change flow. Each flow checks the input, writes
 * the new values through the provider, and then calls RestartService so they take effect. The port
 * flow also checks whether the port is free and adds a firewall rule in between. Notices and
 * errors wait on PressAnyKey so the next screen clear does not erase them.
 */
using System.Runtime.InteropServices;
using PelreTo.CLI.Tui;
using PelreTo.Operations;
using Microsoft.Extensions.Logging;
using Spectre.Console;

namespace PelreTo.CLI.Tui.Menus;

public class ConfigMenu(
    IConfigProvider provider,
    IPortChecker portChecker,
    IFirewallRuleManager firewallManager,
    IServiceController serviceController,
    ILogger<ConfigMenu> logger)
{
    /// <summary>
    /// Show matches choice labels by prefix because the displayed text has the current value
    /// appended, for example "Change Listening Port  (8080)".
    /// </summary>
    private const string ChangePort = "Change Listening Port";
    private const string ChangeLogLevel = "ASP.NET Log Level";
    private static string ServiceName =>
        RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "PelreTo" : "pelreto";
    /// <summary>
    /// The seven names match the Microsoft.Extensions.Logging LogLevel values and are written to
    /// config as plain strings.
    /// </summary>
    private static readonly string[] LogLevels =
        ["Trace", "Debug", "Information", "Warning", "Error", "Critical", "None"];

    public void Show()
    {
        while (true)
        {
            AnsiConsole.Clear();
            TuiStyles.ShowHeader();

            AnsiConsole.Write(new Rule("[blue]Settings[/]").RuleStyle("blue").LeftJustified());
            var currentPort = ExtractPort(provider.Get("WebApi:Url"));
            // A missing Default key is displayed as Information, and the log level flow also
            // compares against this fallback.
            var currentLogLevel = provider.Get("Logging:LogLevel:Default") ?? "Information";

            var actionChoice = TuiStyles.CreateMenu("[blue]Settings[/]", 3).AddChoices(new[]
            {
                $"{ChangePort}  [dim]({currentPort})[/]",
                $"ASP.NET Log Level  [dim]({currentLogLevel})[/]",
                "<-- Back"
            });

            var result = AnsiConsole.Prompt(actionChoice);

            // The escape sentinel from the menu is handled the same as choosing Back.
            if (result == "__ESC_BACK__" || result == "<-- Back")
                break;

            if (result.StartsWith(ChangePort))
                ChangeListeningPort(currentPort);
            else if (result.StartsWith(ChangeLogLevel))
                ChangeLogLevelFlow(currentLogLevel);
        }
    }

    private void ChangeListeningPort(int currentPort)
    {
        var userInput = TuiStyles.PromptWithEscape("New port number:");
        if (userInput == null)
        {
            AnsiConsole.MarkupLine("[dim]Cancelled.[/]");
            PressAnyKey();
            return;
        }

        // Rejects non-numeric text and values outside 1–65535, so input such as "0" or "70000"
        // ends here with no config change.
        if (!int.TryParse(userInput, out var newPort) || newPort < 1 || newPort > 65535)
        {
            ShowError("Invalid port number. Must be between 1 and 65535.");
            PressAnyKey();
            return;
        }

        if (newPort == currentPort)
        {
            AnsiConsole.MarkupLine("[yellow]Port is already set to this value.[/]");
            PressAnyKey();
            return;
        }

        // A busy port is still accepted when the running service itself holds it. The check is
        // repeated with the service's process id, and the flow continues only on an OwnedByUs
        // result. If the status query throws InvalidOperationException, it is logged at debug
        // level and the first check, made without a process id, decides.
        if (!portChecker.IsPortAvailable(newPort))
        {
            var checkResult = portChecker.CheckPortAvailability(newPort);
            // The service name is title-case on Windows and lower-case elsewhere.
            var serviceName = ServiceName;
            try
            {
                var status = serviceController.GetStatus(serviceName);
                if (status.ProcessId > 0)
                    checkResult = portChecker.CheckPortAvailability(newPort, status.ProcessId);
            }
            catch (InvalidOperationException ex)
            {
                logger.LogDebug(ex, "Service status query failed for {Service}", serviceName);
            }

            if (checkResult.Status != PortAvailability.OwnedByUs)
            {
                ShowError($"Port {newPort} is already in use.");
                PressAnyKey();
                return;
            }
        }

        // Nothing has been written before this confirmation, and the default answer is No.
        if (!TuiStyles.Confirm($"Update listening port to {newPort}?", defaultYes: false))
        {
            AnsiConsole.MarkupLine("[dim]Cancelled.[/]");
            return;
        }

        // Apply config + firewall first; restart the service once via helper.
        provider.Set("WebApi:Url", $"http://0.0.0.0:{newPort}");

        try
        {
            // Any exception from adding the rule only produces a warning. The config change above
            // is kept and the restart still runs.
            firewallManager.AddRule(newPort, "tcp", name: null);
        }
        catch
        {
            AnsiConsole.MarkupLine(
                "[yellow]Warning: Could not update firewall rule. You may need to update it manually.[/]");
        }

        AnsiConsole.MarkupLine(
            $"[green]Port updated to {newPort}. Restarting service...[/]");
        RestartService();
    }

    private void ChangeLogLevelFlow(string currentLevel)
    {
        var levelChoices = TuiStyles
            .CreateMenu($"[blue]{ChangeLogLevel}  (current: {currentLevel})[/]", LogLevels.Length)
            .AddChoices(LogLevels);
        var newLevel = AnsiConsole.Prompt(levelChoices);

        if (newLevel == "__ESC_BACK__")
            return;

        // Only the Default value is compared; the Microsoft.AspNetCore key is not read.
        if (newLevel == currentLevel)
        {
            AnsiConsole.MarkupLine("[yellow]Log level is already set to this value.[/]");
            PressAnyKey();
            return;
        }

        // Both keys receive the same level, so the framework's own categories follow the default.
        provider.Set("Logging:LogLevel:Default", newLevel);
        provider.Set("Logging:LogLevel:Microsoft.AspNetCore", newLevel);

        AnsiConsole.MarkupLine($"[green]Log level changed to {newLevel}. Restarting service...[/]");
        RestartService();
    }

    private void RestartService()
    {
        // Start returns the bool from Restart, and the spinner stays up until that call completes.
        var success = AnsiConsole.Status()
            .Spinner(Spinner.Known.Dots)
            .SpinnerStyle(Style.Parse("blue"))
            .Start("[blue]Restarting service...[/]",
                _ => serviceController.Restart(ServiceName));

        if (!success)
            AnsiConsole.MarkupLine(
                "[yellow]Failed to restart service. You may need to restart it manually.[/]");
    }

    private int ExtractPort(string? url)
        => PortHelper.ExtractPortFromUrl(url);

    private void ShowError(string message)
    {
        AnsiConsole.Write(
            new Panel($"[red]{message}[/]")
                .Header("[red]Error[/]")
                .BorderColor(Color.Red)
                .RoundedBorder());
    }

    private static void PressAnyKey()
    {
        AnsiConsole.MarkupLine("[dim]Press any key to continue...[/]");
        // Reads one key, then drains any keys already buffered so that a held or repeated press
        // does not answer the next prompt.
        Console.ReadKey(true);
        while (Console.KeyAvailable)
            Console.ReadKey(true);
    }
}
