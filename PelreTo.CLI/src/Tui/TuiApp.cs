/*
 * Drives the top-level terminal session. After a permission check it loops: each pass clears the
 * screen, redraws the header and a System Health panel, then awaits the main menu's choice and
 * opens the matching submenu. The health panel combines the OS service status from the service
 * controller with two GET requests to the local /health endpoint, whose port comes from the
 * WebApi:Url setting. Each probe turns its own failures into a status label, and any other
 * exception in a pass is shown before the loop continues. So RunAsync returns only 0 on Exit or 1
 * when permissions are missing.
 */
using PelreTo.CLI.Tui.Menus;
using PelreTo.Operations;
using Spectre.Console;
using System.Net.Http.Json;
using System.Runtime.InteropServices;

namespace PelreTo.CLI.Tui;

public class TuiApp
{
    private readonly MainMenu _mainMenu;
    private readonly IUserCreator _userCreator;
    private readonly IConfigProvider _configProvider;
    private readonly HttpClient _httpClient;
    private readonly IServiceController _serviceController;

    public TuiApp(
        MainMenu mainMenu,
        IUserCreator userCreator,
        IConfigProvider configProvider,
        HttpClient httpClient,
        IServiceController serviceController)
    {
        _mainMenu = mainMenu;
        _userCreator = userCreator;
        _configProvider = configProvider;
        _httpClient = httpClient;
        _serviceController = serviceController;
    }

    public async Task<int> RunAsync()
    {
        // Checked once before the loop. Without privileges, the user sees the panel, presses a
        // key, and the process gets exit code 1.
        if (!_userCreator.CheckPermissions())
        {
            TuiStyles.ShowHeader();

            AnsiConsole.Write(
                new Panel(
                    "[red bold]This application requires administrator/root privileges.[/]\n\n" +
                    "[dim]Windows: Right-click → Run as Administrator[/]\n" +
                    "[dim]Linux: Run with sudo[/]")
                    .Header("[red]Access Denied[/]")
                    .BorderColor(Color.Red)
                    .RoundedBorder());

            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[dim]Press any key to exit...[/]");
            Console.ReadKey(true);
            return 1;
        }

        while (true)
        {
            try
            {
                AnsiConsole.Clear();
                TuiStyles.ShowHeader();
                await ShowServiceHealthSummaryAsync();

                var choice = await _mainMenu.ShowAsync();
                // A choice that matches no case falls through, and the next pass redraws the
                // screen.
                switch (choice)
                {
                    // The version-sync label is a runtime value, not a constant, so it is matched
                    // with a guard ahead of the constant cases; the null-or-empty check stops an
                    // empty label from matching an empty choice.
                    case string c when (!string.IsNullOrEmpty(_mainMenu.SyncVersionChoice) && c == _mainMenu.SyncVersionChoice):
                        await _mainMenu.RunVersionSyncAsync();
                        break;
                    case TuiStyles.ServiceManagement:
                        await _mainMenu.ServiceMenu.ShowAsync();
                        break;
                    case TuiStyles.SystemRepair:
                        await _mainMenu.SystemRepairMenu.ShowAsync();
                        break;
                    case TuiStyles.LicenseService:
                        await _mainMenu.LicenseServiceMenu.ShowAsync();
                        break;
                    case TuiStyles.Settings:
                        // The Settings and Backup Restore menus are synchronous and are called
                        // without await.
                        _mainMenu.ConfigMenu.Show();
                        break;
                    case TuiStyles.BackupRestore:
                        _mainMenu.BackupMenu.Show();
                        break;
                    case TuiStyles.Exit:
                        AnsiConsole.MarkupLine("[dim]Goodbye![/]");
                        return 0;
                }
            }
            catch (Exception ex)
            {
                // Catching here keeps one failed pass from ending the session; only the escaped
                // message is shown, without the exception type.
                AnsiConsole.Write(
                    new Panel($"[red]{Markup.Escape(ex.Message)}[/]")
                        .Header("[red]Error[/]")
                        .BorderColor(Color.Red)
                        .RoundedBorder());
                AnsiConsole.WriteLine();
                AnsiConsole.MarkupLine("[dim]Press any key to continue...[/]");
                Console.ReadKey(true);
                AnsiConsole.WriteLine();
            }
        }
    }

    private async Task ShowServiceHealthSummaryAsync()
    {
        // The OS service status is read before the spinner starts; only the two HTTP probes run
        // under it, one after the other.
        var (svcIcon, svcLabel) = GetWindowsServiceStatus();

        var (webIcon, webStatus, taskIcon, taskStatus) = await AnsiConsole.Status()
            .Spinner(Spinner.Known.Dots)
            .SpinnerStyle(Style.Parse("blue"))
            .StartAsync("[blue]Checking system health...[/]", async _ =>
            {
                // Each probe sends its own request to /health, so one screen refresh makes two
                // calls.
                var web = await GetWebApiStatusAsync();
                var task = await GetMainTaskStatusAsync();
                return (web.icon, web.status, task.icon, task.status);
            });

        var healthLines =
            $"  Service:          {svcIcon}  {Markup.Escape(svcLabel)}\n" +
            $"  Web API:          {webIcon}  {Markup.Escape(webStatus)}\n" +
            $"  Main Task:        {taskIcon}  {Markup.Escape(taskStatus)}";

        AnsiConsole.Write(
            new Panel(healthLines)
                .Header("[blue]System Health[/]")
                .BorderColor(Color.Blue)
                .RoundedBorder());
        AnsiConsole.WriteLine();
    }

    private (string icon, string label) GetWindowsServiceStatus()
    {
        try
        {
            string name = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "PelreTo" : "pelreto";
            var info = _serviceController.GetStatus(name);

            // Both spellings are accepted for each state. Any other status is shown as it is with
            // a yellow ?, and any exception from the lookup becomes Not Found.
            if (info.Status == "Running" || info.Status == "active")
                return ("[green]OK[/]", $"Running (PID {info.ProcessId})");
            if (info.Status == "Stopped" || info.Status == "inactive")
                return ("[red]STOPPED[/]", "Stopped");
            return ("[yellow]?[/]", info.Status);
        }
        catch
        {
            return ("[yellow]?[/]", "Not Found");
        }
    }

    private async Task<(string icon, string status)> GetWebApiStatusAsync()
    {
        int? port = null;
        try
        {
            port = GetCurrentPort();
            var response = await _httpClient.GetAsync($"http://localhost:{port}/health");
            if (response.IsSuccessStatusCode)
            {
                var health = await response.Content.ReadFromJsonAsync<HealthCheckResponse>();
                // If the health JSON has a WebApi component, its message is shown; otherwise a
                // success code alone counts as OK and the port is reported.
                if (health?.Components?.WebApi is not null)
                {
                    return ("[green]OK[/]", health.Components.WebApi.Message);
                }
                return ("[green]OK[/]", $"Listening on port {port}");
            }
            // A non-success code is shown as a number; for example, a 503 response gives Not
            // responding (503).
            return ("[red]DOWN[/]", $"Not responding ({(int)response.StatusCode})");
        }
        catch
        {
            // The port is left unset when reading it was what threw; then no port is shown.
            return ("[red]DOWN[/]", port is null ? "Not reachable" : $"Not reachable on port {port}");
        }
    }

    private async Task<(string icon, string status)> GetMainTaskStatusAsync()
    {
        try
        {
            int port = GetCurrentPort();
            var response = await _httpClient.GetAsync($"http://localhost:{port}/health");
            // A non-success response is treated like a stopped service; only a successful body
            // with a BackgroundService component gives a real task status.
            if (!response.IsSuccessStatusCode)
                return ("[dim]-[/]", "Service not running");

            var health = await response.Content.ReadFromJsonAsync<HealthCheckResponse>();
            if (health?.Components?.BackgroundService is null)
                return ("[dim]-[/]", "No data");

            var bg = health.Components.BackgroundService;
            // Unknown statuses are upper-cased and shown in red; for example, Unhealthy becomes
            // UNHEALTHY.
            string icon = bg.Status switch
            {
                "Healthy" => "[green]OK[/]",
                "Stopped" => "[red]STOPPED[/]",
                "Degraded" => "[yellow]WARN[/]",
                _ => $"[red]{bg.Status.ToUpper()}[/]"
            };
            return (icon, bg.Message);
        }
        catch
        {
            return ("[dim]-[/]", "Service not running");
        }
    }

    /// <summary>
    /// Reads WebApi:Url from the config provider on every call, and both probes build their
    /// localhost URL from the result.
    /// </summary>
    private int GetCurrentPort() =>
        PortHelper.ExtractPortFromUrl(_configProvider.Get("WebApi:Url"));
}
