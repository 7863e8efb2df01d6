/*
 * Starts the command-line tool. It first points the licence server at the shared config and
 * decides from the raw arguments whether it runs in installer mode. It then builds a generic host
 * whose platform services are picked per operating system. With no arguments outside installer
 * mode it runs the interactive menu; otherwise the arguments go to a Spectre.Console.Cli command
 * tree, whose commands come from the same host container through TypeRegistrar. Installer mode,
 * redirected output or a JSON flag switch progress and output to JSON. The config file is probed
 * in a fixed order, and a missing shared config is created before the config service is
 * registered.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PelreTo.CLI.Commands;
using PelreTo.CLI.Commands.Config;
using PelreTo.CLI.Commands.Firewall;
using PelreTo.CLI.Commands.Install;
using PelreTo.CLI.Commands.Port;
using PelreTo.CLI.Commands.Power;
using PelreTo.CLI.Commands.Service;
using PelreTo.CLI.Commands.Shortcut;
using PelreTo.CLI.Commands.User;
using PelreTo.CLI.Commands.WebUi;
using PelreTo.CLI.Infrastructure;
using PelreTo.CLI.Logging;
using PelreTo.CLI.Output;
using PelreTo.CLI.Progress;
using PelreTo.CLI.Settings;
using PelreTo.CLI.Tui;
using PelreTo.Operations;
using PelreTo.Operations.Linux;
using PelreTo.Operations.Windows;
using Spectre.Console;
using Spectre.Console.Cli;
using Database = PelreTo.DatabaseLayer.Helpers.Database;

namespace PelreTo.CLI;


public class Program
{
    /// <summary>
    /// Read once per process; the same flag picks the Windows or Linux implementations both for the
    /// platform services and for the install manager, so both sets always target the same OS.
    /// </summary>
    private static readonly bool IsWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

    /// <summary>
    /// Returns the process exit code, which is the result of the interactive menu or of the command
    /// that ran.
    /// </summary>
    public static int Main(string[] args)
    {
        // Both programs name the data folder the same way, so they share the database, the
        // backups and the shared config.
        Database.AppName = "PelreTo";
        // The licence menu calls the licence server in-process, at the address the service reads
        // from the shared config (LicenseServer:Url).
        try
        {
            // Runs before the host is built, so the licence server address is set on every path
            // the run takes. It reads the shared config path directly, not the probed config that
            // the host registers later.
            PelreTo.LicenseServerLayer.LicenseServerService.BaseUrl =
                new ConfigProvider(PelreToDefaults.GetSharedConfigFilePath()).Get("LicenseServer.Url");
        }
        catch
        {
            // An unreadable config leaves the licence server unset; the commands report the file.
        }
        // Installer mode is fixed once here from the raw arguments and passed down, so the service
        // registrations, the logging setup and the choice between menu and command all see the
        // same value.
        return RunSafe(args, InstallerMode.Detect(args));
    }

    private static int RunSafe(string[] args, bool isInstallerMode)
    {
        // Blocks the synchronous entry point on the async run; GetAwaiter().GetResult() rethrows
        // the original exception itself instead of wrapping it in an AggregateException.
        return MainAsync(args, isInstallerMode).GetAwaiter().GetResult();
    }

    private static async Task<int> MainAsync(string[] args, bool isInstallerMode)
    {
        return await RunApplication(args, isInstallerMode);
    }

    /// <summary>
    /// Builds the host, then either runs the menu or dispatches to a command, and returns that
    /// result; the finally block disposes the host on both paths.
    /// </summary>
    private static async Task<int> RunApplication(string[] args, bool isInstallerMode)
    {
        // The default builder brings its own configuration sources and logging providers; the
        // callbacks below only add to these, except in installer mode, where the providers are
        // cleared.
        var hostBuilder = Host.CreateDefaultBuilder();

        hostBuilder.ConfigureServices((context, services) =>
        {
            // Register cross-platform services based on runtime
            if (IsWindows)
            {
                services.AddSingleton<IPortChecker, WindowsPortChecker>();
                services.AddSingleton<IFirewallRuleManager, WindowsFirewallRuleManager>();
                services.AddSingleton<IUserCreator, WindowsUserCreator>();
                services.AddSingleton<IServiceController, WindowsServiceController>();
                services.AddSingleton<IPowerManager, WindowsPowerManager>();
            }
            else
            {
                services.AddSingleton<IPortChecker, LinuxPortChecker>();
                services.AddSingleton<IFirewallRuleManager, LinuxFirewallRuleManager>();
                services.AddSingleton<IUserCreator, LinuxUserCreator>();
                services.AddSingleton<IServiceController, LinuxServiceController>();
                services.AddSingleton<IPowerManager, LinuxPowerManager>();
            }

            // Detect if JSON format is requested (for installer mode)
            var outputFormat = InstallerMode.DetectJsonFormat(args);
            // Read at registration time, so piping the output to a file is enough to change the
            // output and progress formats, even with no flags.
            var isOutputRedirected = Console.IsOutputRedirected;
            // Any one of three signals turns on JSON progress. For example, redirecting output
            // with no arguments beyond a command gives JSON progress, because IsOutputRedirected
            // alone is true.
            var useJsonProgress = isOutputRedirected || isInstallerMode || outputFormat;

            // Register OutputFormatter with installer mode detection
            services.AddTransient<IOutputFormatter>(_ =>
            {
                // A new formatter is built on each resolution. Installer mode forces JSON plus
                // installer mode and plain interactive use forces text. When JSON progress is on
                // outside installer mode, the formatter keeps its own default format.
                var formatter = new OutputFormatter();
                if (isInstallerMode)
                {
                    formatter.SetFormat("json");
                    formatter.SetInstallerMode(true);
                }
                else if (!useJsonProgress)
                {
                    formatter.SetFormat("text");
                }
                return formatter;
            });

            // Register ConfigProvider  probe in priority order:
            // 1. ProgramData shared config (post-install, canonical location)
            // 2. App directory (installer bundles config here before copy)
            // 3. Program Files install directory
            // 4. CWD (portable/dev mode)
            var processBaseDir = AppContext.BaseDirectory;
            var programDataConfigPath = PelreToDefaults.GetSharedConfigFilePath();
            // This is the Linux install location; on Windows it is replaced by the Program Files
            // location below.
            var programFilesAppDataPath = @"/opt/pelreto/appsettings.json";
            if (IsWindows)
            {
                var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                programFilesAppDataPath = Path.Combine(localAppData, "RenteDex", "PelreTo", "appsettings.json");
            }
            var cwdPath = Path.Combine(Directory.GetCurrentDirectory(), "appsettings.json");
            // The first existing file wins: the shared config, then appsettings.json beside the
            // binary, then the install directory. If none of them exists, the current directory's
            // path is used, even though that file may be missing too.
            var configPath = File.Exists(programDataConfigPath)
                ? programDataConfigPath
                : File.Exists(Path.Combine(processBaseDir, "appsettings.json"))
                    ? Path.Combine(processBaseDir, "appsettings.json")
                    : File.Exists(programFilesAppDataPath)
                        ? programFilesAppDataPath
                        : cwdPath;
            // Built before EnsureSharedConfigExists, because that method reads the service URL
            // from this provider to seed a new shared file.
            var configProvider = new ConfigProvider(configPath);

            // Ensure ProgramData config always exists (created on first run)
            EnsureSharedConfigExists(configProvider);
            // On the first run the shared config exists only from here on; with no other config
            // found, it is the one to use.
            if (!configProvider.ConfigFileExists() && File.Exists(programDataConfigPath))
                configProvider = new ConfigProvider(programDataConfigPath);
            // Registered as a ready instance, so every consumer shares this one provider and the
            // path chosen above.
            services.AddSingleton<IConfigProvider>(configProvider);

            // Register WebUiManager with absolute source and destination paths relative to the development tree
            var devSourcePath = Path.Combine(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..")), "PelreTo", "Web");
            // Both paths resolve four directories above the binary folder and then go into the web
            // source and the service's wwwroot. They are fixed at startup and do not depend on the
            // chosen config.
            var devDestPath = Path.Combine(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..")), "PelreTo.Service", "wwwroot");
            services.AddSingleton<IWebUiManager>(new WebUiManager(devSourcePath, devDestPath));

            // Register install manager
            if (IsWindows)
            {
                services.AddSingleton<IInstallManager, WindowsInstallManager>();
            }
            else
            {
                services.AddSingleton<IInstallManager, LinuxInstallManager>();
            }

            // Register ProgressReporter based on output format - singletons to maintain state across progress calls
            services.AddSingleton<IProgressReporter>(!useJsonProgress
                ? new SpectreProgressReporter()
                : new JsonProgressReporter());

            // Register BackupFacade
            services.AddSingleton<PelreTo.Facades.IBackupFacade, PelreTo.Facades.Implementations.BackupFacade>();

            // Register HttpClient for API calls
            services.AddHttpClient();
            // Transient, so each resolution gets a new client from the factory and reads
            // WebApi.ApiKey at that moment; a key changed in config applies to clients created
            // afterwards. A missing or empty key sends no X-API-Key header.
            services.AddTransient<HttpClient>(sp =>
            {
                var factory = sp.GetRequiredService<IHttpClientFactory>();
                var httpClient = factory.CreateClient();

                // Add API key from config if configured
                var configProvider = sp.GetRequiredService<IConfigProvider>();
                var apiKey = configProvider.Get("WebApi.ApiKey");
                if (!string.IsNullOrEmpty(apiKey))
                {
                    httpClient.DefaultRequestHeaders.Add("X-API-Key", apiKey);
                }

                return httpClient;
            });

            // Only register TUI if no args are provided (and not in installer mode)
            if (args.Length == 0 && !isInstallerMode)
            {
                // These registrations use the same condition as the menu check below; if the two
                // differed, GetRequiredService<TuiApp> would throw for want of a registration.
                services.AddTransient<MainMenu>();
                services.AddTransient<TuiApp>();
            }
        });

        // Add file logging support
        if (isInstallerMode)
        {
            // Installer mode removes the default providers, so logs go only to files in a logs
            // folder next to the binary, at Debug level and above.
            hostBuilder.ConfigureLogging((context, logging) =>
            {
                logging.ClearProviders();
                // Add dedicated file logger for installer mode
                var logDirectory = Path.Combine(AppContext.BaseDirectory, "logs");
                logging.AddFileLogger(logDirectory);
                logging.SetMinimumLevel(LogLevel.Debug);
            });
        }
        else
        {
            // Suppress HttpClient debug logging in normal mode
            hostBuilder.ConfigureLogging((context, logging) =>
            {
                // Filters by category prefix, silencing the HTTP client pipeline at every level
                // while the default providers keep logging everything else.
                logging.AddFilter("System.Net.Http", LogLevel.None);
                logging.AddFilter("Microsoft.Extensions.Http", LogLevel.None);
            });
        }
        // Stops the console lifetime from printing its own start and stop messages, which would
        // mix into the text or JSON output.
        hostBuilder.UseConsoleLifetime(options => { options.SuppressStatusMessages = true; });
        // Build runs the ConfigureServices callback, so the config probing and the creation of the
        // shared config happen here, not when that callback was added.
        var host = hostBuilder.Build();

        try
        {
            // Interactive TUI Mode
            if (args.Length == 0 && !isInstallerMode)
            {
                // The menu's return value becomes the exit code, and the command tree below is
                // never built on this path.
                var tui = host.Services.GetRequiredService<TuiApp>();
                return await tui.RunAsync();
            }

            // Configure Spectre.Console.Cli commands
            var registrar = new TypeRegistrar(host.Services);
            // TypeRegistrar hands the host's service provider to Spectre, so each command receives
            // the services registered above through its constructor.
            var app = new CommandApp(registrar);

            // Branch names prefix their commands, so "firewall add-rule" resolves to
            // FirewallAddRuleCommand. Commands added directly on config, such as install or
            // restore, take no prefix.
            app.Configure(config =>
            {
                config.SetApplicationName("pelreto-cli");
                // The --version text comes from the entry assembly, and the literal is used only
                // when no assembly version can be read.
                config.SetApplicationVersion(System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "2.0.2");

                // Configuration commands branch
                config.AddBranch<CommandSettings>("config", config =>
                {
                    config.SetDescription("Configuration management commands");
                    config.AddCommand<ConfigGetCommand>("get").WithDescription("Get a configuration value");
                    config.AddCommand<ConfigSetCommand>("set").WithDescription("Set a configuration value");
                    config.AddCommand<ConfigListCommand>("list").WithDescription("List all configuration values");
                });

                // WebUI commands branch
                config.AddBranch<CommandSettings>("webui", webui =>
                {
                    webui.SetDescription("WebUI management commands");
                    webui.AddCommand<WebUiBuildCommand>("build").WithDescription("Build the WebUI from source");
                    webui.AddCommand<WebUiDeployCommand>("deploy").WithDescription("Deploy WebUI build output to target");
                    webui.AddCommand<WebUiStatusCommand>("status").WithDescription("Check WebUI deployment status");
                });

                // Install commands
                config.AddCommand<InstallInstallCommand>("install").WithDescription("Install PelreTo service");
                config.AddCommand<InstallUninstallCommand>("uninstall").WithDescription("Uninstall PelreTo service");
                config.AddCommand<InstallUpgradeCommand>("upgrade").WithDescription("Upgrade PelreTo service");
                config.AddCommand<InstallSyncCommand>("sync").WithDescription("Sync registered version metadata (registry/.version) to the running binary version, without copying files");
                config.AddCommand<InstallRestoreCommand>("restore").WithDescription("Restore the PelreTo database from a backup file (.zip or .db)");

                // Backup utility commands
                config.AddBranch<CommandSettings>("backup", backup =>
                {
                    backup.SetDescription("Backup management commands");
                    backup.AddCommand<BackupValidateCommand>("validate").WithDescription("Validate a backup file without restoring it");
                });

                // Firewall commands branch
                config.AddBranch<CommandSettings>("firewall", firewall =>
                {
                    firewall.SetDescription("Firewall management commands");
                    firewall.AddCommand<FirewallAddRuleCommand>("add-rule").WithDescription("Add a firewall rule");
                    firewall.AddCommand<FirewallRemoveRuleCommand>("remove-rule").WithDescription("Remove a firewall rule");
                    firewall.AddCommand<FirewallListRulesCommand>("list-rules").WithDescription("List firewall rules");
                    firewall.AddCommand<FirewallCleanupCommand>("cleanup")
                        .WithDescription("Remove inactive PelreTo firewall rules");
                    firewall.AddCommand<FirewallRestartCommand>("restart")
                        .WithDescription("Restart (reload) the host firewall service");
                    firewall.AddCommand<FirewallEnableCommand>("enable")
                        .WithDescription("Enable the host firewall service");
                });

                // Port commands branch
                config.AddBranch<CommandSettings>("port", port =>
                {
                    port.SetDescription("Port management commands");
                    port.AddCommand<PortCheckCommand>("check").WithDescription("Check if a port is available");
                    port.AddCommand<PortScanCommand>("scan").WithDescription("Scan a range of ports");
                    port.AddCommand<PortFindFreeCommand>("find-free").WithDescription("Find a free port");
                });

                // Service commands branch
                config.AddBranch<CommandSettings>("service", service =>
                {
                    service.SetDescription("Service management commands");
                    service.AddCommand<ServiceStartCommand>("start").WithDescription("Start a service");
                    service.AddCommand<ServiceStopCommand>("stop").WithDescription("Stop a service");
                    service.AddCommand<ServiceRestartCommand>("restart").WithDescription("Restart a service");
                    service.AddCommand<ServiceStatusCommand>("status").WithDescription("Get service status");
                });

                // User commands branch
                config.AddBranch<CommandSettings>("user", user =>
                {
                    user.SetDescription("User management commands");
                    user.AddCommand<UserCreateServiceUserCommand>("create-service-user")
                        .WithDescription("Create a service user");
                    user.AddCommand<UserCheckPermissionsCommand>("check-permissions")
                        .WithDescription("Check current user permissions");
                });

                // Power commands branch
                config.AddBranch<CommandSettings>("power", power =>
                {
                    power.SetDescription("Power management commands");
                    power.AddCommand<PowerPreventSleepCommand>("prevent-sleep")
                        .WithDescription("Prevent system from sleeping");
                    power.AddCommand<PowerAllowSleepCommand>("allow-sleep").WithDescription("Allow system to sleep");
                });

                // Shortcut commands branch
                config.AddBranch<CommandSettings>("shortcut", shortcut =>
                {
                    shortcut.SetDescription("Shortcut management commands");
                    shortcut.AddCommand<ShortcutCreateCommand>("create").WithDescription("Create application shortcuts");
                    shortcut.AddCommand<ShortcutRebuildCommand>("rebuild").WithDescription("Rebuild the master shortcut after port change");
                });
            });

            // Execute with full DI. The installer flags were read by InstallerMode.Detect; Spectre
            // knows no such options.
            return await app.RunAsync(args.Where(a => a is not ("--silent" or "--installer")), CancellationToken.None);
        }
        finally
        {
            // ensure proper disposal if host was built
            host?.Dispose();
        }
    }

    /// <summary>
    /// Ensure the ProgramData shared config directory and file exist.
    /// On first run creates it with the service URL taken from the current config.
    /// </summary>
    private static void EnsureSharedConfigExists(IConfigProvider localProvider)
    {
        // Returns at once when the shared file exists, so an existing shared config is never
        // rewritten; only a missing one is created, holding a single WebApi.Url entry. Any
        // exception, such as a directory that can't be created, is swallowed, and the caller keeps
        // the config it already chose.
        try
        {
            var sharedPath = PelreToDefaults.GetSharedConfigFilePath();
            if (File.Exists(sharedPath))
                return;

            // Ensure directory exists
            var sharedDir = Path.GetDirectoryName(sharedPath)!;
            if (!Directory.Exists(sharedDir))
                Directory.CreateDirectory(sharedDir);

            // Determine service port from the current config: default 2021
            var port = PelreToDefaults.DefaultPort;
            var url = localProvider.Get("WebApi.Url");
            if (url is not null)
            {
                var lastColon = url.LastIndexOf(':');
                if (lastColon >= 0 && int.TryParse(url[(lastColon + 1)..].Split('/', '?', '#')[0], out var parsedPort))
                    port = parsedPort;
            }

            var sharedProvider = new ConfigProvider(sharedPath);
            sharedProvider.EnsureConfigFile();
            sharedProvider.Set("WebApi.Url", $"http://0.0.0.0:{port}");
        }
        catch
        {
            // Non-critical: fallback to cwd config if ProgramData is not writable
        }
    }

    /// <summary>
    /// Migrate legacy CLI metadata from ProgramData\RenteDex\pelreto-cli
    /// into the unified Database.GetAppDataFolder() (ProgramData\RenteDex\PelreTo).
    /// </summary>
    private static void MigrateLegacyCliDataFolder()
    {
        try
        {
            var legacyPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "RenteDex", "pelreto-cli");

            if (!Directory.Exists(legacyPath))
                return;

            var unifiedPath = Database.GetAppDataFolder();
            if (!Directory.Exists(unifiedPath))
                Directory.CreateDirectory(unifiedPath);

            foreach (var file in Directory.GetFiles(legacyPath))
            {
                var dst = Path.Combine(unifiedPath, Path.GetFileName(file));
                if (!File.Exists(dst))
                    File.Move(file, dst);
            }

            foreach (var dir in Directory.GetDirectories(legacyPath))
            {
                var dst = Path.Combine(unifiedPath, Path.GetFileName(dir));
                if (!Directory.Exists(dst))
                    Directory.Move(dir, dst);
            }

            if (!Directory.EnumerateFileSystemEntries(legacyPath).Any())
                Directory.Delete(legacyPath, false);
        }
        catch
        {
        }
    }
}
