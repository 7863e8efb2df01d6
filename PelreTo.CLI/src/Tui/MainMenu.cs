/*
 * Draws the top-level interactive menu: it prints the install status, builds the choice list and
 * returns the picked label. The constructor hands the injected platform services and config to the
 * five sub-menus, so they all work on the same instances. Each ShowAsync call recomputes
 * SyncVersionChoice, and RunVersionSyncAsync carries out that sync through the install manager.
 */
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PelreTo.CLI.Tui.Menus;
using PelreTo.CLI.Infrastructure;
using PelreTo.Facades;
using PelreTo.Operations;
using Spectre.Console;

namespace PelreTo.CLI.Tui;

public class MainMenu
{
    private readonly IConfigProvider _configProvider;
    private readonly IPortChecker _portChecker;
    private readonly IFirewallRuleManager _firewallManager;
    private readonly IInstallManager _installManager;
    private readonly IUserCreator _userCreator;
    private readonly HttpClient _httpClient;
    private readonly IServiceController _serviceController;

    // Sub-menus
    public ServiceMenu ServiceMenu { get; }
    public ConfigMenu ConfigMenu { get; }
    public SystemRepairMenu SystemRepairMenu { get; }
    public BackupMenu BackupMenu { get; }
    public LicenseServiceMenu LicenseServiceMenu { get; }

    public MainMenu(
        IServiceController serviceController,
        IConfigProvider configProvider,
        IPortChecker portChecker,
        IFirewallRuleManager firewallManager,
        IInstallManager installManager,
        IUserCreator userCreator,
        IBackupFacade backupFacade,
        HttpClient httpClient,
        ILogger<ConfigMenu> configMenuLogger)
    {
        _serviceController = serviceController;
        _configProvider = configProvider;
        _portChecker = portChecker;
        _firewallManager = firewallManager;
        _installManager = installManager;
        _userCreator = userCreator;
        _httpClient = httpClient;

        // The sub-menus receive the very instances injected here, so a change one of them makes
        // through a shared service is seen by the others.
        ServiceMenu = new ServiceMenu(_serviceController, _userCreator, _installManager, _configProvider, _portChecker);
        ConfigMenu = new ConfigMenu(_configProvider, _portChecker, _firewallManager, _serviceController,
            configMenuLogger);
        SystemRepairMenu = new SystemRepairMenu(_portChecker, _configProvider, _firewallManager, _serviceController,
            _httpClient);
        BackupMenu = new BackupMenu(backupFacade, serviceController);
        LicenseServiceMenu = new LicenseServiceMenu(_configProvider, _httpClient);
    }

    /// <summary>
    /// Holds the exact label of the sync choice from the latest ShowAsync, so the returned choice
    /// can be compared with it. It is null when the versions match or nothing is installed.
    /// </summary>
    public string? SyncVersionChoice { get; private set; }

    /// <summary>
    /// Returns the selected menu option; returns "Exit" when ESC navigation ("__ESC_BACK__") is selected
    /// </summary>
    public async Task<string?> ShowAsync()
    {
        // Show status
        var isInstalled = _installManager.IsInstalled();
        var installedVersion = isInstalled ? _installManager.GetInstalledVersion() : null;
        var currentVersion = InstallManagerBase.GetCurrentAssemblyVersion();

        // Cleared on every call, so a label from an earlier call doesn't outlive a sync that
        // brought the versions into line.
        SyncVersionChoice = null;
        if (isInstalled)
        {
            // This is a case-insensitive text comparison, not a version comparison. A registered
            // "1.0.0" and a running "1.1.0" differ, so the label reads "Sync version metadata
            // (1.0.0 -> 1.1.0)"; an install with no registered version shows "none".
            if (!string.Equals(installedVersion, currentVersion, StringComparison.OrdinalIgnoreCase))
            {
                var registered = installedVersion ?? "none";
                // Markup.Escape keeps version text that contains brackets from being parsed as
                // Spectre markup.
                AnsiConsole.MarkupLine($"[green]PelreTo is installed[/] [dim](registered v{Markup.Escape(registered)})[/] — [yellow]running v{Markup.Escape(currentVersion)}[/]");
                SyncVersionChoice = $"Sync version metadata ({registered} -> {currentVersion})";
            }
            else
            {
                AnsiConsole.MarkupLine($"[green]PelreTo v{Markup.Escape(installedVersion ?? currentVersion)} is installed[/]");
            }
        }
        else
        {
            AnsiConsole.MarkupLine("[yellow]PelreTo is not installed[/]");
        }

        var prompt = TuiStyles.CreateMenu("[blue]What would you like to do?[/]", 10);

        // Surface the sync option only when registry metadata is out of sync with the running binary.
        if (SyncVersionChoice != null)
            prompt.AddChoice(SyncVersionChoice);

        // Added after the sync choice, so that choice, when present, is listed first.
        prompt.AddChoices(new[]
        {
            "Service Management",
            "Web API & Firewall",
            "License & Service",
            "Settings",
            "Backup Restore",
            "Exit"
        });

        var choice = AnsiConsole.Prompt(prompt);

        // Check if ESC was pressed
        if (choice == "__ESC_BACK__")
        {
            // ESC is mapped to "Exit", so the caller handles it exactly like the Exit entry.
            return "Exit";
        }

        return choice;
    }

    public async Task RunVersionSyncAsync()
    {
        var result = await _installManager.SyncMetadataAsync(new SyncOptions(null, null));
        // The result decides only the colour; its message is shown either way, and the key wait
        // keeps it on screen until the user moves on.
        if (result.Success)
        {
            AnsiConsole.MarkupLine($"[green]{Markup.Escape(result.Message)}[/]");
        }
        else
        {
            AnsiConsole.MarkupLine($"[red]{Markup.Escape(result.Message)}[/]");
        }
        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine("[dim]Press any key to continue...[/]");
        Console.ReadKey(true);
    }
}
