/*
 * Runs an interactive console menu for checking and controlling the platform's background service
 * and the account it runs under. ShowAsync loops: it reads the service status from
 * IServiceController, draws a status panel, offers choices that depend on that status, and sends
 * the pick to HandleChoice until Back or Escape ends the loop. Each service action runs
 * synchronously under a Spectre.Console spinner, and a failure is shown in a panel that waits for
 * a key. The service-user branch checks privileges, takes the username from configuration or from
 * IUserCreator's default, and then either creates and links that account or manages the existing
 * one. Apart from the injected dependencies there is no state: the status and account are queried
 * again on every pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using PelreTo.Operations;
using Spectre.Console;

namespace PelreTo.CLI.Tui.Menus;

/// <summary>
/// Console screen for the service and its account, built over five injected dependencies and drawn
/// with Spectre.Console.
/// </summary>
public class ServiceMenu
{
    /// <summary>
    /// These labels are both the menu text and the case labels in HandleChoice, so a choice's text
    /// and its handler can never drift apart.
    /// </summary>
    private const string StopService = "Stop Service";
    private const string RestartService = "Restart Service";
    private const string StartService = "Start Service";
    private const string RecreateService = "Recreate Service";
    private const string ManageServiceUser = "Service User";

    /// <summary>
    /// The dependencies are assigned once in the constructor. The menu keeps nothing else between
    /// screens.
    /// </summary>
    private readonly IServiceController _serviceController;
    private readonly IUserCreator _userCreator;
    private readonly IInstallManager _installManager;
    private readonly IConfigProvider _configProvider;
    private readonly IPortChecker _portChecker;

    /// <summary>
    /// Service names differ by platform: "PelreTo" on Windows and "pelreto" otherwise. Every
    /// call to the controller and the user creator uses this value.
    /// </summary>
    private static string ServiceName =>
        RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "PelreTo" : "pelreto";

    /// <summary>
    /// A configured "Service:Username" wins. Only a null value falls back to the creator's default
    /// name, so a name saved by ShowCreateUserMenu is picked up from then on.
    /// </summary>
    private string ServiceUserUsername => _configProvider.Get("Service:Username") ?? _userCreator.GetDefaultServiceUsername();

    /// <summary>
    /// Stores the dependencies as given, with no null checks. A null one fails only when a menu
    /// path first uses it.
    /// </summary>
    public ServiceMenu(
        IServiceController serviceController,
        IUserCreator userCreator,
        IInstallManager installManager,
        IConfigProvider configProvider,
        IPortChecker portChecker)
    {
        _serviceController = serviceController;
        _userCreator = userCreator;
        _installManager = installManager;
        _configProvider = configProvider;
        _portChecker = portChecker;
    }

    /// <summary>
    /// Each pass clears the screen and queries the status again, so after Start, Stop or Recreate
    /// the panel and choices show the new state. The loop ends when the prompt returns the escape
    /// sentinel or when HandleChoice returns true.
    /// </summary>
    public async Task ShowAsync()
    {
        while (true)
        {
            AnsiConsole.Clear();
            TuiStyles.ShowHeader();

            var info = GetServiceStatus();
            ShowStatusPanel(info);

            var menu = TuiStyles.CreateMenu("[blue]Service Management[/]", 7);
            var choices = BuildMenuChoices(info.Status);
            menu.AddChoices(choices);

            var choice = AnsiConsole.Prompt(menu);

            // The prompt can return "__ESC_BACK__" instead of one of the added choices. It is
            // handled like Back.
            if (choice == "__ESC_BACK__") break;

            var shouldBreak = await HandleChoice(choice);
            if (shouldBreak) break;
        }
    }

    /// <summary>
    /// Any exception from the controller becomes a synthetic "NotFound" status with PID 0 and start
    /// time "N/A". That keeps the menu usable and sends it into the Recreate/Start branch of
    /// BuildMenuChoices.
    /// </summary>
    private ServiceStatusInfo GetServiceStatus()
    {
        try
        {
            return _serviceController.GetStatus(ServiceName);
        }
        catch
        {
            return new ServiceStatusInfo(ServiceName, "NotFound", 0, "N/A");
        }
    }

    /// <summary>
    /// Picks colors and the headline from the exact status string. "Running"/"active" show green,
    /// "Stopped"/"inactive" show red, and anything else shows a yellow "?".
    /// </summary>
    private void ShowStatusPanel(ServiceStatusInfo status)
    {
        var (statusMarkup, statusColor, detailLine) = status.Status switch
        {
            "Running" or "active" => ("[green]RUNNING[/]", Color.Green, $"Running (PID {status.ProcessId})"),
            "Stopped" or "inactive" => ("[red]STOPPED[/]", Color.Red, "Stopped"),
            _ => ("[yellow]?[/]", Color.Yellow, status.Status),
        };

        // Only the "NotFound" value, for example the fallback from GetServiceStatus, gets the hint
        // to recreate the service.
        var extraLine = status.Status == "NotFound"
            ? "\n\n[dim]The service is not installed. Use 'Recreate Service' to create it.[/]"
            : "";

        // For a running service the extra line holds the start time instead. A start time that is
        // empty or the "N/A" placeholder adds nothing, so the panel ends at the PID line.
        if (status.Status == "Running" || status.Status == "active")
        {
            // Show start time if available
            if (!string.IsNullOrEmpty(status.StartTime) && status.StartTime != "N/A")
            {
                extraLine = $"\n\n[dim]Started: {Markup.Escape(status.StartTime)}[/]";
            }
        }

        // The PID shows as "N/A" whenever ProcessId is 0 or negative, as in the NotFound fallback.
        // Service name and start time are escaped because they are placed inside markup.
        AnsiConsole.Write(new Panel(
            $"Service: [bold]{Markup.Escape(ServiceName)}[/]\n" +
            $"Status:  {statusMarkup}\n" +
            $"PID:     {(status.ProcessId > 0 ? status.ProcessId.ToString() : "N/A")}" +
            extraLine)
            .Header($"[{statusColor.ToMarkup()}]Service[/]")
            .BorderColor(statusColor)
            .RoundedBorder());

        AnsiConsole.WriteLine();
    }

    private static List<string> BuildMenuChoices(string serviceStatus)
    {
        var choices = new List<string>();

        // Choices depend on the exact status string, in its Windows or systemd spelling. Only
        // "Running"/"active" offers Stop and Restart, and only "Stopped"/"inactive" offers Start
        // alone. Every other value falls to the default branch, which offers Recreate and Start.
        switch (serviceStatus)
        {
            case "Running":
            case "active":
                choices.Add(StopService);
                choices.Add(RestartService);
                break;
            case "Stopped":
            case "inactive":
                choices.Add(StartService);
                break;
            default:
                choices.Add(RecreateService);
                choices.Add(StartService);
                break;
        }

        // Service User and Back are always added last, whatever the status, so account management
        // is reachable even when the service is missing.
        choices.Add(ManageServiceUser);
        choices.Add("<-- Back");
        return choices;
    }

    /// <summary>
    /// Returns whether the menu loop should end. Every action returns false so the loop redraws
    /// with fresh status, while Back and any unknown string return true.
    /// </summary>
    private async Task<bool> HandleChoice(string choice)
    {
        switch (choice)
        {
            case StartService:
                await RunServiceActionAsync("Starting", () => _serviceController.Start(ServiceName));
                return false;
            case StopService:
                await RunServiceActionAsync("Stopping", () => _serviceController.Stop(ServiceName));
                return false;
            case RestartService:
                await RunServiceActionAsync("Restarting", () => _serviceController.Restart(ServiceName));
                return false;
            case RecreateService:
                await RecreateServiceAsync();
                return false;
            case ManageServiceUser:
                await CreateServiceUserAsync();
                return false;
            case "<-- Back":
            default:
                return true;
        }
    }

    /// <summary>
    /// Runs the controller call synchronously inside the spinner and uses its bool result. A false
    /// result shows an error panel and waits for a key, while success returns straight to the
    /// redrawn menu. The returned task is already complete.
    /// </summary>
    private Task RunServiceActionAsync(string actionLabel, Func<bool> execute)
    {
        var success = AnsiConsole.Status()
            .Spinner(Spinner.Known.Dots)
            .SpinnerStyle(Style.Parse("blue"))
            .Start($"[blue]{actionLabel} service '{ServiceName}'...[/]", _ => execute());

        if (!success)
        {
            AnsiConsole.Write(new Panel($"[red]Failed to {actionLabel} service '{ServiceName}'. The service may not be installed.[/]")
                .Header("[red]Error[/]")
                .BorderColor(Color.Red)
                .RoundedBorder());
            PressAnyKey();
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Confirms first, with No as the default. It then needs the service binary in the install
    /// directory, creates the service, sets failure recovery and starts it, in that order. Each
    /// step depends on the service created just before.
    /// </summary>
    private Task RecreateServiceAsync()
    {
        if (!TuiStyles.Confirm("A new service will be created. Continue?", false))
        {
            AnsiConsole.MarkupLine("[dim]Cancelled.[/]");
            return Task.CompletedTask;
        }

        // The executable is expected in the default install directory: "PelreTo.Service.exe" on
        // Windows and "PelreTo.Service.dll" elsewhere (Linux units run the assembly through
        // dotnet, as the install writes them). Creation is refused if that file is missing.
        var exeExtension = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? ".exe" : ".dll";
        var exePath = Path.Combine(_installManager.DefaultInstallDirectory, $"PelreTo.Service{exeExtension}");

        // Stops before calling the controller, so no service is registered that points at a
        // missing file.
        if (!File.Exists(exePath))
        {
            AnsiConsole.Write(new Panel($"[red]File not found: {exePath}[/]")
                .Header("[red]Error[/]")
                .BorderColor(Color.Red)
                .RoundedBorder());
            PressAnyKey();
            return Task.CompletedTask;
        }

        // The service is registered with start type "auto" and the display name "PelreTo
        // Medical Platform".
        var created = AnsiConsole.Status()
            .Spinner(Spinner.Known.Dots)
            .SpinnerStyle(Style.Parse("blue"))
            .Start("[blue]Creating service...[/]", _ =>
                _serviceController.CreateService(exePath, ServiceName, "PelreTo Medical Platform", "auto"));

        // A failed creation ends here, so recovery setup and start are never tried on a service
        // that does not exist.
        if (!created)
        {
            AnsiConsole.Write(new Panel("[red]Failed to create service. Make sure to run as administrator.[/]")
                .Header("[red]Error[/]")
                .BorderColor(Color.Red)
                .RoundedBorder());
            PressAnyKey();
            return Task.CompletedTask;
        }

        // Configure failure recovery
        AnsiConsole.Status()
            .Spinner(Spinner.Known.Dots)
            .SpinnerStyle(Style.Parse("blue"))
            .Start("[blue]Configuring failure recovery...[/]", _ =>
                _serviceController.ConfigureFailureRecovery(ServiceName));

        // Start the service
        var started = AnsiConsole.Status()
            .Spinner(Spinner.Known.Dots)
            .SpinnerStyle(Style.Parse("blue"))
            .Start("[blue]Starting service...[/]", _ => _serviceController.Start(ServiceName));

        // At this point the service exists, so a failed start is only a warning. On the next pass
        // BuildMenuChoices offers Start for the new status.
        if (!started)
        {
            AnsiConsole.Write(new Panel("[yellow]Service created but failed to start. Try starting it manually.[/]")
                .Header("[yellow]Warning[/]")
                .BorderColor(Color.Yellow)
                .RoundedBorder());
            PressAnyKey();
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Privileges are checked before any account lookup. The username is read once here and passed
    /// down, so both submenus work on the same name.
    /// </summary>
    private Task CreateServiceUserAsync()
    {
        if (!_userCreator.CheckPermissions())
        {
            AnsiConsole.Write(new Panel("[red]Administrator/root privileges required.[/]")
                .Header("[red]Error[/]")
                .BorderColor(Color.Red)
                .RoundedBorder());
            PressAnyKey();
            return Task.CompletedTask;
        }

        var username = ServiceUserUsername;

        if (_userCreator.UserExists(username))
        {
            ShowExistingUserMenu(username);
        }
        else
        {
            ShowCreateUserMenu(username);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Shows the account's state and offers actions that depend on whether the service already runs
    /// under it. Only one action runs per visit, and then control returns to the service menu loop.
    /// </summary>
    private void ShowExistingUserMenu(string username)
    {
        var userInfo = _userCreator.GetUserInfo(username);
        var currentAccount = _userCreator.GetServiceAccount(ServiceName);
        // Linked means the service account equals the username or ends in a backslash plus the
        // username, ignoring case. For user "svc", accounts "svc", ".\svc" and "HOST\SVC" all
        // match, but "mysvc" does not, because the backslash is required.
        var isLinked = currentAccount != null
            && (currentAccount.Equals(username, StringComparison.OrdinalIgnoreCase)
                || currentAccount.EndsWith("\\" + username, StringComparison.OrdinalIgnoreCase));

        var detailsLines = new System.Text.StringBuilder();
        detailsLines.AppendLine($"Username:    {Markup.Escape(username)}");
        // If GetUserInfo returns null, only the username and service lines are shown.
        if (userInfo is not null)
        {
            detailsLines.AppendLine($"Active:      {(userInfo.Enabled ? "[green]Yes[/]" : "[red]No[/]")}");
            detailsLines.AppendLine($"Groups:      {(userInfo.Groups.Count > 0 ? string.Join(", ", userInfo.Groups) : "[dim]None[/]")}");
        }
        // Three states: linked; the service runs as another account, which is named; or no account
        // came back, shown as the service not being found.
        detailsLines.Append($"Service:     {(isLinked ? "[green]Linked to '" + ServiceName + "'[/]" : currentAccount != null ? "[yellow]Service uses '" + Markup.Escape(currentAccount) + "'[/]" : "[dim]Service not found[/]")}");

        AnsiConsole.Write(new Panel(detailsLines.ToString())
            .Header("[blue]Service User[/]")
            .BorderColor(Color.Blue)
            .RoundedBorder());

        var actions = new List<string>();
        if (isLinked)
        {
            actions.Add("Reset Password");
            // A linked user can only be unlinked. Unlinking relinks the service to LocalSystem
            // (on Linux to the install's service user) instead of removing the account.
            actions.Add("Unlink from Service (revert to LocalSystem)");
        }
        else
        {
            actions.Add("Link to Service");
            actions.Add("Reset Password + Link to Service");
        }
        // Delete and Back are offered in both cases.
        actions.Add("Delete User");
        actions.Add("<-- Back");

        var menu = TuiStyles.CreateMenu("[blue]Service User Management[/]", 6);
        menu.AddChoices(actions);

        var choice = AnsiConsole.Prompt(menu);

        // Escape and Back both leave without doing anything.
        if (choice == "__ESC_BACK__" || choice == "<-- Back") return;

        switch (choice)
        {
            case "Reset Password":
                ResetUserPassword(username, linkService: false);
                break;
            case "Link to Service":
                LinkServiceToUser(username);
                break;
            case "Reset Password + Link to Service":
                ResetUserPassword(username, linkService: true);
                break;
            case "Unlink from Service (revert to LocalSystem)":
                UnlinkServiceFromUser();
                break;
            case "Delete User":
                DeleteServiceUser(username);
                break;
        }
    }

    /// <summary>
    /// Confirms with Yes as the default, then creates the account, stores its name under
    /// "Service:Username", links the service to it and restarts the service. Storing the name right
    /// after creation makes later visits treat this account as the service user.
    /// </summary>
    private void ShowCreateUserMenu(string username)
    {
        AnsiConsole.Write(new Panel($"Service user '[blue]{Markup.Escape(username)}[/]' does not exist on this system.\n\n[dim]This user will be created with appropriate permissions for running the PelreTo service.[/]")
            .Header("[yellow]Service User Not Found[/]")
            .BorderColor(Color.Yellow)
            .RoundedBorder());

        if (!TuiStyles.Confirm($"Create user '{username}' and link to service?", true))
            return;

        var created = AnsiConsole.Status()
            .Spinner(Spinner.Known.Dots)
            .SpinnerStyle(Style.Parse("blue"))
            .Start($"[blue]Creating user '{username}'...[/]", _ => _userCreator.CreateServiceUser(username));

        // When creation fails, nothing is saved to configuration and no link is tried.
        if (!created)
        {
            AnsiConsole.Write(new Panel("[red]Failed to create user. Check permissions.[/]")
                .Header("[red]Error[/]")
                .BorderColor(Color.Red)
                .RoundedBorder());
            PressAnyKey();
            return;
        }

        _configProvider.Set("Service:Username", username);

        // A password is asked for only when the creator says one is needed. Skipping the prompt
        // still tries the link, with a null password.
        var password = _userCreator.RequiresPassword() ? PromptPasswordForLink(username) : null;

        if (_userCreator.LinkServiceToUser(ServiceName, username, password))
        {
            // The restart's result is not checked. The success panel follows whenever linking
            // succeeded.
            AnsiConsole.Status()
                .Spinner(Spinner.Known.Dots)
                .SpinnerStyle(Style.Parse("blue"))
                .Start("[blue]Restarting service...[/]", _ => _serviceController.Restart(ServiceName));

            AnsiConsole.Write(new Panel($"[green]User '{Markup.Escape(username)}' created and linked to service.[/]\n\n[dim]Service has been restarted.[/]")
                .Header("[green]Success[/]")
                .BorderColor(Color.Green)
                .RoundedBorder());
        }
        else
        {
            AnsiConsole.Write(new Panel($"[yellow]User created but failed to link to service automatically.[/]\n[dim]You can link it manually from the service user menu.[/]")
                .Header("[yellow]Warning[/]")
                .BorderColor(Color.Yellow)
                .RoundedBorder());
        }
        PressAnyKey();
    }

    /// <summary>
    /// Returns null when the prompt is escaped or the input is blank or whitespace, for example "
    /// ". Otherwise it first sets that password on the account and then returns it for the link
    /// call.
    /// </summary>
    private string? PromptPasswordForLink(string username)
    {
        var password = TuiStyles.PromptWithEscape($"Set password for '{username}' (ESC to skip linking)");

        if (password == null)
            return null;

        if (string.IsNullOrWhiteSpace(password))
            return null;

        _userCreator.ResetPassword(username, password);
        return password;
    }

    /// <summary>
    /// A null or blank entry returns at once without a message or key wait. The password must be
    /// set successfully before any linking, and linking reuses the same password so the service and
    /// the account agree.
    /// </summary>
    private void ResetUserPassword(string username, bool linkService)
    {
        var password = TuiStyles.PromptWithEscape("Enter new password (ESC to cancel)");

        if (password == null || string.IsNullOrWhiteSpace(password)) return;

        if (!_userCreator.ResetPassword(username, password))
        {
            AnsiConsole.Write(new Panel("[red]Failed to reset password.[/]")
                .Header("[red]Error[/]")
                .BorderColor(Color.Red)
                .RoundedBorder());
            PressAnyKey();
            return;
        }

        if (linkService)
        {
            if (_userCreator.LinkServiceToUser(ServiceName, username, password))
            {
                // The restart runs only after a successful link, so a failed link leaves the
                // running service untouched.
                _serviceController.Restart(ServiceName);
                AnsiConsole.MarkupLine("[green]Password reset and service updated. Restarting...[/]");
            }
            else
            {
                AnsiConsole.MarkupLine("[yellow]Password reset but failed to update service account.[/]");
            }
        }
        else
        {
            AnsiConsole.MarkupLine("[green]Password reset successfully.[/]");
            AnsiConsole.MarkupLine("[yellow]If the service uses this user, update the service password too.[/]");
        }
        PressAnyKey();
    }

    /// <summary>
    /// Links with a null password, so nothing new is supplied for the account. On success the
    /// service is restarted so it runs under the linked account.
    /// </summary>
    private void LinkServiceToUser(string username)
    {
        if (_userCreator.LinkServiceToUser(ServiceName, username, null))
        {
            _serviceController.Restart(ServiceName);
            AnsiConsole.Write(new Panel("[green]Service linked and restarting...[/]")
                .Header("[green]Success[/]")
                .BorderColor(Color.Green)
                .RoundedBorder());
        }
        else
        {
            AnsiConsole.Write(new Panel("[red]Failed to link service to user.[/]")
                .Header("[red]Error[/]")
                .BorderColor(Color.Red)
                .RoundedBorder());
        }
        PressAnyKey();
    }

    /// <summary>
    /// Confirms with No as the default. It relinks rather than removing an account, and the service
    /// is restarted only when the relink succeeds.
    /// </summary>
    private void UnlinkServiceFromUser()
    {
        if (!TuiStyles.Confirm("Revert service to LocalSystem?", false)) return;

        // Linux has no LocalSystem: the unit goes back to the install's own service user.
        var account = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "LocalSystem" : _userCreator.GetDefaultServiceUsername();
        if (_userCreator.LinkServiceToUser(ServiceName, account, null))
        {
            _serviceController.Restart(ServiceName);
            AnsiConsole.Write(new Panel("[green]Service reverted to LocalSystem and restarting...[/]")
                .Header("[green]Success[/]")
                .BorderColor(Color.Green)
                .RoundedBorder());
        }
        else
        {
            AnsiConsole.Write(new Panel("[red]Failed to revert service account.[/]")
                .Header("[red]Error[/]")
                .BorderColor(Color.Red)
                .RoundedBorder());
        }
        PressAnyKey();
    }

    /// <summary>
    /// Confirms with No as the default and deletes only the account. The saved "Service:Username"
    /// stays, so the next visit finds no such user and offers to create it again.
    /// </summary>
    private void DeleteServiceUser(string username)
    {
        if (!TuiStyles.Confirm($"Delete user '{username}'?", false)) return;

        if (_userCreator.DeleteUser(username))
        {
            AnsiConsole.Write(new Panel("[green]User deleted.[/]")
                .Header("[green]Success[/]")
                .BorderColor(Color.Green)
                .RoundedBorder());
        }
        else
        {
            AnsiConsole.Write(new Panel("[red]Failed to delete user.[/]")
                .Header("[red]Error[/]")
                .BorderColor(Color.Red)
                .RoundedBorder());
        }
        PressAnyKey();
    }

    /// <summary>
    /// Blocks for one keypress, hidden from the screen, and then drains any keys still buffered. A
    /// held or repeated key would otherwise be taken as the answer to the next menu prompt.
    /// </summary>
    private static void PressAnyKey()
    {
        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine("[dim]Press any key to continue...[/]");
        System.Console.ReadKey(true);
        while (System.Console.KeyAvailable) System.Console.ReadKey(true);
        AnsiConsole.WriteLine();
    }
}
