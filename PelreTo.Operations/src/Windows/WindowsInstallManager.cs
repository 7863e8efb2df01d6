using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using PelreTo.DatabaseLayer.Helpers;
using Microsoft.Win32;

namespace PelreTo.Operations.Windows;

/// <summary>
/// Windows-specific install/uninstall/upgrade/restore implementation.
/// Uses Windows Services, Registry, and Shortcuts.
/// </summary>
public class WindowsInstallManager : InstallManagerBase
{
    private const string DefaultServiceName = "PelreTo";
    private const string DefaultInstallDir = @"C:\Program Files\RenteDex\PelreTo";
    private const string RegistryRoot = @"Software\RenteDex\PelreTo";

    private readonly IServiceController _serviceController;
    private readonly IFirewallRuleManager _firewallManager;
    private readonly IPortChecker _portChecker;
    private readonly IUserCreator _userCreator;
    private readonly IProgressReporter _progress;

    public WindowsInstallManager(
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

    public override async Task<InstallResult> InstallAsync(InstallOptions options)
    {
        // Step 1: Admin check
        if (!_userCreator.CheckPermissions())
        {
            _progress.ReportStep("admin_check", "failed");
            return new InstallResult(false, "Administrator privileges required", "not_admin");
        }
        _progress.ReportStep("admin_check", "completed");

        // Step 2: .NET runtime check
        if (!CheckDotNetRuntime())
        {
            _progress.ReportStep("dotnet_check", "failed");
            return new InstallResult(false, ".NET 10 or higher runtime is required", "dotnet_missing");
        }

        var installDir = options.InstallDir ?? DefaultInstallDir;
        var sourcePath = ResolveSourcePath(options.SourcePath);
        if (sourcePath == null)
        {
            return new InstallResult(false, "Source files not found. Provide --source-path", "source_not_found");
        }

        // Step 3: Auto port detection
        var port = ResolveInstallPort(options.Port, sourcePath);
        _progress.ReportStep("port_read", "completed", new { port });

        var serviceName = options.ServiceName ?? DefaultServiceName;

        // Step 4: Stop the existing service if it has one. Capture the PID so we can
        // KILL it as a fallback — a stuck PelreTo.Service process won't release its
        // bindings on port 2021, which then triggers auto-port-shift to 2022 on re-install.
        var serviceStatus = _serviceController.GetStatus(serviceName);
        // The PID is captured before stopping so the fallback kill and the port check can target
        // this process specifically.
        var existingPid = serviceStatus.ProcessId;
        // Any state other than NotFound or Stopped, including Paused or StopPending, goes through
        // the verified stop.
        if (serviceStatus.Status is not ("NotFound" or "Stopped"))
        {
            _progress.ReportStep("service_stop", "in_progress");
            if (!StopServiceVerified(serviceName, existingPid))
            {
                _progress.ReportStep("service_stop", "failed");
                return new InstallResult(false, "Failed to stop existing service. The PelreTo process may be stuck — close it via Task Manager and retry.", "service_stop_failed");
            }
            _progress.ReportStep("service_stop", "completed");
        }

        // Step 5: Port availability check (after our process is dead, a port still held
        // by us now indicates a different process — true conflict, not self-occupation).
        var portCheck = _portChecker.CheckPortAvailability(port, existingPid > 0 ? existingPid : null);
        if (portCheck.Status == PortAvailability.OwnedByOther)
        {
            // Only a port held by another process shifts the port; the shifted value flows into
            // config, registry, shortcuts and firewall below.
            var freePort = _portChecker.FindFreePort(port);
            if (freePort <= 0)
            {
                _progress.ReportStep("port_check", "failed", new { port = port, available = false });
                return new InstallResult(false, $"Port {port} is in use and no free port found", "port_in_use");
            }

            port = freePort;
            _progress.ReportStep("port_check", "completed", new { port = port, available = true, shifted = true });
        }
        else if (portCheck.Status == PortAvailability.OwnedByUs)
        {
            // Race: service was already dead by our estimation but port still held — our
            // PID is still listening. Harmless; surface it.
            _progress.ReportStep("port_check", "completed", new { port = port, available = true, ownedByUs = true });
        }
        else
        {
            _progress.ReportStep("port_check", "completed", new { port = port, available = true });
        }

        // Step 6: Delete old service if exists
        if (serviceStatus.Status != "NotFound")
        {
            _progress.ReportStep("service_delete", "in_progress");
            // One retry after 2 s covers a service marked for deletion while handles are still
            // open; the retry result is ignored and the step is reported completed either way.
            if (!_serviceController.DeleteService(serviceName))
            {
                await Task.Delay(2000);
                _serviceController.DeleteService(serviceName);
            }
            _progress.ReportStep("service_delete", "completed");
        }

        // Step 7: Copy files
        _progress.ReportProgress("file_copy", 0);
        try
        {
            CopyFiles(sourcePath, installDir,
                percent => _progress.ReportProgress("file_copy", percent),
                lockedFiles => TaskKillService(pid: null));
        }
        catch (IOException ioex)
        {
            _progress.ReportStep("file_copy", "failed", new { error = ioex.Message });
            return new InstallResult(false, ioex.Message, "file_copy_failed");
        }
        _progress.ReportStep("file_copy", "completed");

        // Step 8: Configure app settings
        _progress.ReportStep("config_write", "in_progress", new { port });
        // Config, registry and shortcuts are written before the service exists, so a
        // service-create failure rolls all of them back with the install directory.
        ConfigureAppSettings(installDir, port);
        _progress.ReportStep("config_write", "completed");

        // Step 9: Update registry
        _progress.ReportStep("registry_write", "in_progress");
        WriteRegistryEntries(installDir, options.Version ?? GetAssemblyVersion(), port);
        _progress.ReportStep("registry_write", "completed");

        // Step 10: Create shortcuts
        _progress.ReportStep("shortcuts_create", "in_progress");
        CreateShortcuts(installDir, port, options.DesktopShortcut, options.StartMenuShortcut);
        _progress.ReportStep("shortcuts_create", "completed");

        // Step 11: Create service
        var serviceBinary = Path.Combine(installDir, "PelreTo.Service.exe");
        _progress.ReportStep("service_create", "in_progress", new { serviceName });
        if (!_serviceController.CreateService(serviceBinary, serviceName, "PelreTo LIS Service", "auto"))
        {
            _progress.ReportStep("service_create", "failed");
            _progress.ReportStep("rollback", "in_progress");
            // Install rollback deletes the whole install directory and the default service user,
            // including a user that existed before this install.
            PerformInstallRollback(serviceName, installDir);
            return new InstallResult(false, "Failed to create service", "service_create_failed", ExitCode: 3);
        }
        _progress.ReportStep("service_create", "completed");

        // Step 12: Create service user (non-fatal on failure — falls back to LocalSystem).
        _progress.ReportStep("service_user", "in_progress");
        var svcUsername = _userCreator.GetDefaultServiceUsername();
        if (_userCreator.CreateServiceUser(svcUsername))
        {
            // NEW-CRIT-2: validate ChangeServiceConfig result. If sc.exe config fails, abort hard
            // rather than storing a password that the service won't actually use.
            var generatedPassword = _userCreator.GetLastGeneratedPassword();
            if (!_userCreator.LinkServiceToUser(serviceName, svcUsername, generatedPassword))
            {
                _progress.ReportStep("service_user", "failed", new { error = "link_failed" });
                _progress.ReportStep("rollback", "in_progress");
                PerformInstallRollback(serviceName, installDir);
                return new InstallResult(false, "Failed to configure Windows service account credentials (sc.exe config failed).", "service_user_link_failed");
            }
            // HIGH-1: grant the service account Full control over install dir + ProgramData folder.
            GrantFolderPermissions(svcUsername, installDir);
            GrantFolderPermissions(svcUsername, Database.GetAppDataFolder());
            _progress.ReportStep("service_user", "completed", new { username = svcUsername });
        }
        else
        {
            _progress.ReportStep("service_user", "warning", new { reason = "service_user_creation_failed", fallback = "LocalSystem" });
        }

        // Step 13: Configure failure recovery
        _progress.ReportStep("service_recovery", "in_progress");
        _serviceController.ConfigureFailureRecovery(serviceName);
        _progress.ReportStep("service_recovery", "completed");

        // NON-FATAL: enforce least-privilege ACL — verify then repair if drifted.
        VerifyAndRepairAcl(svcUsername, Database.GetAppDataFolder());

        // Only the firewall and start steps are inside this try; exceptions from earlier steps
        // propagate without rollback.
        try
        {
            // Step 14: Add firewall rule
            _progress.ReportStep("firewall_add", "in_progress", new { port });
            if (!_firewallManager.AddRule(port, "tcp"))
            {
                _progress.ReportStep("firewall_add", "failed");
                _progress.ReportStep("rollback", "in_progress");
                PerformInstallRollback(serviceName, installDir);
                return new InstallResult(false, "Failed to add firewall rule", "firewall_rule_failed");
            }
            _progress.ReportStep("firewall_add", "completed");

            // Step 15: Start service
            _progress.ReportStep("service_start", "in_progress");
            if (!_serviceController.Start(serviceName))
            {
                _progress.ReportStep("service_start", "failed");
                var startError = GetRecentServiceError(serviceName);
                // sc query output is used only when the event log gives nothing and sc itself
                // exits non-zero.
                var (scExitCode, scOutput) = RunScCommand($"query {serviceName}");
                var detail = string.IsNullOrEmpty(startError)
                    ? (scExitCode != 0 ? $"Service state error (sc exit {scExitCode}): {scOutput}" : "No event log or sc.exe details available")
                    : startError;
                _progress.ReportStep("rollback", "in_progress");
                PerformInstallRollback(serviceName, installDir);
                var msg = string.IsNullOrEmpty(detail) ? "Failed to start service" : "Failed to start service: " + detail;
                return new InstallResult(false, msg, "service_start_failed", ExitCode: 3);
            }
            _progress.ReportStep("service_start", "completed");

            // Step 16: Complete
            _progress.ReportStep("install_complete", "completed", new { path = installDir, port });
            return new InstallResult(true, "Installation completed successfully.", InstallPath: installDir, Port: port);
        }
        catch
        {
            _progress.ReportStep("rollback", "in_progress");
            PerformInstallRollback(serviceName, installDir);
            throw;
        }
    }

    public override async Task<InstallResult> UninstallAsync(UninstallOptions options)
    {
        // Step 1: Admin check
        if (!_userCreator.CheckPermissions())
        {
            _progress.ReportStep("admin_check", "failed");
            return new InstallResult(false, "Administrator privileges required", "not_admin");
        }
        _progress.ReportStep("admin_check", "completed");

        var serviceName = options.ServiceName ?? DefaultServiceName;
        var installDir = options.InstallDir ?? DefaultInstallDir;

        // Step 2: Stop service
        var serviceStatus = _serviceController.GetStatus(serviceName);
        if (serviceStatus.Status != "NotFound")
        {
            if (serviceStatus.Status != "Stopped")
            {
                _progress.ReportStep("service_stop", "in_progress");
                // Uninstall never stops on a failed stop; it kills the process and carries on so
                // files and registry still get removed.
                if (!StopServiceVerified(serviceName, serviceStatus.ProcessId))
                {
                    // Uninstall must NEVER abort — keep going and let file deletion / registry cleanup run.
                    _progress.ReportStep("service_stop", "warning", new { message = "Service process could not be stopped cleanly; forcing removal." });
                    TaskKillService(serviceStatus.ProcessId);
                }
                _progress.ReportStep("service_stop", "completed");
            }

            // Step 3: Delete service
            _progress.ReportStep("service_delete", "in_progress");
            if (!_serviceController.DeleteService(serviceName))
            {
                await Task.Delay(2000);
                _serviceController.DeleteService(serviceName);
            }
            _progress.ReportStep("service_delete", "completed");
        }

        // Step 4: Remove firewall rule
        _progress.ReportStep("firewall_remove", "in_progress");
        // The port is read before the install directory is deleted; the rule name must match the
        // "PelreTo - Port {port}" form used when it was added.
        var port = SafeReadPortFromConfig(installDir);
        try
        {
            _firewallManager.RemoveRule($"PelreTo - Port {port}");
        }
        catch
        {
            _firewallManager.RemoveRule("PelreTo Application");
        }
        _progress.ReportStep("firewall_remove", "completed");

        // Step 5: Remove registry entries
        _progress.ReportStep("registry_delete", "in_progress");
        DeleteRegistryEntries();
        _progress.ReportStep("registry_delete", "completed");

        // Step 6: Delete the default service user if it exists.
        _progress.ReportStep("service_user_delete", "in_progress");
        try
        {
            var svcUsername = _userCreator.GetDefaultServiceUsername();
            if (_userCreator.UserExists(svcUsername))
            {
                _userCreator.DeleteUser(svcUsername);
            }
        }
        catch
        {
            // exthrow: discard non-essential cleanup failure
        }
        _progress.ReportStep("service_user_delete", "completed");

        // Step 7: Remove shortcuts
        _progress.ReportStep("shortcuts_delete", "in_progress");
        // Shortcuts are removed before the install directory, since the directory is gone
        // afterwards.
        DeleteShortcuts(installDir);
        _progress.ReportStep("shortcuts_delete", "completed");

        // Step 8: Delete installation files
        if (Directory.Exists(installDir))
        {
            _progress.ReportStep("files_delete", "in_progress");
            try
            {
                // A failed delete, for example a locked file, is ignored and the uninstall still
                // reports success.
                Directory.Delete(installDir, recursive: true);
            }
            catch
            {
                // exthrow: discard directory deletion failure
            }
            _progress.ReportStep("files_delete", "completed");
        }

        // Step 9: Complete
        _progress.ReportStep("uninstall_complete", "completed", new { path = installDir });
        return new InstallResult(true, "Uninstallation completed successfully", InstallPath: installDir);
    }

    public override async Task<InstallResult> UpgradeAsync(UpgradeOptions options)
    {
        // Step 1: Admin check
        if (!_userCreator.CheckPermissions())
        {
            _progress.ReportStep("admin_check", "failed");
            return new InstallResult(false, "Administrator privileges required", "not_admin");
        }
        _progress.ReportStep("admin_check", "completed");

        var installDir = options.InstallDir ?? DefaultInstallDir;
        var serviceName = options.ServiceName ?? DefaultServiceName;
        if (!Directory.Exists(installDir))
        {
            return new InstallResult(false, "PelreTo is not installed", "not_installed");
        }

        var sourcePath = ResolveSourcePath(options.SourcePath);
        if (sourcePath == null)
        {
            return new InstallResult(false, "Source files not found. Provide --source-path", "source_not_found");
        }

        // Step 2: Database integrity pre-check before any destructive step.
        _progress.ReportStep("db_integrity", "in_progress");
        // Runs before any stop or copy, so a failed check leaves the existing install untouched.
        var (passed, reason) = CheckDatabaseIntegrity(GetDatabaseIntegrityCheckFolder());
        if (!passed)
        {
            _progress.ReportStep("db_integrity", "failed", new { error = reason });
            return new InstallResult(false, reason!, "db_integrity_check_failed");
        }
        _progress.ReportStep("db_integrity", "completed");

        // HIGH-3: capture the current port BEFORE any destructive step. Prefer the installed
        // appsettings.json port; if that's also unreadable, fall back to the canonical 2021.
        var capturedPort = ResolveExistingPort(installDir);

        // Step 3: Stop service
        var serviceStatus = _serviceController.GetStatus(serviceName);
        if (serviceStatus.Status is not ("NotFound" or "Stopped"))
        {
            _progress.ReportStep("service_stop", "in_progress");
            if (!StopServiceVerified(serviceName, serviceStatus.ProcessId))
            {
                _progress.ReportStep("service_stop", "failed");
                return new InstallResult(false, "Failed to stop the running service. The PelreTo process may be stuck — close it via Task Manager and retry.", "service_stop_failed");
            }
            _progress.ReportStep("service_stop", "completed");
        }

        // Step 4: Copy files
        _progress.ReportProgress("file_copy", 0);
        try
        {
            // Upgrade copies over the live directory with no file backup, so rollback can only
            // restore the port and restart the service.
            CopyFiles(sourcePath, installDir,
                percent => _progress.ReportProgress("file_copy", percent),
                lockedFiles => TaskKillService(pid: null));
        }
        catch (IOException ioex)
        {
            _progress.ReportStep("file_copy", "failed", new { error = ioex.Message });
            // Service is already stopped at this point — best-effort rollback.
            _progress.ReportStep("rollback", "in_progress");
            PerformUpgradeRollback(serviceName, installDir, capturedPort);
            _progress.ReportStep("rollback", "completed");
            return new InstallResult(false, ioex.Message, "file_copy_failed");
        }
        _progress.ReportStep("file_copy", "completed");

        // Step 5: Update config — preserves the user's numeric port override (HIGH-3).
        _progress.ReportStep("config_write", "in_progress", new { port = capturedPort });
        ConfigureAppSettings(installDir, capturedPort);
        _progress.ReportStep("config_write", "completed");

        // Step 6: Rebuild shortcuts so the start-menu entry keeps launching PelreTo.Shell.exe
        // after an upgrade — otherwise upgrades silently break the UI auto-launch behaviour.
        _progress.ReportStep("shortcuts_rebuild", "in_progress");
        CreateShortcuts(installDir, capturedPort, options.DesktopShortcut, options.StartMenuShortcut);
        _progress.ReportStep("shortcuts_rebuild", "completed");

        // Step 7: Update registry — read the effective port (user override or captured shift), not blind 2021.
        var effectivePort = SafeReadPortFromConfig(installDir);
        _progress.ReportStep("registry_write", "in_progress");
        WriteRegistryEntries(installDir, options.Version ?? GetAssemblyVersion(), effectivePort);
        _progress.ReportStep("registry_write", "completed");

        // Step 8: Ensure service + service account
        _progress.ReportStep("service_user", "in_progress");
        var svcUsername = _userCreator.GetDefaultServiceUsername();
        // The status is read again after the copy, since the earlier status may predate a service
        // created or removed meanwhile.
        var serviceAlreadyExists = _serviceController.GetStatus(serviceName).Status != "NotFound";

        // HIGH-2: pre-2.0 installs may lack the service — recreate it here instead of
        // silently skipping (which would leave the upgrade unusable).
        if (!serviceAlreadyExists)
        {
            var serviceBinary = Path.Combine(installDir, "PelreTo.Service.exe");
            if (!_serviceController.CreateService(serviceBinary, serviceName, "PelreTo LIS Service", "auto"))
            {
                _progress.ReportStep("service_user", "failed", new { error = "service_create_failed" });
                _progress.ReportStep("rollback", "in_progress");
                PerformUpgradeRollback(serviceName, installDir, capturedPort);
                _progress.ReportStep("rollback", "completed");
                return new InstallResult(false, "Failed to create service during upgrade from pre-2.0 version.", "service_create_failed");
            }
        }

        // Same flow as install — link the SC user before re-granting folder permissions so
        // the icacls calls don't briefly grant a dormant account.
        if (_userCreator.CreateServiceUser(svcUsername))
        {
            var generatedPassword = _userCreator.GetLastGeneratedPassword();
            if (!_userCreator.LinkServiceToUser(serviceName, svcUsername, generatedPassword))
            {
                _progress.ReportStep("service_user", "failed", new { error = "link_failed" });
                _progress.ReportStep("rollback", "in_progress");
                PerformUpgradeRollback(serviceName, installDir, capturedPort);
                _progress.ReportStep("rollback", "completed");
                return new InstallResult(false, "Failed to configure Windows service account credentials during upgrade (sc.exe config failed).", "service_user_link_failed");
            }
            GrantFolderPermissions(svcUsername, installDir);
            GrantFolderPermissions(svcUsername, Database.GetAppDataFolder());
            _progress.ReportStep("service_user", "completed", new { username = svcUsername });
        }
        else
        {
            _progress.ReportStep("service_user", "warning", new { reason = "service_user_creation_failed", fallback = "LocalSystem" });
        }

        // Defensive verify+repair: catches drift/AV/OneDrive interference.
        VerifyAndRepairAcl(svcUsername, Database.GetAppDataFolder());

        // HIGH-2: a service that was just created gets its recovery actions now.
        if (!serviceAlreadyExists)
        {
            _progress.ReportStep("service_recovery", "in_progress");
            _serviceController.ConfigureFailureRecovery(serviceName);
            _progress.ReportStep("service_recovery", "completed");
        }

        // Step 9: Start service
        try
        {
            _progress.ReportStep("service_start", "in_progress");
            if (!_serviceController.Start(serviceName))
            {
                _progress.ReportStep("service_start", "failed");
                var startError = GetRecentServiceError(serviceName);
                var (scExitCode, scOutput) = RunScCommand($"query {serviceName}");
                var detail = string.IsNullOrEmpty(startError)
                    ? (scExitCode != 0 ? $"Service state error (sc exit {scExitCode}): {scOutput}" : "No event log or sc.exe details available")
                    : startError;
                _progress.ReportStep("rollback", "in_progress");
                PerformUpgradeRollback(serviceName, installDir, capturedPort);
                _progress.ReportStep("rollback", "completed");
                var msg = string.IsNullOrEmpty(detail) ? "Failed to start service after upgrade" : "Failed to start service after upgrade: " + detail;
                return new InstallResult(false, msg, "service_start_failed", ExitCode: 3);
            }
            _progress.ReportStep("service_start", "completed");

            // Step 10: Complete
            _progress.ReportStep("upgrade_complete", "completed", new { path = installDir });
            return new InstallResult(true, "Upgrade completed successfully.", InstallPath: installDir);
        }
        catch
        {
            _progress.ReportStep("rollback", "in_progress");
            PerformUpgradeRollback(serviceName, installDir, capturedPort);
            _progress.ReportStep("rollback", "completed");
            throw;
        }
    }

    public override async Task<InstallResult> RestoreBackupAsync(RestoreOptions options)
    {
        // --- Step 1: Admin check ---
        if (!_userCreator.CheckPermissions())
        {
            _progress.ReportStep("admin_check", "failed");
            return new InstallResult(false, "Administrator privileges required", "not_admin");
        }
        _progress.ReportStep("admin_check", "completed");

        // --- Step 2: Backup validation (defense in depth — the Shell validates too) ---
        _progress.ReportStep("backup_validate", "in_progress", new { backup = Path.GetFileName(options.BackupPath) });

        var validation = BackupRestoreHelper.Validate(options.BackupPath);
        if (!validation.Valid)
        {
            _progress.ReportStep("backup_validate", "failed", new
            {
                reason = validation.Reason,
                backupVersion = validation.BackupVersion,
                appVersion = validation.AppVersion,
                detail = validation.Detail
            });

            var message = validation.Reason switch
            {
                "file_not_found" => "Backup file not found: " + options.BackupPath,
                "newer_than_installer" =>
                    $"Backup database version {validation.BackupVersion} is newer than this installer ({validation.AppVersion}). Select a backup from this version or older.",
                "integrity_check_failed" => "Backup database failed the integrity check: " + validation.Detail,
                "unsupported_backup_schema" => "Backup database has an unsupported schema (no migrations table).",
                "not_sqlite" => "The selected file is not a SQLite database backup.",
                "invalid_zip" => "The selected archive is not a valid PelreTo backup.",
                _ => "Backup validation failed (" + validation.Reason + ")."
            };

            return new InstallResult(false, message, "backup_" + validation.Reason);
        }

        _progress.ReportStep("backup_validate", "completed", new { version = validation.BackupVersion });

        // --- Step 3: Stop service ---
        var serviceName = options.ServiceName ?? DefaultServiceName;
        var serviceStatus = _serviceController.GetStatus(serviceName);
        if (serviceStatus.Status is not ("NotFound" or "Stopped"))
        {
            _progress.ReportStep("service_stop", "in_progress");
            if (!StopServiceVerified(serviceName, serviceStatus.ProcessId))
            {
                _progress.ReportStep("service_stop", "failed");
                return new InstallResult(false, "Failed to stop the running service before restore.", "service_stop_failed");
            }
            _progress.ReportStep("service_stop", "completed");
        }

        // --- Step 4: Stash the current database (safety net for rollback) ---
        var targetDb = Path.Combine(Database.GetAppDataFolder(), "database.db");
        // The pre-restore copy is overwritten on each run and is not deleted after success.
        var preRestorePath = targetDb + ".pre-restore";
        var hadCurrentDb = File.Exists(targetDb);

        if (hadCurrentDb)
        {
            _progress.ReportStep("db_backup_current", "in_progress");
            try
            {
                // Any copy failure aborts the restore before the live database is touched.
                File.Copy(targetDb, preRestorePath, overwrite: true);
                CopySqliteSidecars(targetDb, preRestorePath);
            }
            catch (Exception ex)
            {
                _progress.ReportStep("db_backup_current", "failed", new { error = ex.Message });
                return new InstallResult(false, "Failed to back up the current database before restore: " + ex.Message, "db_backup_current_failed");
            }
            _progress.ReportStep("db_backup_current", "completed");
        }

        // Clear leftover SQLite wal/shm/journal sidecars once they are stashed with the database.
        DeleteSqliteSidecars(targetDb);

        // --- Step 5: Replace the database with the backup ---
        _progress.ReportStep("db_restore", "in_progress", new { backup = Path.GetFileName(options.BackupPath) });
        try
        {
            DeleteSqliteSidecars(targetDb);
            // Sidecars are cleared on both sides of the swap so SQLite does not replay an old WAL
            // onto the restored file.
            BackupRestoreHelper.RestoreTo(options.BackupPath, targetDb);

            // Clear any sidecars left behind by the restore.
            DeleteSqliteSidecars(targetDb);
        }
        catch (Exception ex)
        {
            _progress.ReportStep("db_restore", "failed", new { error = ex.Message });

            // Restore the previous database so the operator never ends up with a torn file.
            _progress.ReportStep("rollback", "in_progress");
            // With no previous database nothing is put back, but the service is still started in
            // the finally block.
            TryRestorePreRestoreDatabase(serviceName, hadCurrentDb, preRestorePath, targetDb);
            _progress.ReportStep("rollback", "completed");

            return new InstallResult(false, "Failed to restore backup: " + ex.Message, "db_restore_failed");
        }
        _progress.ReportStep("db_restore", "completed");

        // Re-apply folder permissions after the file swap so the service account keeps access to the restored DB.
        try
        {
            var userCheck = _userCreator.GetDefaultServiceUsername();
            if (_userCreator.UserExists(userCheck))
            {
                GrantFolderPermissions(userCheck, Database.GetAppDataFolder());
            }
        }
        catch
        {
            // exthrow: discard permission re-grant failure (non-fatal — the restore already succeeded)
        }

        // --- Step 6: Start the service ---
        _progress.ReportStep("service_start", "in_progress");
        // A false start result is not final; the state is polled every 2 s for up to 60 s before
        // rolling back.
        if (!_serviceController.Start(serviceName))
        {
            var running = false;
            var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(60);
            while (DateTime.UtcNow < deadline)
            {
                await Task.Delay(2000);
                if (_serviceController.GetStatus(serviceName).Status == "Running")
                {
                    running = true;
                    break;
                }
            }

            if (!running)
            {
                // Service won't come up — roll back to the previous database so the app stays usable.
                _progress.ReportStep("service_start", "failed");
                _progress.ReportStep("rollback", "in_progress");
                TryRestorePreRestoreDatabase(serviceName, hadCurrentDb, preRestorePath, targetDb);
                _progress.ReportStep("rollback", "completed");

                var startError = GetRecentServiceError(serviceName);
                var msg = string.IsNullOrEmpty(startError)
                    ? "Service failed to start after restore. The previous database was put back in place."
                    : "Service failed to start after restore: " + startError + " The previous database was put back in place.";
                return new InstallResult(false, msg, "service_start_failed", ExitCode: 3);
            }
        }
        _progress.ReportStep("service_start", "completed");

        _progress.ReportStep("restore_complete", "completed", new { database = targetDb, version = validation.BackupVersion });
        // InstallPath echoes options.InstallDir, which may be null.
        return new InstallResult(true,
            $"Database restored successfully (backup version {validation.BackupVersion}). Pending schema migrations are applied automatically at service startup.",
            InstallPath: options.InstallDir);
    }

    public override Task<InstallResult> SyncMetadataAsync(SyncOptions options)
    {
        var installDir = options.InstallDir;
        int port;

        using (var key = Registry.CurrentUser.OpenSubKey(RegistryRoot))
        {
            // Precedence for the path: explicit option, then the registry InstallPath, then the
            // default directory.
            installDir ??= key?.GetValue("InstallPath") as string ?? DefaultInstallDir;

            // Only a DWORD value is accepted; a port stored as a string falls back to
            // appsettings.json.
            if (key?.GetValue("Port") is int existingPort)
            {
                port = existingPort;
            }
            else
            {
                port = SafeReadPortFromConfig(installDir);
            }
        }

        if (!Directory.Exists(installDir))
        {
            return Task.FromResult(new InstallResult(false, "PelreTo installation directory not found", "not_installed"));
        }

        var previousVersion = ReadVersionFromRegistry();
        var effectiveVersion = string.IsNullOrWhiteSpace(options.Version)
            ? GetAssemblyVersion()
            : options.Version.Trim();

        _progress.ReportStep("registry_write", "in_progress");
        WriteRegistryEntries(installDir, effectiveVersion, port);
        _progress.ReportStep("registry_write", "completed");

        var message = !string.Equals(previousVersion, effectiveVersion, StringComparison.Ordinal)
            ? $"Version metadata updated from '{previousVersion ?? "unknown"}' to '{effectiveVersion}'."
            : $"Version metadata already up to date ({effectiveVersion}).";

        return Task.FromResult(new InstallResult(true, message, InstallPath: installDir));
    }

    public override string? GetInstalledVersion()
    {
        // Read from Windows Registry (HKCU)
        return ReadVersionFromRegistry();
    }

    public override bool IsInstalled()
    {
        return CheckInstalledViaRegistry();
    }

    public override string DefaultInstallDirectory => DefaultInstallDir;

    #region Virtual Methods (override in tests)

    /// <summary>
    /// Check if .NET 10 runtime is installed.
    /// </summary>
    protected virtual bool CheckDotNetRuntime()
    {
        // Prefer PATH; also check Program Files / x86 — services often run with a restricted
        // PATH and the service account may not see "dotnet" even when installed.
        var candidates = new[]
        {
            "dotnet",
            @"C:\Program Files\dotnet\dotnet.exe",
            @"C:\Program Files (x86)\dotnet\dotnet.exe"
        };

        foreach (var exe in candidates)
        {
            try
            {
                // Checks the ASP.NET Core shared runtime, not only the base runtime.
                var startInfo = new System.Diagnostics.ProcessStartInfo(exe, "--list-runtimes")
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using var process = System.Diagnostics.Process.Start(startInfo);
                if (process == null) continue;

                // Drain stdout BEFORE WaitForExit (avoid deadlock on full pipe buffer) and bound
                // it so a hung dotnet host cannot stall the entire installer.
                var stdoutTask = process.StandardOutput.ReadToEndAsync();
                // Stdout is drained before WaitForExit so a full pipe cannot block dotnet; 10 s
                // bounds the read and a timeout moves to the next candidate.
                if (!stdoutTask.Wait(TimeSpan.FromSeconds(10)))
                {
                    try { process.Kill(entireProcessTree: true); } catch { }
                    continue;
                }

                process.WaitForExit(5000);
                if (!process.HasExited)
                {
                    try { process.Kill(); } catch { }
                    continue;
                }

                var output = stdoutTask.Result;
                if (process.ExitCode != 0) continue;

                foreach (var line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                {
                    if (line.StartsWith("Microsoft.AspNetCore.App", StringComparison.OrdinalIgnoreCase))
                    {
                        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        // Prerelease suffixes are cut, so "10.0.0-rc.1" parses as 10.0.0 and
                        // passes; any major version of 10 or higher passes.
                        if (parts.Length >= 2 && Version.TryParse(parts[1].Split('-')[0], out var ver) && ver.Major >= 10)
                            return true;
                    }
                }
            }
            catch
            {
                // exthrow: discard the exception
            }
        }

        return false;
    }

    /// <summary>
    /// Write registry entries to HKCU.
    /// </summary>
    protected virtual void WriteRegistryEntries(string installDir, string version, int port)
    {
        // Non-fatal: missing Add/Remove-Program entry must never abort install/upgrade/uninstall.
        try
        {
            // Writes go to HKCU, so the keys belong to the user running the installer, not to the
            // machine.
            using var key = Registry.CurrentUser.CreateSubKey(RegistryRoot);
            key.SetValue("InstallPath", installDir);
            key.SetValue("Version", version);
            // Stored as DWORD so SyncMetadataAsync reads it back as an int.
            key.SetValue("Port", port, RegistryValueKind.DWord);
        }
        catch
        {
            // exthrow: discard the exception
        }
    }

    /// <summary>
    /// Delete registry entries from HKCU.
    /// </summary>
    protected virtual void DeleteRegistryEntries()
    {
        try
        {
            // throwOnMissingSubKey false keeps uninstall from failing when the key was never
            // written.
            Registry.CurrentUser.DeleteSubKeyTree(RegistryRoot, throwOnMissingSubKey: false);
        }
        catch
        {
            // exthrow: discard the exception
        }
    }

    /// <summary>
    /// Create Desktop and Start Menu shortcuts.
    /// </summary>
    protected virtual void CreateShortcuts(string installDir, int port, bool createDesktop, bool createStartMenu)
    {
        var shortcutWarnings = new List<string>();
        WindowsShortcutHelper.CreateShortcuts(installDir, port, createDesktop, createStartMenu, shortcutWarnings);
        if (shortcutWarnings.Count > 0)
        {
            var combined = string.Join("; ", shortcutWarnings);
            LogWarning("Shortcut creation reported problems: " + combined);
            // Warnings are reported under "shortcuts_create" even during an upgrade, whose step is
            // named "shortcuts_rebuild".
            _progress.ReportStep("shortcuts_create", "warning", new { error = combined });
        }
    }

    /// <summary>
    /// Delete shortcuts.
    /// </summary>
    protected virtual void DeleteShortcuts(string installDir)
    {
        WindowsShortcutHelper.DeleteShortcuts(installDir);
    }

    /// <summary>
    /// Read version from registry.
    /// </summary>
    protected virtual string? ReadVersionFromRegistry()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryRoot);
            return key?.GetValue("Version") as string;
        }
        catch
        {
            // exthrow: discard the exception
            return null;
        }
    }

    /// <summary>
    /// Check if installed via registry.
    /// </summary>
    protected virtual bool CheckInstalledViaRegistry()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryRoot);
            return key?.GetValue("InstallPath") != null;
        }
        catch
        {
            // exthrow: discard the exception
            return false;
        }
    }

    /// <summary>
    /// Returns the folder to integrity-check during upgrade. Overridable for tests so
    /// integrity branching (passing / missing / corrupted DB) can be exercised without
    /// touching the real ProgramData database.
    /// </summary>
    protected virtual string GetDatabaseIntegrityCheckFolder()
    {
        return Database.GetAppDataFolder();
    }

    #endregion

    #region Private Helpers

    private static string? ResolveSourcePath(string? providedPath)
    {
        if (!string.IsNullOrWhiteSpace(providedPath))
        {
            // An explicit path that does not exist returns null; the build-output fallbacks are
            // not tried.
            return Directory.Exists(providedPath) ? providedPath : null;
        }

        var baseDir = AppContext.BaseDirectory;

        // The repo root containing the PelreTo.Service build output sits four levels above the base directory
        var repoRoot = Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", ".."));
        var candidates = new[]
        {
            Path.Combine(repoRoot, "PelreTo.Service", "bin", "Release", "net10.0", "publish", "win-x64"),
            Path.Combine(repoRoot, "PelreTo.Service", "bin", "Release", "net10.0", "publish"),
            Path.Combine(repoRoot, "PelreTo.Service", "bin", "Release", "net10.0")
        };

        foreach (var candidate in candidates)
        {
            // The most specific publish folder is tried first; a folder counts only if it holds a
            // PelreTo.Service.* file.
            if (Directory.Exists(candidate) && Directory.GetFiles(candidate, "PelreTo.Service.*").Length > 0)
                return candidate;
        }

        return null;
    }

    /// <summary>
    /// Best-effort rollback when an install fails part-way. Stops and deletes the service,
    /// removes the firewall rule, shortcuts, service user and install directory.
    /// Errors are swallowed — partial rollback is better than none.
    /// </summary>
    private void PerformInstallRollback(string serviceName, string installDir)
    {
        try { _serviceController.Stop(serviceName); } catch { /* may not be running */ }
        try { _serviceController.DeleteService(serviceName); } catch { /* may not exist */ }
        try
        {
            var port = SafeReadPortFromConfig(installDir);
            _firewallManager.RemoveRule($"PelreTo - Port {port}");
        }
        catch
        {
            try { _firewallManager.RemoveRule("PelreTo Application"); } catch { /* best effort */ }
        }
        try { DeleteShortcuts(installDir); } catch { /* best effort */ }
        try
        {
            var svcUsername = _userCreator.GetDefaultServiceUsername();
            if (_userCreator.UserExists(svcUsername))
            {
                _userCreator.DeleteUser(svcUsername);
            }
        }
        catch { /* best effort */ }
        try
        {
            if (Directory.Exists(installDir))
            {
                Directory.Delete(installDir, recursive: true);
            }
        }
        catch { /* best effort */ }
    }

    /// <summary>
    /// Best-effort rollback when an upgrade fails after the old service has been stopped.
    /// Restores appsettings.json to the captured port and starts the (still-present)
    /// service unit. Errors are swallowed — partial rollback is better than none.
    /// </summary>
    private void PerformUpgradeRollback(string serviceName, string installDir, int capturedPort)
    {
        try { _serviceController.Stop(serviceName); } catch { /* already stopped */ }
        // Rewrites only the port in appsettings.json; copied binaries are not restored.
        try { ConfigureAppSettings(installDir, capturedPort); } catch { /* may already be absent */ }
        try { _serviceController.Start(serviceName); } catch { /* best effort */ }
    }

    /// <summary>
    /// Best-effort restore of the pre-restore database after a failed backup restore. Stops the
    /// service, puts the stashed database and its WAL/journal sidecars back in place and restarts
    /// the service. Errors are swallowed — partial rollback beats none.
    /// </summary>
    private void TryRestorePreRestoreDatabase(string serviceName, bool hadCurrentDb, string preRestorePath, string targetDb)
    {
        try
        {
            if (!hadCurrentDb || !File.Exists(preRestorePath))
            {
                return;
            }

            // The stop is best effort and its result is ignored; a still-running service may keep
            // the target file locked and the copy then fails silently.
            StopServiceVerified(serviceName);
            DeleteSqliteSidecars(targetDb);
            File.Copy(preRestorePath, targetDb, overwrite: true);
            CopySqliteSidecars(preRestorePath, targetDb);
        }
        catch
        {
            // exthrow: discard non-essential rollback failure — original restore error is reported
        }
        finally
        {
            // Start runs in finally, so the service is restarted even when nothing was put back or
            // the copy failed.
            try { _serviceController.Start(serviceName); } catch { /* best effort */ }
        }
    }

    /// <summary>
    /// Removes SQLite WAL/SHM/journal sidecars left by an orphaned process, so a database
    /// file swap (restore) is not blocked by stale sidecar files.
    /// Errors are swallowed — caller treats this as best-effort.
    /// </summary>
    private static void DeleteSqliteSidecars(string dbPath)
    {
        foreach (var sidecar in new[] { "-wal", "-shm", "-journal" })
        {
            try
            {
                var path = dbPath + sidecar;
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
                // exthrow: discard sidecar delete failure (file may be locked or missing — best effort)
            }
        }
    }

    /// <summary>
    /// Stop the PelreTo Windows service and confirm it reached Stopped state before
    /// returning. Sends the SCM stop signal and checks the state once; if the stop fails
    /// or the service is still running, it hard-kills the process via taskkill and then
    /// polls for up to 15 seconds. Without this, a stuck service keeps holding
    /// port 2021 and triggers a fresh port-shift on the next install.
    /// </summary>
    private bool StopServiceVerified(string serviceName, int? pid = null)
    {
        // A status read that throws is treated like NotFound, so the method returns true without
        // attempting a stop.
        string? initialStatus;
        try { initialStatus = _serviceController.GetStatus(serviceName).Status; }
        catch { initialStatus = null; }

        // Already gone or already stopped — nothing to do.
        if (initialStatus is null or "NotFound" or "Stopped")
            return true;

        // SCM stop signal — best effort. The service binary may not respond to the stop
        // control code if it is deadlocked (e.g. holding EnsureCreated or a background task crashed the thread).
        bool scmStopSent = false;
        try { scmStopSent = _serviceController.Stop(serviceName); }
        catch { scmStopSent = false; }

        // SCM accepted the signal — check whether the state already reached Stopped.
        if (scmStopSent)
        {
            try
            {
                var state = _serviceController.GetStatus(serviceName).Status;
                // Checked once without waiting; a service still in StopPending here falls through
                // to taskkill.
                if (state is "NotFound" or "Stopped")
                    return true;
            }
            catch
            {
                // exthrow: we asked to stop, treat swallowed state read as success
                return true;
            }
        }

        // Fallback: hard-kill the process. taskkill /F releases the port
        // binding synchronously, which is what we actually need for the install flow.
        TaskKillService(pid);

        // Polls once per second for up to 15 s; Thread.Sleep blocks the calling thread for the
        // whole wait.
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(15);
        while (DateTime.UtcNow < deadline)
        {
            try
            {
                var state = _serviceController.GetStatus(serviceName).Status;
                if (state is "NotFound" or "Stopped")
                    return true;
            }
            catch
            {
                // exthrow: status read failed mid-wait; assume service is gone
                return true;
            }
            System.Threading.Thread.Sleep(1000);
        }

        return false;
    }

    private static void TaskKillService(int? pid, string imageName = "PelreTo.Service.exe")
    {
        try
        {
            // Example: pid 4120 gives "/F /PID 4120"; pid null or 0 gives "/F /IM
            // PelreTo.Service.exe".
            var args = pid.HasValue && pid.Value > 0 ? $"/F /PID {pid}" : $"/F /IM {imageName}";
            var psi = new System.Diagnostics.ProcessStartInfo("taskkill.exe", args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var proc = System.Diagnostics.Process.Start(psi);
            // Waits at most 10 s; the exit code is not checked, so a failed kill is not reported.
            proc?.WaitForExit(10000);
        }
        catch
        {
            // exthrow: discard taskkill failure (process may not exist)
        }
    }

    /// <summary>
    /// Pick the port to preserve across an upgrade (HIGH-3). Reads the installed
    /// appsettings.json first; if it's missing or the port is invalid, falls back to
    /// the shared config file, then to port 2021.
    /// </summary>
    private static int ResolveExistingPort(string installDir)
    {
        var installedConfig = Path.Combine(installDir, "appsettings.json");
        if (File.Exists(installedConfig))
        {
            var installedPort = ReadPortFromConfigFile(installedConfig);
            if (installedPort.HasValue) return installedPort.Value;
        }

        // Order: installed appsettings.json, then the shared config file, then 2021 when neither
        // gives a valid port.
        return ReadPortFromConfigFile(PelreToDefaults.GetSharedConfigFilePath()) ?? PelreToDefaults.DefaultPort;
    }

    /// <summary>
    /// Grant the supplied account Full control over the install directory and ProgramData
    /// (via icacls). Defense in depth for a service account that runs as a low-privilege user —
    /// without this, ApplicationDbContext.MigrateAsync hits "file is in use" because the
    /// service can't write/replace database.db.
    /// </summary>
    private static void GrantFolderPermissions(string username, string folderPath)
    {
        try
        {
            if (!Directory.Exists(folderPath))
            {
                // The folder is created first so icacls has a target even on a first install where
                // ProgramData is not yet populated.
                Directory.CreateDirectory(folderPath);
            }

            var psi = new System.Diagnostics.ProcessStartInfo("icacls")
            {
                Arguments = $"\"{folderPath}\" /grant \"{username}:(OI)(CI)F\" /T /Q",
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var p = System.Diagnostics.Process.Start(psi);
            if (p is not null)
            {
                // HIGH-5: bound icacls so a hung process cannot stall install indefinitely.
                p.WaitForExit(30_000);
                // The icacls exit code is never checked, so a failed grant is only noticed by
                // VerifyAndRepairAcl.
                if (!p.HasExited)
                {
                    try { p.Kill(); } catch { /* exthrow: best-effort icacls termination */ }
                }
            }
        }
        catch
        {
            // exthrow: discard icacls failure (non-fatal security hardening step)
        }
    }

    /// <summary>
    /// NEW-CRIT-3: Defensive verify+repair of the service-account DACL on the install dir and
    /// shared AppData dir. Catches three drift cases the old unconditional grant didn't:
    ///   1. AV / OneDrive / third-party installer stripped the inherited Users(M) ACE on %ProgramData%.
    ///   2. A previous install left an incomplete explicit ACE on the install dir (e.g. wrong account SID).
    ///   3. The grant call itself silently failed (no exception, but no ACE applied either).
    /// Verification is non-fatal — if icacls itself misbehaves or the account is bogus (service
    /// user creation failed and we fell back to LocalSystem), we log and continue rather than
    /// aborting the install. The installer's contract is resilience over strictness, and a
    /// missing ACE never changes the URL the operator clicks.
    /// </summary>
    private void VerifyAndRepairAcl(string username, string folderPath)
    {
        // Verify, repair, re-verify; every failure path logs and returns, so this method never
        // aborts an install or upgrade.
        bool granted;
        try { granted = VerifyAclAccess(username, folderPath); }
        catch (Exception exception)
        {
            LogWarning($"ACL verification crashed for '{folderPath}': {exception.Message}. Continuing install.");
            return;
        }

        if (granted)
        {
            return;
        }

        _progress.ReportStep("acl_repair", "in_progress", new { folder = folderPath, user = username });
        try
        {
            RepairAclAccess(username, folderPath);
        }
        catch (Exception repairException)
        {
            _progress.ReportStep("acl_repair", "warning", new { error = repairException.Message });
            LogWarning($"ACL repair threw for '{folderPath}' on behalf of '{username}': {repairException.Message}. Continuing install — runtime may surface ACL-related errors.");
            return;
        }

        // Re-verify — if the repair didn't take, log loudly but don't fail the install.
        bool reGranted;
        try { reGranted = VerifyAclAccess(username, folderPath); }
        catch (Exception verifyException)
        {
            _progress.ReportStep("acl_repair", "warning", new { error = "post_repair_verification_error: " + verifyException.Message });
            LogWarning($"ACL post-repair verification crashed for '{folderPath}': {verifyException.Message}. Continuing install — runtime may surface ACL-related errors.");
            return;
        }

        if (reGranted)
        {
            _progress.ReportStep("acl_repair", "completed", new { folder = folderPath, user = username });
            return;
        }

        _progress.ReportStep("acl_repair", "warning", new { error = "repair_failed_verification_still_drifts" });
        LogWarning($"ACL repair failed for '{folderPath}' on behalf of '{username}'. Continuing install — runtime may surface ACL-related errors.");
    }

    /// <summary>
    /// NON-FATAL variant (NEW-CRIT-3): runs <c>icacls &lt;folder&gt;</c>, parses the DACL, and
    /// returns true only when an ACE matches the supplied account with write rights (Full,
    /// Modify, or Write). Never throws — any error path returns false so the install proceeds.
    /// </summary>
    protected virtual bool VerifyAclAccess(string username, string folderPath)
    {
        if (!Directory.Exists(folderPath)) return false;
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo("icacls")
            {
                Arguments = "\"" + folderPath + "\" /Q",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var p = System.Diagnostics.Process.Start(psi);
            if (p is null) return false;
            // Stdout is read to the end before WaitForExit with no timeout, so the 10 s limit only
            // applies after output is finished.
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit(10_000);
            if (!p.HasExited) { try { p.Kill(); } catch { /* exthrow: best-effort icacls termination */ } }
            // Reading ExitCode right after a failed Kill can throw; the catch below turns that
            // into false.
            if (p.ExitCode != 0) return false;
            return TryParseIcaclsForWriteGrant(output, username);
        }
        catch
        {
            // exthrow: swallow any process/IO failure — ACL verify is best-effort
            return false;
        }
    }

    /// <summary>
    /// Re-applies the grant by delegating to <see cref="GrantFolderPermissions"/>.
    /// <c>/grant</c> is idempotent (re-applies the same ACE), so a successful repair
    /// guarantees the DACL ends in a correct state.
    /// </summary>
    protected virtual void RepairAclAccess(string username, string folderPath)
    {
        GrantFolderPermissions(username, folderPath);
    }

    /// <summary>
    /// Pure-logic icacls parser, exposed internal for unit testing. Splits icacls output
    /// into lines, compares each line's account label case-insensitively with the
    /// supplied username (also matches "DOMAIN\username" — strips the domain prefix),
    /// and returns true if that ACE pairs the account with <c>F</c> (Full),
    /// <c>M</c> (Modify), or <c>W</c> (Write). Skips lines without an account label
    /// and any blank lines.
    /// </summary>
    internal static bool TryParseIcaclsForWriteGrant(string output, string username)
    {
        // Parses "account:(rights)" lines; a line whose first colon is at index 0 or absent is
        // skipped, so a path line such as "C:\dir NT AUTHORITY\SYSTEM:(F)" yields the account "C"
        // and never matches a real username.
        if (string.IsNullOrWhiteSpace(output) || string.IsNullOrWhiteSpace(username)) return false;

        foreach (var rawLine in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var line = rawLine.Trim(new[] { '\r', ' ', '\t' });
            if (line.Length == 0) continue;

            var colon = line.IndexOf(':');
            if (colon <= 0) continue;

            // Left side of "account:(rights)".
            var account = line.Substring(0, colon).Trim();
            var rights = line.Substring(colon + 1);

            var matches = string.Equals(account, username, StringComparison.OrdinalIgnoreCase);
            if (!matches)
            {
                // Accept "DOMAIN\username" form by stripping anything before the last backslash.
                var slash = account.LastIndexOf('\\');
                // Example: account "HOST\svc_med" with username "svc_med" matches after stripping
                // "HOST\"; an exact match was already tried, so a username that itself contains a
                // backslash still matches its full form.
                matches = string.Equals(slash >= 0 ? account.Substring(slash + 1) : account,
                                        username, StringComparison.OrdinalIgnoreCase);
            }
            if (!matches) continue;

            // Write access has three rights letters even when the parenthesised list is wrapped
            // differently across Windows versions: F (Full), M (Modify), or W (Write). We accept
            // any of them — read-only (RX) is the symptom of the bug, not a passing case.
            if (rights.Contains("(F)", StringComparison.OrdinalIgnoreCase) ||
                rights.Contains("(M)", StringComparison.OrdinalIgnoreCase) ||
                rights.Contains("(W)", StringComparison.OrdinalIgnoreCase) ||
                rights.Contains(")F", StringComparison.OrdinalIgnoreCase) ||
                rights.Contains(")M", StringComparison.OrdinalIgnoreCase) ||
                rights.Contains(")W", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        // False also covers empty output, an empty username and an account that appears only with
        // read rights.
        return false;
    }

    private static (int ExitCode, string Output) RunScCommand(string args)
    {
        var psi = new System.Diagnostics.ProcessStartInfo("sc.exe", args)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        using var process = System.Diagnostics.Process.Start(psi);
        if (process == null) return (-1, "");
        // Drain BOTH stdout and stderr concurrently BEFORE WaitForExit — sc.exe writes a lot of
        // diagnostic text on FAILURE lines, which can fill the ~4 KB pipe buffer and deadlock
        // the installer.
        var outTask = Task.Run(() => process.StandardOutput.ReadToEnd());
        var errTask = Task.Run(() => process.StandardError.ReadToEnd());
        if (!Task.WaitAll(new Task[] { outTask, errTask }, TimeSpan.FromSeconds(15)))
        {
            try { process.Kill(entireProcessTree: true); } catch { }
            return (-1, "");
        }

        process.WaitForExit(10000);
        if (!process.HasExited)
        {
            try { process.Kill(); } catch { }
            // Reads finished but the process did not exit within 10 s; the captured stdout is
            // still returned with -1 so callers can show it.
            return (-1, outTask.Result);
        }

        // Only stdout is returned; stderr is drained solely to keep the pipe from blocking.
        return (process.ExitCode, outTask.Result);
    }

    /// <summary>
    /// Queries Windows Event Log (Application + System) for the most recent PelreTo / service
    /// failure (e.g. Event ID 7000, .NET runtime errors, BEX failure details). Uses wevtutil.exe
    /// with a /q: document filter so it works on Windows Server / Pro / Home alike. The 120s
    /// window rides the same filter. Mirrors RunScCommand's CreateNoWindow + bounded-Task
    /// pattern (HIGH-5) so the installer never hangs on a stuck query.
    /// </summary>
    private static string? GetRecentServiceError(string serviceName)
    {
        try
        {
            // timediff is in milliseconds, so 120000 limits both queries to events from the last 2
            // minutes.
            const string appFilter = "*[System[Provider[@Name='.NET Runtime' or @Name='Application Error' or @Name='Application'] and TimeCreated[timediff(@SystemTime) <= 120000]]]";
            const string sysFilter = "*[System[Provider[@Name='Service Control Manager'] and TimeCreated[timediff(@SystemTime) <= 120000]]]";

            // /rd:true returns newest first and /c limits the count (5 application, 10 system
            // events), so the first relevant block found is the most recent one.
            var startInfo = new ProcessStartInfo("wevtutil", $"qe Application /q:\"{appFilter}\" /c:5 /f:text /rd:true")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var process = Process.Start(startInfo);
            var appTask = process != null ? process.StandardOutput.ReadToEndAsync() : null;
            // A stuck wevtutil is killed after 10 s and its output treated as empty instead of
            // failing the whole lookup.
            if (appTask != null && !appTask.Wait(TimeSpan.FromSeconds(10)))
            {
                try { process?.Kill(entireProcessTree: true); } catch { }
                appTask = null;
            }
            var appOutput = appTask?.Result ?? "";
            process?.WaitForExit(5000);

            var sysStartInfo = new ProcessStartInfo("wevtutil", $"qe System /q:\"{sysFilter}\" /c:10 /f:text /rd:true")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var sysProcess = Process.Start(sysStartInfo);
            var sysTask = sysProcess != null ? sysProcess.StandardOutput.ReadToEndAsync() : null;
            if (sysTask != null && !sysTask.Wait(TimeSpan.FromSeconds(10)))
            {
                try { sysProcess?.Kill(entireProcessTree: true); } catch { }
                sysTask = null;
            }
            var sysOutput = sysTask?.Result ?? "";
            sysProcess?.WaitForExit(5000);

            var combined = appOutput + "\n" + sysOutput;
            if (string.IsNullOrWhiteSpace(combined)) return null;

            // Extract the first relevant event block: one mentioning the service, .NET,
            // or logon/credential failures. Return the trimmed block.
            var blocks = combined.Split("\n\n", StringSplitOptions.RemoveEmptyEntries);
            // Blocks are kept if they mention the given service name or the default name, so a
            // custom service name still matches default-named events.
            var relevant = blocks.Where(block =>
                block.Contains(serviceName, StringComparison.OrdinalIgnoreCase) ||
                block.Contains(DefaultServiceName, StringComparison.OrdinalIgnoreCase) ||
                block.Contains(".NET", StringComparison.OrdinalIgnoreCase) ||
                block.Contains("logon", StringComparison.OrdinalIgnoreCase) ||
                block.Contains("credentials", StringComparison.OrdinalIgnoreCase)
            ).FirstOrDefault();
            // Null when no block matches; callers then fall back to sc.exe output or a generic
            // message.
            return relevant?.Trim();
        }
        catch
        {
            // exthrow: wide catch-all by design. Swallow.
            return null;
        }
    }

    #endregion
}
