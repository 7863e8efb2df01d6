/*
 * Guards and runs the combined license and service screen. ShowAsync first requires a successful
 * login through EnsureLicenseUnlocked. It then loops: each pass fetches service health and license
 * state under a spinner, draws a license panel and a Main Task panel, and offers actions built
 * from the validation result. Key entry and reactivation call the license service and show its
 * outcome. The loop then refetches, so the panels reflect the change. The unlock flag belongs to
 * the instance, so reopening the same menu object skips the login.
 */
using System.Net.Http.Json;
using PelreTo.CLI.Services;
using PelreTo.Models;
using PelreTo.Operations;
using Spectre.Console;

namespace PelreTo.CLI.Tui.Menus;

/// <summary>
/// Combined menu that merges license authentication, license management and service status. On entry
/// it prompts for its own username/password (up to 3 attempts).
/// </summary>
public class LicenseServiceMenu
{
    /// <summary>
    /// These labels also serve as dispatch keys in ShowAsync, where all three key-entry labels lead
    /// to the same handler.
    /// </summary>
    private const string EnterLicenseKey = "Enter License Key";
    private const string EnterNewLicenseKey = "Enter New License Key";
    private const string ReactivateLicense = "Reactivate License";
    private const string ReEnterLicenseKey = "Re-enter License Key";

    private readonly IConfigProvider _configProvider;
    private readonly HttpClient _httpClient;
    private readonly ILicenseService _licenseService;
    private readonly CliAuthenticationService _authService = new();
    /// <summary>
    /// Set only after a successful Authenticate and never cleared in this class.
    /// </summary>
    private bool _licenseUnlocked;

    public LicenseServiceMenu(IConfigProvider configProvider, HttpClient httpClient)
    {
        _configProvider = configProvider;
        _httpClient = httpClient;
        _licenseService = new LicenseService();
    }

    public async Task ShowAsync()
    {
        if (!EnsureLicenseUnlocked())
            return;

        while (true)
        {
            AnsiConsole.Clear();
            TuiStyles.ShowHeader();

            // All three values are refetched on every pass. Health that could not be fetched
            // arrives as null, and the Main Task panel reports the service as not running.
            var (licenseInfo, validation, health) = await AnsiConsole.Status()
                .Spinner(Spinner.Known.Dots)
                .SpinnerStyle(Style.Parse("blue"))
                .StartAsync("[blue]Loading license & service status...[/]", async _ => await FetchDataAsync());

            ShowLicensePanel(licenseInfo, validation);
            ShowMainTaskPanel(health);

            var actionChoice = TuiStyles.CreateMenu("[blue]License & Service[/]", 5);
            var actionChoices = BuildActionChoices(validation);
            actionChoice.AddChoices(actionChoices);

            var result = AnsiConsole.Prompt(actionChoice);

            if (result == "__ESC_BACK__" || result == "<-- Back")
                break;

            if (result == EnterLicenseKey || result == EnterNewLicenseKey || result == ReEnterLicenseKey)
                await HandleEnterLicenseKeyAsync();
            else if (result == ReactivateLicense)
                await HandleReactivateLicenseAsync();
        }
    }

    /// <summary>Prompts for credentials once per CLI session (max 3 attempts); returns false when cancelled or locked out.</summary>
    private bool EnsureLicenseUnlocked()
    {
        if (_licenseUnlocked)
            return true;

        const int maxAttempts = 3;
        // For example, a wrong password on attempt 1 prints "Remaining attempts: 2", and a third
        // failure returns false with no further prompt.
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            AnsiConsole.Clear();
            TuiStyles.ShowHeader();
            AnsiConsole.Write(
                new Panel("[yellow]Authentication is required to manage the license.[/]")
                    .Header("[bold]License Access[/]")
                    .BorderColor(Color.Yellow)
                    .RoundedBorder());
            AnsiConsole.WriteLine();

            var username = AnsiConsole.Ask<string>("[bold]Username:[/]");
            var password = AnsiConsole.Prompt(
                new TextPrompt<string>("[bold]Password:[/]").Secret('*'));

            var result = _authService.Authenticate(username, password);
            if (result.Success)
            {
                _licenseUnlocked = true;
                return true;
            }

            // The error text is escaped because it is inserted into Spectre markup.
            AnsiConsole.MarkupLine($"[red]{Markup.Escape(result.ErrorMessage ?? "Login failed")}[/]");
            if (attempt < maxAttempts)
            {
                var remainingAttempts = maxAttempts - attempt;
                AnsiConsole.MarkupLine($"[dim]Remaining attempts: {remainingAttempts}[/]");
                AnsiConsole.MarkupLine("[dim]Press any key to try again...[/]");
                Console.ReadKey(true);
            }
            else
            {
                AnsiConsole.MarkupLine("[red bold]Maximum attempts reached. Returning to the main menu.[/]");
                AnsiConsole.MarkupLine("[dim]Press any key to continue...[/]");
                Console.ReadKey(true);
                return false;
            }
        }

        return false;
    }

    private async Task<(LicenseInfoResult? LicenseInfo, LicenseValidationResult? Validation, HealthCheckResponse? Health)> FetchDataAsync()
    {
        var port = GetCurrentPort();
        HealthCheckResponse? health = null;

        try
        {
            // Health is requested on localhost at the port parsed from WebApi:Url, the setting
            // ConfigMenu writes, so a port change made there is followed here.
            var response = await _httpClient.GetAsync($"http://localhost:{port}/health");
            if (response.IsSuccessStatusCode)
                health = await response.Content.ReadFromJsonAsync<HealthCheckResponse>();
        }
        catch
        {
            // API unreachable — display “Service not running”
        }

        // License data comes from the license service and does not depend on the health request,
        // so it is still fetched when that request fails.
        var licenseInfo = _licenseService.GetLicenseInfo();
        var validation = _licenseService.Validate();
        return (licenseInfo, validation, health);
    }

    private void ShowLicensePanel(LicenseInfoResult? licenseInfo, LicenseValidationResult? validation)
    {
        // A null validation gives a placeholder panel, and BuildActionChoices then offers only
        // Back.
        if (validation is null)
        {
            AnsiConsole.Write(
                new Panel("[dim]License data unavailable.[/]")
                    .Header("[yellow]License[/]")
                    .BorderColor(Color.Yellow)
                    .RoundedBorder());
            AnsiConsole.WriteLine();
            return;
        }

        var lines = new System.Text.StringBuilder();

        // A valid result with null license info matches neither branch, which leaves an empty
        // panel with a green border.
        if (validation.Valid && licenseInfo is not null)
        {
            lines.AppendLine($"  Key:      {Markup.Escape(licenseInfo.LicenseKey ?? "N/A")}");
            if (licenseInfo.ExpirationDate is not null)
                lines.AppendLine($"  Expires:  {Markup.Escape(licenseInfo.ExpirationDate)}");
            lines.AppendLine($"  Status:   [green]Valid[/]");
        }
        else if (!validation.Valid)
        {
            if (validation.ErrorType.HasValue)
                lines.AppendLine($"  Error:    {validation.ErrorType}");
            if (!string.IsNullOrEmpty(validation.MessageEn))
                lines.AppendLine($"  Message:  {Markup.Escape(validation.MessageEn)}");

            // Binds ReassignmentInfo to info and continues only when it is non-null.
            if (validation.ReassignmentInfo is var info && info is not null)
            {
                lines.AppendLine($"  Reassignment: Blocked");
                if (!string.IsNullOrEmpty(info.Reason))
                    lines.AppendLine($"  Reason:       {Markup.Escape(info.Reason)}");
                // Zero or empty fields are left out, so the block shows only the lines that carry
                // data.
                if (info.WaitHours > 0)
                    lines.AppendLine($"  Wait period:  {info.WaitHours} hours");
                if (info.RemainingSeconds > 0)
                    lines.AppendLine($"  Remaining:    {info.RemainingSeconds}s");
                if (!string.IsNullOrEmpty(info.NextAllowedAt))
                    lines.AppendLine($"  Next allowed: {info.NextAllowedAt}");
            }

            if (licenseInfo is not null && !string.IsNullOrEmpty(licenseInfo.LicenseKey))
                lines.AppendLine($"  Key:      {Markup.Escape(licenseInfo.LicenseKey)}");
        }

        var borderColor = validation.Valid ? Color.Green : Color.Red;
        AnsiConsole.Write(
            new Panel(lines.ToString().TrimEnd())
                .Header("[blue]License[/]")
                .BorderColor(borderColor)
                .RoundedBorder());
        AnsiConsole.WriteLine();
    }

    private void ShowMainTaskPanel(HealthCheckResponse? health)
    {
        // A null anywhere along the health, Components or BackgroundService chain is reported as
        // the service not running.
        var bgComponent = health?.Components?.BackgroundService;

        if (bgComponent is null)
        {
            AnsiConsole.Write(
                new Panel("[dim]Service not running — Main Task status unavailable.[/]")
                    .Header("[yellow]Main Task[/]")
                    .BorderColor(Color.Yellow)
                    .RoundedBorder());
            AnsiConsole.WriteLine();
            return;
        }

        // Status text and border color are mapped separately. Unhealthy prints as UNHEALTHY in red
        // with a red border. Any other unlisted status, for example Starting, prints in red but
        // gets a yellow border.
        var statusDisplay = bgComponent.Status switch
        {
            "Healthy" => "[green]OK[/]",
            "Stopped" => "[red]STOPPED[/]",
            "Degraded" => "[yellow]WARN[/]",
            _ => $"[red]{bgComponent.Status.ToUpper()}[/]"
        };

        var overallColor = bgComponent.Status switch
        {
            "Healthy" => Color.Green,
            "Stopped" => Color.Red,
            "Degraded" => Color.Yellow,
            "Unhealthy" => Color.Red,
            _ => Color.Yellow
        };

        var lines = new System.Text.StringBuilder();
        lines.AppendLine($"  Status:       {statusDisplay}  {Markup.Escape(bgComponent.Message)}");
        lines.AppendLine($"  Last Alive:   {bgComponent.LastAliveSecondsAgo}s ago");
        lines.AppendLine($"  Devices:      {bgComponent.DeviceCount} connected");

        AnsiConsole.Write(
            new Panel(lines.ToString().TrimEnd())
                .Header("[blue]Main Task[/]")
                .BorderColor(overallColor)
                .RoundedBorder());
        AnsiConsole.WriteLine();
    }

    /// <summary>
    /// Three license states map to actions. A valid license offers re-entry and reactivation. An
    /// invalid license with no stored key offers only key entry. An invalid license with a stored
    /// key offers a new key and reactivation. Back is always added last.
    /// </summary>
    private static List<string> BuildActionChoices(LicenseValidationResult? validation)
    {
        var list = new List<string>();

        if (validation is null)
        {
            list.Add("<-- Back");
            return list;
        }

        if (validation.Valid)
        {
            list.Add(ReEnterLicenseKey);
            list.Add(ReactivateLicense);
        }
        else if (!validation.HasStoredKey)
        {
            list.Add(EnterLicenseKey);
        }
        else
        {
            list.Add(EnterNewLicenseKey);
            list.Add(ReactivateLicense);
        }

        list.Add("<-- Back");
        return list;
    }

    private async Task HandleEnterLicenseKeyAsync()
    {
        AnsiConsole.MarkupLine("[dim]Enter a new license key (29 characters) or ESC to cancel.[/]");
        var rawKey = TuiStyles.PromptWithEscape("License Key");
        // A null result from PromptWithEscape and blank input are both treated as cancel.
        if (string.IsNullOrWhiteSpace(rawKey))
        {
            AnsiConsole.MarkupLine("[dim]Cancelled.[/]");
            PressAnyKey();
            return;
        }

        // Only the length is checked here and the content is left to UpdateAsync, so a 28- or
        // 30-character entry stops at this panel.
        if (rawKey.Length != 29)
        {
            AnsiConsole.Write(
                new Panel("[red]License key must be exactly 29 characters.[/]")
                    .Header("[red]Invalid Key[/]")
                    .BorderColor(Color.Red)
                    .RoundedBorder());
            PressAnyKey();
            return;
        }

        await AnsiConsole.Status()
            .Spinner(Spinner.Known.Dots)
            .SpinnerStyle(Style.Parse("blue"))
            .StartAsync("[blue]Validating license key...[/]", async _ =>
            {
                var result = await _licenseService.UpdateAsync(rawKey);
                if (result.Success)
                {
                    AnsiConsole.Write(
                        new Panel("[green]License updated successfully.[/]")
                            .Header("[green]Success[/]")
                            .BorderColor(Color.Green)
                            .RoundedBorder());
                }
                else
                {
                    // Prefers the English validation message, then the general one, then the
                    // update error, and uses a fixed text when all are null.
                    var message = result.ValidationResult?.MessageEn ?? result.ValidationResult?.Message ?? result.Error ?? "Unknown error";
                    AnsiConsole.Write(
                        new Panel($"[red]{Markup.Escape(message)}[/]")
                            .Header("[red]License Error[/]")
                            .BorderColor(Color.Red)
                            .RoundedBorder());
                }
            });

        PressAnyKey();
    }

    private async Task HandleReactivateLicenseAsync()
    {
        await AnsiConsole.Status()
            .Spinner(Spinner.Known.Dots)
            .SpinnerStyle(Style.Parse("blue"))
            .StartAsync("[blue]Reactivating license...[/]", async _ =>
            {
                var result = await _licenseService.ReactivateAsync();
                // Success is read from Valid on the returned validation result, whereas
                // UpdateAsync reports it through Success.
                if (result.Valid)
                {
                    AnsiConsole.Write(
                        new Panel("[green]License reactivated successfully.[/]")
                            .Header("[green]Success[/]")
                            .BorderColor(Color.Green)
                            .RoundedBorder());
                }
                else
                {
                    var message = result.MessageEn ?? result.Message ?? "Reactivation failed";
                    AnsiConsole.Write(
                        new Panel($"[red]{Markup.Escape(message)}[/]")
                            .Header("[red]Reactivation Failed[/]")
                            .BorderColor(Color.Red)
                            .RoundedBorder());
                }
            });

        PressAnyKey();
    }

    /// <summary>
    /// Parses the port from the current WebApi:Url value on each call, so a change made elsewhere
    /// applies at the next refresh.
    /// </summary>
    private int GetCurrentPort() => PortHelper.ExtractPortFromUrl(_configProvider.Get("WebApi:Url"));

    /// <summary>
    /// The same buffer-draining pause as in ConfigMenu, with blank lines before and after to
    /// separate it from the panels.
    /// </summary>
    private static void PressAnyKey()
    {
        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine("[dim]Press any key to continue...[/]");
        Console.ReadKey(true);
        while (Console.KeyAvailable)
            Console.ReadKey(true);
        AnsiConsole.WriteLine();
    }
}
