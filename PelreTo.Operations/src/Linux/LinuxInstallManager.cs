/*
 * Installs, uninstalls, upgrades, re-stamps and restores a Linux deployment of the service. It
 * does this by driving a systemd unit, a firewall rule, a dedicated service account, file
 * ownership and desktop entries through injected collaborators. Each public operation checks root
 * rights first, then runs a fixed sequence of steps and reports each step by name and state to the
 * progress reporter. Install and upgrade share the same not-running status test, file copying,
 * version stamping and delayed health probing. Failures after changes have begun call a rollback
 * method matched to the operation. The version stamp is a ".version" file in the install
 * directory; install, upgrade and sync write it and GetInstalledVersion reads it back.
 */
using System.Diagnostics;
using System.Runtime;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using PelreTo.DatabaseLayer;
using PelreTo.DatabaseLayer.Helpers;
using PelreTo.Services;

namespace PelreTo.Operations.Linux
{
    /// <summary>
    /// Linux implementation of the base installer. The five collaborators come in through the
    /// constructor and are held for the object's lifetime. The virtual members let a derived class
    /// replace the process, file-system and shortcut calls.
    /// </summary>
    public class LinuxInstallManager : InstallManagerBase
    {
        /// <summary>
        /// Serves as the default systemd unit name and also, unconditionally, as the account and
        /// group name of the service user. A custom ServiceName option therefore changes the unit
        /// name but never the user.
        /// </summary>
        private const string DefaultServiceName = "pelreto";
        /// <summary>
        /// Target directory when no InstallDir option is given. GetInstalledVersion and
        /// CheckInstalled look only here, so an install placed elsewhere is not seen by them.
        /// </summary>
        private const string DefaultInstallDir = "/opt/pelreto";

        /// <summary>
        /// Starts, stops, creates, deletes and queries the unit. When it is the concrete
        /// LinuxServiceController, install also asks it for a failure diagnosis.
        /// </summary>
        private readonly IServiceController _serviceController;
        private readonly IFirewallRuleManager _firewallManager;
        /// <summary>
        /// Classifies a port as held by the previous service process, held by another process or
        /// free, and can search for a substitute port.
        /// </summary>
        private readonly IPortChecker _portChecker;
        /// <summary>
        /// Besides creating, finding and deleting the service account, its CheckPermissions result
        /// gates every public operation.
        /// </summary>
        private readonly IUserCreator _userCreator;
        /// <summary>
        /// Receives every step key with a state such as in_progress, completed, warning or failed,
        /// sometimes with an anonymous payload, plus percentage updates during the file copy.
        /// </summary>
        private readonly IProgressReporter _progress;

        public LinuxInstallManager(
            IServiceController serviceController,
            IFirewallRuleManager firewallManager,
            IPortChecker portChecker,
            IUserCreator userCreator,
            IProgressReporter progress)
        {
            _serviceController = serviceController;
            _firewallManager = firewallManager;
            _portChecker = portChecker;
            _userCreator = userCreator;
            _progress = progress;
        }

        /// <summary>
        /// Runs the full install in a fixed order: permissions, runtime, source lookup, port,
        /// stopping and removing any previous unit, port availability, user, files, config,
        /// version, ownership, shortcuts, unit creation, firewall, start and health check. Checks
        /// before the user step return without rollback because nothing has been changed yet. From
        /// the user step on, each reported failure calls PerformInstallRollback before returning.
        /// An exception in the firewall-to-health section also rolls back and is then rethrown.
        /// </summary>
        public override async Task<InstallResult> InstallAsync(InstallOptions options)
        {
            if (!_userCreator.CheckPermissions())
            {
                _progress.ReportStep("admin_check", "failed");
                return new InstallResult(false, "Root privileges required", "not_root");
            }
            _progress.ReportStep("admin_check", "completed");

            // Passes only when an ASP.NET Core shared runtime with a major version of 10 or more
            // is listed; see CheckDotNetRuntime.
            if (!CheckDotNetRuntime())
            {
                _progress.ReportStep("dotnet_check", "failed");
                return new InstallResult(false, ".NET 10 or higher runtime is required", "dotnet_missing");
            }
            _progress.ReportStep("dotnet_check", "completed");

            // Only null falls back to the default; a non-null empty string is used as given.
            var installDir = options.InstallDir ?? DefaultInstallDir;
            // Null here means either an explicit path that does not exist or no automatic
            // candidate holding service files; both give the same error.
            var sourcePath = ResolveSourcePath(options.SourcePath);
            if (sourcePath == null)
                return new InstallResult(false, "Source files not found. Provide --source-path", "source_not_found");

            // This port can still change further down if another process holds it.
            var port = InstallManagerBase.ResolveInstallPort(options.Port, sourcePath);
            _progress.ReportStep("port_read", "completed", new { port });

            var serviceName = options.ServiceName ?? DefaultServiceName;

            // Shut down any running service
            var existingStatus = _serviceController.GetStatus(serviceName);
            // The PID is captured before the stop so that the later port check can attribute the
            // port to this service's old process rather than to an unrelated one.
            var servicePid = existingStatus.ProcessId;
            // Only these four statuses count as not running. The first three must match case
            // exactly, while unknown is compared in lower case, so Unknown also counts. Any other
            // value, such as active or failed, triggers a stop.
            if (existingStatus.Status != "NotFound" &&
                existingStatus.Status != "Stopped" &&
                existingStatus.Status != "inactive" &&
                existingStatus.Status.ToLowerInvariant() != "unknown")
            {
                _progress.ReportStep("service_stop", "in_progress");
                _serviceController.Stop(serviceName);

                // Verify the service actually stopped before proceeding
                bool stopVerified = false;
                // Up to three checks with a two-second pause before each, so the unit gets about
                // six seconds to stop. After that the install fails with service_stop_failed and,
                // since nothing has been modified yet, no rollback runs.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    await Task.Delay(2000);
                    var stoppedStatus = _serviceController.GetStatus(serviceName);
                    if (stoppedStatus.Status == "Stopped" ||
                        stoppedStatus.Status == "inactive" ||
                        stoppedStatus.Status == "NotFound" ||
                        stoppedStatus.Status.ToLowerInvariant() == "unknown")
                    {
                        stopVerified = true;
                        break;
                    }
                }

                if (!stopVerified)
                {
                    _progress.ReportStep("service_stop", "failed");
                    return new InstallResult(false, "Failed to stop running service after 3 attempts", "service_stop_failed");
                }
                _progress.ReportStep("service_stop", "completed");
            }

            // Delete existing systemd service unit if present
            var unitPath = Path.Combine("/etc/systemd/system", serviceName + ".service");
            // The old unit file is deleted so that CreateService later writes a fresh one. The
            // test is on the file path only.
            if (File.Exists(unitPath))
            {
                _progress.ReportStep("service_delete_existing", "in_progress");
                // The pause happens only between attempts, so there are at most two two-second
                // waits. A third failed delete reports a warning, but the step is still marked
                // completed and the install continues.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    if (_serviceController.DeleteService(serviceName))
                        break;
                    if (attempt < 2)
                        await Task.Delay(2000);
                    else
                        _progress.ReportStep("service_delete_existing", "warning");
                }
                _progress.ReportStep("service_delete_existing", "completed");
            }

            // Check port availability with PID tracking
            var portResult = _portChecker.CheckPortAvailability(port, servicePid > 0 ? servicePid : null);
            if (portResult.Status == PortAvailability.OwnedByOther)
            {
                // A result of zero or less means no free port was found. Otherwise the new port
                // replaces the requested one for config, firewall, rollback, health check and the
                // returned result.
                var freePort = _portChecker.FindFreePort(port);
                if (freePort <= 0)
                {
                    _progress.ReportStep("port_check", "failed", new { port, available = false });
                    return new InstallResult(false, $"Port {port} is in use and no free port found", "port_in_use");
                }
                port = freePort;
                _progress.ReportStep("port_check", "completed", new { port, available = true, reassigned = true });
            }
            else if (portResult.Status == PortAvailability.OwnedByUs)
            {
                _progress.ReportStep("port_check", "completed", new { port, available = true, ownedByService = true });
            }
            else
            {
                _progress.ReportStep("port_check", "completed", new { port, available = true });
            }

            // Create service user before file operations so we can set ownership
            _progress.ReportStep("user_create", "in_progress", new { user = DefaultServiceName });
            // The account always has the default name whatever serviceName is. It must exist
            // before chown can hand the files to it.
            if (!_userCreator.CreateServiceUser(DefaultServiceName))
            {
                _progress.ReportStep("user_create", "failed");
                _progress.ReportStep("rollback", "in_progress");
                // Rollback stops and deletes the service, removes the port's firewall rule,
                // deletes shortcuts and the service user.
                PerformInstallRollback(serviceName, installDir, port);
                return new InstallResult(false, "Failed to create service user '" + DefaultServiceName + "'", "user_create_failed");
            }
            _progress.ReportStep("user_create", "completed");

            // Copy files
            _progress.ReportProgress("file_copy", 0);
            // Each percentage from the copier is forwarded under the same file_copy key that the
            // zero value above started.
            CopyFiles(sourcePath, installDir, percent => _progress.ReportProgress("file_copy", percent));
            _progress.ReportStep("file_copy", "completed");

            _progress.ReportStep("config_write", "in_progress", new { port });
            // Written before the ownership step, so the service user owns these files too. The port
            // written here may differ from the requested one if it was reassigned above.
            ConfigureAppSettings(installDir, port);
            _progress.ReportStep("config_write", "completed");

            // An explicit Version option wins; otherwise the running assembly's version is
            // stamped. Because this happens before chown, the stamp is owned by the service user
            // too.
            WriteVersionFile(installDir, options.Version ?? GetAssemblyVersion());

            // Set file ownership to the service user
            _progress.ReportStep("ownership_set", "in_progress", new { user = DefaultServiceName });
            // A failure here returns exit code 4 after the rollback has removed the unit, firewall
            // rule, shortcuts and service user.
            if (!SetFileOwnership(installDir, DefaultServiceName))
            {
                _progress.ReportStep("ownership_set", "failed");
                _progress.ReportStep("rollback", "in_progress");
                PerformInstallRollback(serviceName, installDir, port);
                return new InstallResult(false,
                    "Failed to set file ownership for '" + DefaultServiceName + "'. This protects the system from running the service with root-owned files.",
                    "ownership_failed", ExitCode: 4);
            }

            // The data directory (the parent of the app data folder, /var/lib/RenteDex) is handed
            // to the service user as well as the install directory; either chown failing aborts
            // the install with exit code 4 and rolls back.
            if (!SetFileOwnership(Path.GetDirectoryName(Database.GetAppDataFolder())!, DefaultServiceName))
            {
                _progress.ReportStep("ownership_set", "failed");
                _progress.ReportStep("rollback", "in_progress");
                PerformInstallRollback(serviceName, installDir, port);
                return new InstallResult(false, "Failed to set data directory ownership for '" + DefaultServiceName + "'.", "ownership_failed", ExitCode: 4);
            }

            // Belt-and-braces verification
            VerifyFileOwnership(installDir, DefaultServiceName);
            _progress.ReportStep("ownership_set", "completed");

            // Create shortcuts (non-critical, non-rollback)
            if (options.DesktopShortcut || options.StartMenuShortcut)
            {
                _progress.ReportStep("shortcuts_create", "in_progress");
                CreateShortcuts(port, options.DesktopShortcut, options.StartMenuShortcut);
                _progress.ReportStep("shortcuts_create", "completed");
            }

            // Create systemd unit
            var servicePath = Path.Combine(installDir, "PelreTo.Service.dll");
            _progress.ReportStep("service_create", "in_progress", new { serviceName });
            if (!_serviceController.CreateService(servicePath, serviceName, "PelreTo LIS Service", "auto"))
            {
                _progress.ReportStep("service_create", "failed");
                _progress.ReportStep("rollback", "in_progress");
                PerformInstallRollback(serviceName, installDir, port);
                return new InstallResult(false, "Failed to create service", "service_create_failed", ExitCode: 3);
            }
            _progress.ReportStep("service_create", "completed");

            // The try covers only the firewall, start and health steps; every earlier failure has
            // its own explicit return path.
            try
            {
                // Add firewall rule
                _progress.ReportStep("firewall_add", "in_progress", new { port });
                // No name: the manager's own rule name for the port, the one the TUI looks for.
                if (!_firewallManager.AddRule(port, "tcp"))
                {
                    _progress.ReportStep("firewall_add", "failed");
                    _progress.ReportStep("rollback", "in_progress");
                    PerformInstallRollback(serviceName, installDir, port);
                    return new InstallResult(false, "Failed to add firewall rule", "firewall_rule_failed");
                }
                _progress.ReportStep("firewall_add", "completed");

                // Start the service
                _progress.ReportStep("service_start", "in_progress");
                if (!_serviceController.Start(serviceName))
                {
                    // The diagnosis is taken before the rollback stops and deletes the unit. It is
                    // null when the controller is not the concrete Linux type, and it is then left
                    // out of the message.
                    var diagnosis = (_serviceController as LinuxServiceController)?.DiagnoseServiceFailure(serviceName);
                    _progress.ReportStep("service_start", "failed");
                    _progress.ReportStep("rollback", "in_progress");
                    PerformInstallRollback(serviceName, installDir, port);
                    var errorMsg = "Failed to start service";
                    if (!string.IsNullOrEmpty(diagnosis))
                        errorMsg += "\n\nDiagnosis:\n" + diagnosis;
                    return new InstallResult(false, errorMsg, "service_start_failed", ExitCode: 3);
                }
                _progress.ReportStep("service_start", "completed");

                // Health check
                _progress.ReportStep("health_check", "in_progress");
                // The fixed five-second pause gives the new process time before HealthCheckAsync
                // probes the final port. A failed probe only turns the step into a warning, and
                // the install still reports success.
                await Task.Delay(5000);
                var healthOk = await HealthCheckAsync(port, 15);
                _progress.ReportStep("health_check", healthOk ? "completed" : "warning", new { healthy = healthOk });

                var resultMessage = healthOk
                    ? "Installation completed successfully. Health check passed."
                    : "Installation completed. Health check did not respond (service may still be starting).";
                _progress.ReportStep("install_complete", "completed", new { installDir, port });
                // The returned port is the final one, which differs from options.Port when it was
                // reassigned above.
                return new InstallResult(true, resultMessage, InstallPath: installDir, Port: port);
            }
            catch
            {
                _progress.ReportStep("rollback", "in_progress");
                PerformInstallRollback(serviceName, installDir, port);
                throw;
            }
        }

        /// <summary>
        /// Tears down in this order: stop, unit deletion, firewall rule, shortcuts, files and user.
        /// Its only failure result is the permission check. Unit deletion ignores a final failure,
        /// and file and user removal swallow their exceptions, so the method then returns success.
        /// </summary>
        public override async Task<InstallResult> UninstallAsync(UninstallOptions options)
        {
            if (!_userCreator.CheckPermissions())
            {
                _progress.ReportStep("admin_check", "failed");
                return new InstallResult(false, "Root privileges required", "not_root");
            }
            _progress.ReportStep("admin_check", "completed");

            var serviceName = options.ServiceName ?? DefaultServiceName;
            var installDir = options.InstallDir ?? DefaultInstallDir;

            // Stop service
            var initialStatus = _serviceController.GetStatus(serviceName);
            if (initialStatus.Status != "NotFound" &&
                initialStatus.Status != "Stopped" &&
                initialStatus.Status != "inactive" &&
                initialStatus.Status.ToLowerInvariant() != "unknown")
            {
                _progress.ReportStep("service_stop", "in_progress");
                _serviceController.Stop(serviceName);
                // The status is not re-checked after the stop; a fixed five-second wait comes
                // before the unit is removed.
                await Task.Delay(5000);
                _progress.ReportStep("service_stop", "completed");
            }

            // Delete systemd unit
            _progress.ReportStep("service_delete", "in_progress");
            // Same retry pattern as in install, with at most two two-second waits, but a final
            // failure is not reported and the step is still marked completed.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                if (_serviceController.DeleteService(serviceName))
                    break;
                if (attempt < 2)
                    await Task.Delay(2000);
            }
            _progress.ReportStep("service_delete", "completed");

            // Remove firewall rule using the port from the installed config
            _progress.ReportStep("firewall_remove", "in_progress");
            // The port is read from the installed config before the directory is deleted further
            // down. Install may have written a reassigned port there, and the firewall rule was
            // created for that port.
            var actualPort = SafeReadPortFromConfig(installDir);
            _firewallManager.RemoveRule(FirewallService.GetServiceRuleName(actualPort), actualPort);
            _progress.ReportStep("firewall_remove", "completed");

            // Remove shortcuts
            _progress.ReportStep("shortcuts_delete", "in_progress");
            DeleteShortcuts();
            _progress.ReportStep("shortcuts_delete", "completed");

            // Remove files
            if (Directory.Exists(installDir))
            {
                _progress.ReportStep("files_delete", "in_progress");
                try
                {
                    // Recursive delete of the whole install tree, including the config and the
                    // version stamp, so GetInstalledVersion returns null afterwards.
                    Directory.Delete(installDir, true);
                }
                catch
                {
                    // Best effort
                }
                _progress.ReportStep("files_delete", "completed");
            }

            // Remove service user
            try
            {
                // Removes the fixed service account even when a custom service name was used.
                if (_userCreator.UserExists(DefaultServiceName))
                {
                    _progress.ReportStep("user_delete", "in_progress");
                    _userCreator.DeleteUser(DefaultServiceName);
                    _progress.ReportStep("user_delete", "completed");
                }
            }
            catch
            {
                // Best effort
            }

            _progress.ReportStep("uninstall_complete", "completed", new { installDir });
            return new InstallResult(true, "Uninstallation completed successfully", InstallPath: installDir);
        }

        /// <summary>
        /// Replaces the program files of an existing install while keeping its config and
        /// databases. The steps are: check the database, back up, stop, copy, restore user data,
        /// verify the config, stamp the version, fix the unit if needed, start and probe. A failed
        /// unit recreation, a failed start or any exception in the start section restores the
        /// config and database copies, restarts the unit and deletes the backups.
        /// </summary>
        public override async Task<InstallResult> UpgradeAsync(UpgradeOptions options)
        {
            if (!_userCreator.CheckPermissions())
            {
                _progress.ReportStep("admin_check", "failed");
                return new InstallResult(false, "Root privileges required", "not_root");
            }
            _progress.ReportStep("admin_check", "completed");

            var installDir = options.InstallDir ?? DefaultInstallDir;
            var serviceName = options.ServiceName ?? DefaultServiceName;

            // Upgrade requires the install directory to exist already; unlike install it creates
            // no user and sets no ownership.
            if (!Directory.Exists(installDir))
                return new InstallResult(false, "PelreTo is not installed", "not_installed");
            var sourcePath = ResolveSourcePath(options.SourcePath);
            if (sourcePath == null)
                return new InstallResult(false, "Source files not found. Provide --source-path", "source_not_found");

            // Clean up stale backup files from interrupted installs
            CleanupStaleBackupFiles(installDir);

            // Step: Validate database integrity before stopping the service
            _progress.ReportStep("db_integrity", "in_progress");
            // Runs while the service is still running, so a failed check returns before anything
            // is stopped or changed.
            var (probeOk, probeError) = CheckDatabaseIntegrity(installDir);
            if (!probeOk)
            {
                _progress.ReportStep("db_integrity", "failed", new { error = probeError });
                return new InstallResult(false, probeError!, "db_integrity_check_failed");
            }
            _progress.ReportStep("db_integrity", "completed");

            // Backup user data
            var configBackupPath = Path.Combine(installDir, "appsettings.json.bak");
            List<string> dbBackupFiles;
            try
            {
                _progress.ReportStep("backup_create", "in_progress");
                // Returns the database files that were backed up. Rollback later restores each one
                // from its own path with .bak appended.
                dbBackupFiles = BackupUserData(installDir, configBackupPath);
                _progress.ReportStep("backup_create", "completed");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                _progress.ReportStep("backup_create", "warning", new { warning = "Backup partial" });
                dbBackupFiles = new List<string>();
            }

            // Stop service
            var currentStatus = _serviceController.GetStatus(serviceName);
            if (currentStatus.Status != "NotFound" &&
                currentStatus.Status != "Stopped" &&
                currentStatus.Status != "inactive" &&
                currentStatus.Status.ToLowerInvariant() != "unknown")
            {
                // A stop error is swallowed. The copy then proceeds after the fixed five-second
                // wait, or at once when the stop threw.
                try
                {
                    _progress.ReportStep("service_stop", "in_progress");
                    _serviceController.Stop(serviceName);
                    await Task.Delay(5000);
                    _progress.ReportStep("service_stop", "completed");
                }
                catch
                {
                    // Non-fatal
                }
            }

            // Copy files
            _progress.ReportProgress("file_copy", 0);
            CopyFiles(sourcePath, installDir, percent => _progress.ReportProgress("file_copy", percent));
            _progress.ReportStep("file_copy", "completed");

            // Restore user data
            _progress.ReportStep("file_restore", "in_progress");
            // Must follow the copy, which writes into the same directory the backups were taken
            // from.
            RestoreUserData(installDir, configBackupPath, dbBackupFiles);
            _progress.ReportStep("file_restore", "completed");

            // Verify port preservation
            _progress.ReportStep("config_verify", "in_progress");
            // The step is marked completed here whatever the verification finds.
            VerifyConfigPreservation(installDir, configBackupPath);
            _progress.ReportStep("config_verify", "completed");

            WriteVersionFile(installDir, options.Version ?? GetAssemblyVersion());

            // Recreate the systemd service unit when it is missing or does not
            // run as the service user (e.g. it still references root from an older install).
            _progress.ReportStep("service_check", "in_progress");
            var needsRecreate = false;
            // The unit file is read as raw text, so the checks below are plain substring tests.
            var unitPath = Path.Combine("/etc/systemd/system", serviceName + ".service");
            if (File.Exists(unitPath))
            {
                var unitContent = File.ReadAllText(unitPath);
                // A unit that contains User=root is recreated even if it also names the service
                // user. A unit with no User line at all fails the second test and is recreated as
                // well.
                if (unitContent.Contains("User=root", StringComparison.Ordinal) ||
                    !unitContent.Contains("User=" + DefaultServiceName, StringComparison.Ordinal))
                {
                    needsRecreate = true;
                }
            }
            else
            {
                needsRecreate = true;
            }

            if (needsRecreate)
            {
                _progress.ReportStep("service_recreate", "in_progress");
                // The delete result is ignored; only CreateService's result decides whether to
                // roll back.
                _serviceController.DeleteService(serviceName);
                var servicePath = Path.Combine(installDir, "PelreTo.Service.dll");
                if (!_serviceController.CreateService(servicePath, serviceName, "PelreTo LIS Service", "auto"))
                {
                    _progress.ReportStep("service_recreate", "failed");
                    _progress.ReportStep("rollback", "in_progress");
                    // Rollback restores config and databases and restarts the unit, and then the
                    // backups are deleted whether or not those restores worked.
                    PerformUpgradeRollback(serviceName, installDir, configBackupPath, dbBackupFiles);
                    CleanupBackupFiles(configBackupPath, dbBackupFiles);
                    return new InstallResult(false, "Failed to recreate service during upgrade", "service_create_failed", ExitCode: 3);
                }
                _progress.ReportStep("service_recreate", "completed");
            }
            _progress.ReportStep("service_check", "completed");

            // Create shortcuts if requested
            if (options.DesktopShortcut)
            {
                _progress.ReportStep("shortcuts_create", "in_progress");
                // Only the DesktopShortcut option is checked. Both desktop and start-menu entries
                // are created through the integration class directly, not through the virtual
                // CreateShortcuts.
                LinuxDesktopIntegration.CreateShortcuts(true, true);
                _progress.ReportStep("shortcuts_create", "completed");
            }

            // Start service
            try
            {
                _progress.ReportStep("service_start", "in_progress");
                if (!_serviceController.Start(serviceName))
                {
                    _progress.ReportStep("service_start", "failed");
                    _progress.ReportStep("rollback", "in_progress");
                    PerformUpgradeRollback(serviceName, installDir, configBackupPath, dbBackupFiles);
                    CleanupBackupFiles(configBackupPath, dbBackupFiles);
                    return new InstallResult(false, "Failed to start service after upgrade", "service_start_failed", ExitCode: 3);
                }
                _progress.ReportStep("service_start", "completed");

                _progress.ReportStep("health_check", "in_progress");
                await Task.Delay(5000);
                // The port comes from the restored config, because upgrade never chooses or
                // changes the port.
                var safePort = SafeReadPortFromConfig(installDir);
                var healthOk = await HealthCheckAsync(safePort, 15);
                _progress.ReportStep("health_check", healthOk ? "completed" : "warning");

                var upgradeResult = healthOk
                    ? "Upgrade completed successfully. Health check passed."
                    : "Upgrade completed. Health check did not respond (service may still be starting).";
                // Backups are removed only at this point. A copy or restore exception earlier in
                // the method therefore leaves them on disk.
                CleanupBackupFiles(configBackupPath, dbBackupFiles);
                _progress.ReportStep("upgrade_complete", "completed", new { installDir });
                return new InstallResult(true, upgradeResult, InstallPath: installDir);
            }
            catch
            {
                _progress.ReportStep("rollback", "in_progress");
                PerformUpgradeRollback(serviceName, installDir, configBackupPath, dbBackupFiles);
                CleanupBackupFiles(configBackupPath, dbBackupFiles);
                throw;
            }
        }

        /// <summary>
        /// Rewrites only the .version stamp of an existing install, without touching files or the
        /// service. The stamp is written even when it is unchanged; the message says whether the
        /// old value differed, using unknown when none could be read. For example, with no version
        /// file and a blank Version option, the assembly version is written and the message reports
        /// a change from unknown to that version.
        /// </summary>
        public override Task<InstallResult> SyncMetadataAsync(SyncOptions options)
        {
            if (!_userCreator.CheckPermissions())
            {
                _progress.ReportStep("admin_check", "failed");
                return Task.FromResult(new InstallResult(false, "Root privileges required", "not_root"));
            }

            var installDir = options.InstallDir ?? DefaultInstallDir;
            if (!Directory.Exists(installDir))
                return Task.FromResult(new InstallResult(false, "PelreTo is not installed", "not_installed"));

            var existingVersion = ReadVersionFile(installDir);
            // A whitespace-only option counts as absent. Otherwise the option is trimmed, matching
            // the trimmed text that ReadVersionFile returns, so equal stamps compare equal.
            var targetVersion = string.IsNullOrWhiteSpace(options.Version)
                ? GetAssemblyVersion()
                : options.Version.Trim();

            _progress.ReportStep("version_write", "in_progress");
            WriteVersionFile(installDir, targetVersion);
            _progress.ReportStep("version_write", "completed");

            var message = !string.Equals(existingVersion, targetVersion, StringComparison.Ordinal)
                ? $"Version metadata updated from '{existingVersion ?? "unknown"}' to '{targetVersion}'."
                : "Version metadata already up to date (" + targetVersion + ").";

            return Task.FromResult(new InstallResult(true, message, InstallPath: installDir));
        }

        /// <summary>
        /// Swaps the app-data database for a validated backup. The steps are: validate, stop the
        /// service, keep the current database and its sidecars as .pre-restore, clear the sidecars,
        /// restore, set permissions and start. A failed restore copies the saved database back and
        /// returns db_restore_failed without starting the service again.
        /// </summary>
        public override async Task<InstallResult> RestoreBackupAsync(RestoreOptions options)
        {
            if (!_userCreator.CheckPermissions())
            {
                _progress.ReportStep("admin_check", "failed");
                return new InstallResult(false, "Root privileges required", "not_root");
            }
            _progress.ReportStep("admin_check", "completed");

            _progress.ReportStep("backup_validate", "in_progress", new { file = Path.GetFileName(options.BackupPath) });
            var validation = BackupRestoreHelper.Validate(options.BackupPath);
            if (!validation.Valid)
            {
                _progress.ReportStep("backup_validate", "failed", new { reason = validation.Reason, backupVersion = validation.BackupVersion, appVersion = validation.AppVersion });
                // The validator's reason becomes part of the error code, so each reason maps to
                // its own backup_ code.
                return new InstallResult(false, "Backup validation failed (" + validation.Reason + ")", "backup_" + validation.Reason);
            }
            _progress.ReportStep("backup_validate", "completed", new { version = validation.BackupVersion });

            var serviceName = options.ServiceName ?? DefaultServiceName;

            // Stop the service if running so we can swap the database file
            var currentStatus = _serviceController.GetStatus(serviceName);
            if (currentStatus.Status != "NotFound" &&
                currentStatus.Status != "Stopped" &&
                currentStatus.Status != "inactive" &&
                currentStatus.Status.ToLowerInvariant() != "unknown")
            {
                _progress.ReportStep("service_stop", "in_progress");
                _serviceController.Stop(serviceName);
                // Waits a fixed two seconds without re-checking the status before touching the
                // database file.
                await Task.Delay(2000);
                _progress.ReportStep("service_stop", "completed");
            }

            // The database lives in the shared app-data folder, not under the install directory,
            // so the InstallDir option plays no part in the restore.
            var targetDbPath = Path.Combine(DatabaseLayer.Helpers.Database.GetAppDataFolder(), "database.db");
            var preRestorePath = targetDbPath + ".pre-restore";
            var existingDbExists = File.Exists(targetDbPath);

            // A copy of the current database, with its WAL and journal, is kept as ".pre-restore"
            // so a failed restore can put the previous file back.
            if (existingDbExists)
            {
                // Overwrite replaces any .pre-restore left from an earlier run; the copy stays on
                // disk after a successful restore too.
                File.Copy(targetDbPath, preRestorePath, overwrite: true);
                CopySqliteSidecars(targetDbPath, preRestorePath);
            }

            // Remove leftover WAL files so they don't get replayed on top of the restored DB
            foreach (var suffix in new[] { "-wal", "-shm", "-journal" })
            {
                // Each deletion is attempted on its own and its failure is ignored, so one sidecar
                // that cannot be removed does not stop the restore.
                try
                {
                    var p = targetDbPath + suffix;
                    if (File.Exists(p)) File.Delete(p);
                }
                catch { }
            }

            _progress.ReportStep("db_restore", "in_progress");
            try
            {
                BackupRestoreHelper.RestoreTo(options.BackupPath, targetDbPath);
                // Setting permissions is inside the try, so a failure there also triggers the
                // fallback to the saved copy.
                DatabaseLayer.Helpers.Database.SetLinuxFilePermissions(targetDbPath);
            }
            catch (Exception ex)
            {
                _progress.ReportStep("db_restore", "failed", new { error = ex.Message });
                try
                {
                    // Nothing is copied back when no database existed before the restore.
                    if (existingDbExists && File.Exists(preRestorePath))
                    {
                        File.Copy(preRestorePath, targetDbPath, overwrite: true);
                        CopySqliteSidecars(preRestorePath, targetDbPath);
                    }
                }
                catch { }
                return new InstallResult(false, "Failed to restore backup: " + ex.Message, "db_restore_failed");
            }
            _progress.ReportStep("db_restore", "completed");

            _progress.ReportStep("service_start", "in_progress");
            // The start result is not checked; the step is reported completed either way.
            _serviceController.Start(serviceName);
            _progress.ReportStep("service_start", "completed");

            _progress.ReportStep("restore_complete", "completed", new { path = targetDbPath });
            // InstallPath echoes the option, which may be null.
            return new InstallResult(true,
                "Database restored successfully (backup version " + validation.BackupVersion
                + "). Pending schema migrations are applied automatically at service startup.",
                InstallPath: options.InstallDir);
        }

        /// <summary>
        /// Reads only the default location and returns null when the stamp is missing or
        /// unreadable.
        /// </summary>
        public override string? GetInstalledVersion()
        {
            return ReadVersionFile(DefaultInstallDir);
        }

        /// <summary>
        /// Returns the trimmed file text, or null when the file is absent or reading throws, so
        /// callers cannot tell a missing stamp from an unreadable one.
        /// </summary>
        private static string? ReadVersionFile(string installDir)
        {
            var versionFile = Path.Combine(installDir, ".version");
            if (!File.Exists(versionFile))
                return null;

            try
            {
                return File.ReadAllText(versionFile).Trim();
            }
            catch
            {
                return null;
            }
        }

        public override bool IsInstalled()
        {
            return CheckInstalled();
        }

        /// <summary>
        /// Requires both the default directory and the service assembly inside it.
        /// </summary>
        protected virtual bool CheckInstalled()
        {
            return Directory.Exists(DefaultInstallDir) &&
                   File.Exists(Path.Combine(DefaultInstallDir, "PelreTo.Service.dll"));
        }

        public override string DefaultInstallDirectory => DefaultInstallDir;

        /// <summary>
        /// Runs dotnet --list-runtimes and accepts only when some Microsoft.AspNetCore.App line has
        /// a major version of 10 or more. A missing dotnet, a failed start or any exception counts
        /// as no runtime.
        /// </summary>
        protected virtual bool CheckDotNetRuntime()
        {
            try
            {
                var psi = new ProcessStartInfo("dotnet", "--list-runtimes")
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using var process = Process.Start(psi);
                if (process == null) return false;

                // The output is read to the end before waiting, so a full output pipe cannot block
                // the child; the five-second wait then only bounds its exit.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit(5000);

                var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                foreach (var line in lines)
                {
                    if (line.StartsWith("Microsoft.AspNetCore.App", StringComparison.OrdinalIgnoreCase))
                    {
                        // The second space-separated field is the version. Anything from the first
                        // hyphen on is cut off so prerelease tags still parse, and a line whose
                        // field does not parse is skipped.
                        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length >= 2 && Version.TryParse(parts[1].Split('-')[0], out var ver))
                        {
                            if (ver.Major >= 10) return true;
                        }
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Lookup order is: an explicit path, with no fallback if it is missing; the running
        /// executable's directory; four publish layouts under the folder four levels above it; then
        /// the default install directory. A candidate counts only if it holds at least one file
        /// matching PelreTo.Service.*.
        /// </summary>
        private static string? ResolveSourcePath(string? providedPath)
        {
            if (!string.IsNullOrWhiteSpace(providedPath))
            {
                return Directory.Exists(providedPath) ? providedPath : null;
            }

            var baseDir = AppContext.BaseDirectory;
            if (Directory.GetFiles(baseDir, "PelreTo.Service.*").Length > 0)
                return baseDir;

            // Four parent steps are taken from the base directory; for example a base of
            // /r/a/b/c/d/ gives a root of /r.
            var root = Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", ".."));

            // The default install directory comes last, so an existing installation can serve as
            // its own source when nothing else matches.
            var candidates = new[]
            {
                Path.Combine(root, "PelreTo.Service", "bin", "Release", "net10.0", "publish", "linux-x64"),
                Path.Combine(root, "PelreTo.Service", "bin", "Release", "net10.0", "linux-x64", "publish"),
                Path.Combine(root, "PelreTo.Service", "bin", "Release", "net10.0", "publish"),
                Path.Combine(root, "PelreTo.Service", "bin", "Release", "net10.0"),
                DefaultInstallDir
            };

            foreach (var path in candidates)
            {
                if (Directory.Exists(path) && Directory.GetFiles(path, "PelreTo.Service.*").Length > 0)
                    return path;
            }

            return null;
        }

        /// <summary>
        /// Overwrites any existing stamp with the text as given and throws if the directory does
        /// not exist.
        /// </summary>
        private static void WriteVersionFile(string installDir, string version)
        {
            var versionFile = Path.Combine(installDir, ".version");
            File.WriteAllText(versionFile, version);
        }

        /// <summary>
        /// Sets recursive ownership of a directory to the specified user/group.
        /// </summary>
        protected virtual bool SetFileOwnership(string directory, string user)
        {
            try
            {
                // Arguments go through ArgumentList, so a path containing spaces stays a single
                // argument. The user:user form also sets the group to one with the same name as
                // the user.
                var psi = new ProcessStartInfo("chown")
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                psi.ArgumentList.Add("-R");
                psi.ArgumentList.Add($"{user}:{user}");
                psi.ArgumentList.Add(directory);
                using var process = Process.Start(psi);
                if (process == null) return false;
                // If chown is still running after 30 seconds, reading ExitCode throws, and the
                // catch turns that into false.
                process.WaitForExit(30000);
                if (process.ExitCode != 0)
                {
                    // Standard error is drained, but its text is discarded.
                    process.StandardError.ReadToEnd();
                    return false;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Belt-and-braces check that the service user actually owns the install directory.
        /// Re-runs chown if stat reports mismatch.
        /// </summary>
        private void VerifyFileOwnership(string directory, string user)
        {
            try
            {
                var psi = new ProcessStartInfo("stat")
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                psi.ArgumentList.Add("-c");
                // ArgumentList passes the single quotes to stat literally, with no shell to remove
                // them, so they appear in the output.
                psi.ArgumentList.Add("'%U:%G'");
                // Only the top directory is checked, not the files beneath it.
                psi.ArgumentList.Add(directory);
                using var process = Process.Start(psi);
                if (process == null) return;
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit(5000);
                var expected = user + ":" + user;
                // The quotes, newline and carriage return are trimmed from the stat output before
                // comparison, so an output of 'pelreto:pelreto' followed by a newline
                // matches the expected "user:user" string.
                if (!output.Trim(new[] { '\'', '\n', '\r' }).Equals(expected, StringComparison.Ordinal))
                {
                    // The result of this second chown is ignored and ownership is not checked
                    // again.
                    SetFileOwnership(directory, user);
                }
            }
            catch
            {
                // Best-effort check — do not block install on inability to verify
            }
        }

        /// <summary>
        /// Undoes install side effects with each step in its own try, so one failure does not skip
        /// the rest. The service user is deleted whenever it exists at this point.
        /// </summary>
        private void PerformInstallRollback(string serviceName, string installDir, int port)
        {
            // Stop and remove service
            try { _serviceController.Stop(serviceName); } catch { }
            try { _serviceController.DeleteService(serviceName); } catch { }

            // Remove the firewall rule the install adds for the port
            try { _firewallManager.RemoveRule(FirewallService.GetServiceRuleName(port), port); } catch { }

            // Clean up shortcuts created before failure
            try { DeleteShortcuts(); } catch { }

            // Clean up service user
            try
            {
                if (_userCreator.UserExists(DefaultServiceName))
                    _userCreator.DeleteUser(DefaultServiceName);
            }
            catch { }
        }

        /// <summary>
        /// Puts back the pre-upgrade config and each listed database from its .bak copy while the
        /// service is stopped, then starts the service again.
        /// </summary>
        private void PerformUpgradeRollback(string serviceName, string installDir, string configBackupPath, List<string> dbBackupFiles)
        {
            try { _serviceController.Stop(serviceName); } catch { }

            try
            {
                var configPath = Path.Combine(installDir, "appsettings.json");
                if (File.Exists(configBackupPath))
                    File.Copy(configBackupPath, configPath, true);
            }
            catch { }

            // An empty list, as left after a partial backup, restores no databases.
            foreach (var dbFile in dbBackupFiles)
            {
                try
                {
                    var backupPath = dbFile + ".bak";
                    if (File.Exists(backupPath))
                        File.Copy(backupPath, dbFile, true);
                }
                catch { }
            }

            try { _serviceController.Start(serviceName); } catch { }
        }

        /// <summary>
        /// The port parameter is not forwarded by this implementation.
        /// </summary>
        protected virtual void CreateShortcuts(int port, bool desktopShortcut, bool startMenuShortcut = true)
        {
            LinuxDesktopIntegration.CreateShortcuts(desktopShortcut, startMenuShortcut);
        }

        /// <summary>
        /// Also called by uninstall and by the install rollback.
        /// </summary>
        protected virtual void DeleteShortcuts()
        {
            LinuxDesktopIntegration.DeleteShortcuts();
        }
    }
}
