/*
 * Drives the interactive Web API and firewall screen: each pass of the main loop clears the
 * console, shows a status panel and offers the firewall submenu or Back. The status panel first
 * asks the service's /health endpoint through the injected HttpClient. Only if that yields nothing
 * does it ask the port checker, with the service's process ID, about the configured port. The
 * firewall submenu lists rules through the rule manager and matches one against the name built
 * from the current port. It then offers to add that rule or remove rules for other ports,
 * rereading the port from the WebApi:Url setting on every use.
 */
using PelreTo.CLI.Tui.Menus;
using Microsoft.Extensions.DependencyInjection;
using PelreTo.Operations;
using Spectre.Console;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace PelreTo.CLI.Tui.Menus
{
    public class SystemRepairMenu
    {
        /// <summary>
        /// These labels are both the menu text and the values compared after the prompt, so
        /// changing one string changes both.
        /// </summary>
        private const string WebApiFirewallRules = "WebApi Firewall Rules";
        private const string AddFirewallRule = "Add Firewall Rule";
        private const string CleanupUnusedRules = "Cleanup Unused Rules";

        private readonly IPortChecker _portChecker;
        private readonly IConfigProvider _configProvider;
        private readonly IFirewallRuleManager _firewallManager;
        private readonly IServiceController _serviceController;
        private readonly System.Net.Http.HttpClient _httpClient;

        public SystemRepairMenu(
            IPortChecker portChecker,
            IConfigProvider configProvider,
            IFirewallRuleManager firewallManager,
            IServiceController serviceController,
            System.Net.Http.HttpClient httpClient)
        {
            _portChecker = portChecker;
            _configProvider = configProvider;
            _firewallManager = firewallManager;
            _serviceController = serviceController;
            _httpClient = httpClient;
        }

        public async Task ShowAsync()
        {
            while (true)
            {
                AnsiConsole.Clear();
                TuiStyles.ShowHeader();

                await ShowWebApiStatusPanelAsync();

                var menu = TuiStyles.CreateMenu("[blue]Web API & Firewall[/]", 4);
                menu.AddChoices(new[]
                {
                    WebApiFirewallRules,
                    "<-- Back"
                });

                var selected = AnsiConsole.Prompt(menu);
                // The sentinel "__ESC_BACK__" returned by the prompt is handled like choosing Back
                // and leaves this menu.
                if (selected == "__ESC_BACK__")
                    return;

                switch (selected)
                {
                    case WebApiFirewallRules:
                        await ShowFirewallManagementAsync();
                        break;
                    case "<-- Back":
                        return;
                }
            }
        }

        /// <summary>
        /// Shows one of four panels. It is green with health details when PelreTo answers.
        /// Otherwise it is yellow offline when the port is free, red conflict when another process
        /// owns it, or a plain port and IP line for any other port status.
        /// </summary>
        private async Task ShowWebApiStatusPanelAsync()
        {
            var currentPort = GetCurrentPort();

            // Probe the service's HTTP health endpoint — this is the ground truth
            // for whether the Web API is running.
            var healthResult = await AnsiConsole.Status()
                .Spinner(Spinner.Known.Dots)
                .SpinnerStyle(Style.Parse("blue"))
                .StartAsync("[blue]Checking Web API status...[/]", async _ =>
                {
                    return await ProbeServiceHealthAsync(currentPort);
                });

            // Non-null only when /health answered with success and identified itself as
            // PelreTo. The port checker is consulted only when that probe fails.
            if (healthResult != null)
            {
                // Service is running — show shared host health from the response
                var lines = new System.Text.StringBuilder();
                lines.AppendLine($"[green]Port {currentPort} is used by PelreTo.[/]");
                lines.AppendLine();

                // When Components.WebApi is present, only the status "Healthy" shows OK and any
                // other status is printed in yellow. Markup.Escape keeps brackets in the message
                // from being read as Spectre markup.
                if (healthResult.Components?.WebApi != null)
                {
                    var api = healthResult.Components.WebApi;
                    var icon = api.Status == "Healthy" ? "[green]OK[/]" : $"[yellow]{api.Status}[/]";
                    lines.AppendLine($"  Web API:  {icon}  {Markup.Escape(api.Message)}");
                }
                else
                {
                    // Fallback for older services that don't return Components
                    lines.AppendLine($"  [dim]Version: {healthResult.Version} | PID: {healthResult.Pid}[/]");
                }

                AnsiConsole.Write(
                    new Panel(lines.ToString().TrimEnd())
                        .Header("[green]Web API Status[/]")
                        .Border(BoxBorder.Rounded)
                        .BorderColor(Color.Green));

                AnsiConsole.WriteLine();
                // Returning here skips the port check, since a PelreTo answer already accounts for
                // the port.
                return;
            }

            // Service not responding — check if port is blocked by another process
            var servicePid = GetServicePid();
            // The service's PID, or null when it cannot be read, goes to the checker together with
            // the port. The result's Status picks the panel below, and OwnerProcessId names the
            // holder in the conflict case.
            var portStatus = _portChecker.CheckPortAvailability(currentPort, servicePid);
            var ipAddress = GetLocalIpAddress();

            if (portStatus.Status == PortAvailability.Available)
            {
                AnsiConsole.Write(
                    new Panel($"[yellow]Port {currentPort} is available but the service is not responding.[/]\n\n" +
                              $"[dim]IP Address: {ipAddress}[/]\n\n" +
                              $"[dim]The Windows Service may not be running. Check 'Service Management'.[/]")
                        .Header("[yellow]Web API Offline[/]")
                        .Border(BoxBorder.Rounded)
                        .BorderColor(Color.Yellow));
            }
            else if (portStatus.Status == PortAvailability.OwnedByOther)
            {
                AnsiConsole.Write(
                    new Panel($"[red]Port {currentPort} is in use by another program (PID: {portStatus.OwnerProcessId}).[/]\n\n" +
                              $"[dim]IP Address: {ipAddress}[/]")
                        .Header("[red]Port Conflict[/]")
                        .Border(BoxBorder.Rounded)
                        .BorderColor(Color.Red));
            }
            else
            {
                AnsiConsole.Write(
                    new Panel($"[dim]Port {currentPort} | IP: {ipAddress}[/]")
                        .Border(BoxBorder.Rounded)
                        .BorderColor(Color.Blue));
            }

            AnsiConsole.WriteLine();
        }

        /// <summary>
        /// Probes the service's HTTP health endpoint to confirm PelreTo is running.
        /// Returns the parsed response if the service responds with a valid PelreTo signature.
        /// </summary>
        private async Task<HealthCheckResponse?> ProbeServiceHealthAsync(int port)
        {
            try
            {
                // A non-success status, an unreadable body, or a body whose Service is not
                // "PelreTo" all give null. That way another program listening on the port is
                // not reported as PelreTo. Any exception, including a timeout from the injected
                // client, also gives null.
                var response = await _httpClient.GetAsync($"http://localhost:{port}/health");
                if (!response.IsSuccessStatusCode)
                    return null;

                // ReadFromJsonAsync uses web defaults with case-insensitive names, so a body field
                // "service" fills Service. A body that is not valid JSON throws and ends in the
                // catch below.
                var result = await response.Content.ReadFromJsonAsync<HealthCheckResponse>();
                if (result == null || result.Service != "PelreTo")
                    return null;

                return result;
            }
            catch
            {
                return null; // Connection refused, timeout, etc.
            }
        }

        /// <summary>
        /// Loops until Back or the escape sentinel, reading the rule list again on each pass so
        /// that a rule just added or removed shows in the next panel. It leaves after a key press
        /// when the rule manager reports it is unavailable.
        /// </summary>
        private async Task ShowFirewallManagementAsync()
        {
            while (true)
            {
                AnsiConsole.Clear();
                TuiStyles.ShowHeader();

                AnsiConsole.Write(new Rule("[blue]WebApi Firewall Rules[/]").RuleStyle("blue").LeftJustified());

                if (!_firewallManager.IsAvailable())
                {
                    AnsiConsole.Write(new Panel("[red]Firewall management requires administrator privileges.[/]")
                        .Header("[red]Access Denied[/]")
                        .Border(BoxBorder.Rounded)
                        .BorderColor(Color.Red));
                    PressAnyKey();
                    return;
                }

                var currentPort = GetCurrentPort();
                var expectedRuleName = $"PelreTo - Port {currentPort}";

                var rules = AnsiConsole.Status()
                    .Spinner(Spinner.Known.Dots)
                    .SpinnerStyle(Style.Parse("blue"))
                    .Start("Checking firewall rules...", ctx => _firewallManager.ListRules());

                // A rule counts as current only when both its name and its port match. For port
                // 5000, a rule named "pelreto - port 5000" on port 5000 matches, but the same name
                // on port 8080 does not.
                var currentRule = rules.FirstOrDefault(r =>
                    r.Name.Equals(expectedRuleName, StringComparison.OrdinalIgnoreCase)
                    && r.Port == currentPort);
                // Unused means any rule on another positive port, whatever its name. With current
                // port 5000 and rules on 5000, 8080 and 0, only the 8080 rule is listed.
                var unusedRules = rules.Where(r => r.Port != currentPort && r.Port > 0).ToList();

                if (currentRule != null)
                {
                    AnsiConsole.Write(
                        new Panel($"[green]Firewall rule for port {currentPort} is active.[/]\n\n" +
                                  $"[dim]Rule: {currentRule.Name}[/]\n" +
                                  $"[dim]Protocol: {currentRule.Protocol} | Status: {(currentRule.Enabled ? "Enabled" : "Disabled")}[/]")
                            .Header("[green]WebApi Firewall Rule[/]")
                            .Border(BoxBorder.Rounded)
                            .BorderColor(Color.Green));
                }
                else
                {
                    AnsiConsole.Write(
                        new Panel($"[red]No firewall rule found for port {currentPort}.[/]\n\n" +
                                  $"[dim]The service may not be accessible from other devices.[/]")
                            .Header("[red]WebApi Firewall Rule[/]")
                            .Border(BoxBorder.Rounded)
                            .BorderColor(Color.Red));
                }

                AnsiConsole.WriteLine();

                var menu = TuiStyles.CreateMenu("[blue]WebApi Firewall Rules[/]", 4);
                var menuChoices = new List<string>();

                // Add is offered only while the current rule is missing, and Cleanup only when it
                // exists and other-port rules remain. So at most one action appears, and unused
                // rules cannot be removed until the current rule is in place.
                if (currentRule == null)
                {
                    menuChoices.Add(AddFirewallRule);
                }
                else if (unusedRules.Count > 0)
                {
                    menuChoices.Add(CleanupUnusedRules);
                }

                menuChoices.Add("<-- Back");
                menu.AddChoices(menuChoices);

                var selected = AnsiConsole.Prompt(menu);
                if (selected == "__ESC_BACK__" || selected == "<-- Back")
                    return;

                if (selected == AddFirewallRule)
                {
                    // AddRule reports whether the rule was created. Either way the loop redraws
                    // afterwards, so a success then shows as the green current-rule panel.
                    var created = _firewallManager.AddRule(currentPort, "tcp");
                    if (created)
                    {
                        AnsiConsole.Write(
                            new Panel($"[green]Firewall rule created for port {currentPort}.[/]")
                                .Header("[green]Success[/]")
                                .Border(BoxBorder.Rounded)
                                .BorderColor(Color.Green));
                    }
                    else
                    {
                        AnsiConsole.Write(
                            new Panel("[red]Failed to create firewall rule.[/]")
                                .Header("[red]Error[/]")
                                .Border(BoxBorder.Rounded)
                                .BorderColor(Color.Red));
                    }
                    PressAnyKey();
                }
                else if (selected == CleanupUnusedRules)
                {
                    // The rules listed here are the same list removed below, gathered before the
                    // confirmation prompt.
                    AnsiConsole.Write(
                        new Panel($"[yellow]Found {unusedRules.Count} unused firewall rule(s):[/]\n\n" +
                                  string.Join("\n", unusedRules.Select(r => $"  [dim]{r.Name}[/] ({r.Protocol}/{r.Port})")))
                            .Header("[yellow]Unused Rules[/]")
                            .Border(BoxBorder.Rounded)
                            .BorderColor(Color.Yellow));

                    AnsiConsole.WriteLine();
                    var confirmed = TuiStyles.Confirm("Remove all unused rules?");

                    // Declining returns straight to the redrawn menu without a key prompt.
                    if (confirmed)
                    {
                        var removedCount = 0;
                        // Removal goes by rule name and counts only calls that report success.
                        // With three rules listed and one failing, the panel reads "Removed 2 of
                        // 3".
                        foreach (var rule in unusedRules)
                        {
                            var removed = _firewallManager.RemoveRule(rule.Name);
                            if (removed) removedCount++;
                        }

                        AnsiConsole.Write(
                            new Panel($"[green]Removed {removedCount} of {unusedRules.Count} unused rule(s).[/]")
                                .Header("[green]Cleanup Complete[/]")
                                .Border(BoxBorder.Rounded)
                                .BorderColor(Color.Green));
                        PressAnyKey();
                    }
                }
            }
        }

        /// <summary>
        /// The port is read from configuration on every call rather than cached, so a changed
        /// WebApi:Url applies on the next loop pass.
        /// </summary>
        private int GetCurrentPort()
        {
            return PortHelper.ExtractPortFromUrl(_configProvider.Get("WebApi:Url"));
        }

        private int? GetServicePid()
        {
            try
            {
                // The service name is "PelreTo" on Windows and lowercase "pelreto" elsewhere. A
                // PID of zero or less, or any exception, gives null, and the caller then checks
                // the port without a PID.
                var serviceName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "PelreTo" : "pelreto";
                var status = _serviceController.GetStatus(serviceName);
                return status.ProcessId > 0 ? status.ProcessId : null;
            }
            catch
            {
                return null;
            }
        }

        private static string GetLocalIpAddress()
        {
            try
            {
                var host = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
                var ipv4 = host.AddressList.FirstOrDefault(a =>
                    a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                    !System.Net.IPAddress.IsLoopback(a));
                return ipv4?.ToString() ?? "127.0.0.1";
            }
            catch
            {
                return "127.0.0.1";
            }
        }

        private static void PressAnyKey()
        {
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[dim]Press any key to continue...[/]");
            Console.ReadKey(true);
            // Draining the rest of the key buffer stops extra or held keystrokes from being read
            // by the next menu prompt.
            while (Console.KeyAvailable)
            {
                Console.ReadKey(true);
            }
            AnsiConsole.WriteLine();
        }
    }
}
