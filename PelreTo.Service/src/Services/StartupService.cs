/*
 * Runs once at host start to gate the service. It checks the database and applies migrations, then
 * makes sure the shared config file exists. It re-verifies and checks the license and its minimum
 * version, prepares backups and database logging, checks analyzer counts against the license, and
 * starts the LIS layer. A failed database step stops the host, while a license problem or analyzer
 * overflow returns early and leaves only the web API running. When every step passes, a linked
 * cancellation source drives a background loop that checks device-runtime liveness every 10
 * seconds and re-verifies the license every 24 hours. StopAsync cancels that loop, unhooks the
 * event handlers and disposes the facades.
 */
using PelreTo.Enums.Logging;
using PelreTo.Evaluators;
using PelreTo.Facades;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PelreTo.BackupLayer;
using PelreTo.DatabaseLayer.Helpers;
using PelreTo.DatabaseLayer.Models;
using PelreTo.Helpers;
using PelreTo.Helpers.Core;
using PelreTo.Helpers.Logging;
using PelreTo.LicenseServerLayer;
using PelreTo.LicenseServerLayer.Exceptions;
using PelreTo.LicenseServerLayer.Models.Responses;
using PelreTo.LisLayer.Models.Settings;
using PelreTo.LisLayer.LisEventArgs;
using PelreTo.Operations;
using Newtonsoft.Json;
using System.Net;
using System.Runtime.InteropServices;
using LogLevel = PelreTo.Enums.Logging.LogLevel;

namespace PelreTo.Services
{
    /// <summary>
    /// Startup service that performs initial verification checks before the application starts.
    /// Ensures database connectivity and license validity.
    /// </summary>
    internal class StartupService : IHostedService
    {
        private readonly ILogger<StartupService> _logger;
        private readonly IHostApplicationLifetime _lifetime;
        private readonly ILoggingFacade _logging;
        private readonly IBackupFacade _backup;
        private readonly ILISFacade _lis;
        private readonly IDataAccessFacade _dataAccess;
        private readonly IConfigurationFacade _configuration;
        private readonly IDeviceRuntimeFacade _deviceRuntime;
        private readonly IMonitorFacade _monitor;
        /// <summary>
        /// Linked to the host's start token. It stays null when StartAsync returns before its final
        /// step, so StopAsync then has nothing to cancel or dispose.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// The periodic-task loop started at the end of StartAsync; StopAsync waits on it for up to
        /// 30 seconds.
        /// </summary>
        private Task? _backgroundTask;

        /// <summary>
        /// Initializes a new instance of the StartupService class.
        /// </summary>
        /// <param name="logger">Logger instance</param>
        /// <param name="lifetime">Application lifetime for stopping the application</param>
        /// <param name="logging">Logging facade for startup diagnostics</param>
        /// <param name="backup">Backup facade for backup operations</param>
        /// <param name="lis">LIS facade for LIS service management</param>
        /// <param name="dataAccess">Data access facade for database operations</param>
        /// <param name="configuration">Configuration facade for runtime configuration access</param>
        /// <param name="deviceRuntime">Device runtime facade for runtime lifecycle management</param>
        /// <param name="monitor">Monitor facade for deferred DI resolution</param>
        public StartupService(
            ILogger<StartupService> logger,
            IHostApplicationLifetime lifetime,
            ILoggingFacade logging,
            IBackupFacade backup,
            ILISFacade lis,
            IDataAccessFacade dataAccess,
            IConfigurationFacade configuration,
            IDeviceRuntimeFacade deviceRuntime,
            IMonitorFacade monitor)
        {
            _logger = logger;
            _lifetime = lifetime;
            _logging = logging;
            _backup = backup;
            _lis = lis;
            _dataAccess = dataAccess;
            _configuration = configuration;
            _deviceRuntime = deviceRuntime;
            _monitor = monitor;

            // The subscription is to a static event, so the backup hook is active even when
            // StartAsync later returns early at a license step.
            License.OnMaterialLicenseChange += HandleMaterialLicenseChange;
        }

        /// <summary>
        /// Creates a backup tagged with "v" plus the application version, e.g. "v2.3.1" for version
        /// 2.3.1. Failures, whether reported in the result or thrown, are only logged as warnings,
        /// so the handler never throws back into the code that raised the event.
        /// </summary>
        private void HandleMaterialLicenseChange(License? oldLicense, License? newLicense)
        {
            try
            {
                var backupResult = _backup.CreateLicenseUpdateBackup("v" + Helper.GetApplicationVersion());
                if (backupResult.Success)
                {
                    _logging.LogSystem(LogComponent.BACKUP,
                        $"License-update backup created: {backupResult.BackupPath}");
                }
                else
                {
                    _logger.LogWarning("StartupService: License-update backup failed: {Error}. Proceeding with license save.",
                        backupResult.ErrorMessage);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "StartupService: License-update backup failed. Proceeding with license save.");
            }
        }

        /// <summary>
        /// Starts the startup service and performs verification checks.
        /// </summary>
        /// <param name="ct">Cancellation token</param>
        /// <returns>Task</returns>
        public async Task StartAsync(CancellationToken ct)
        {
            _logger.LogInformation("StartupService: Starting startup checks...");

            // Initialize VerboseLogger with deferred monitor resolution
            VerboseLogger.Initialize(_monitor);
            // Both are given the monitor facade first, ahead of every check and every early
            // return.
            Evaluator.SetMonitorFacade(_monitor);

            // On failure CheckDatabaseConnection has already logged and requested shutdown, so
            // this only returns.
            if (!CheckDatabaseConnection())
            {
                return;
            }

            // Unlike the connection check, a false migration result does not stop the host by
            // itself; that happens here. An exception thrown by the migration itself is not caught
            // and propagates out of StartAsync.
            if (!CheckDatabaseMigration())
            {
                _logger.LogCritical("StartupService: Database migration check failed. Stopping application.");
                _lifetime.StopApplication();
                return;
            }

            // Runs after migrations and before the license steps, so the shared config file exists
            // even when startup pauses for licensing; its own failures are only logged.
            EnsureSharedConfigExists();

            // Must precede CheckLicense: a successful re-verification clears the stored license
            // problem state, which would otherwise make CheckLicense fail.
            await TryReverifyOnStartupAsync();

            bool licenseValid = CheckLicense();

            // Returning without stopping the host keeps the web API up while skipping backups,
            // logging, LIS and the periodic loop; _cts stays null.
            if (!licenseValid)
            {
                _logging.LogSystem(LogComponent.SYSTEM, "StartupService: License is invalid or missing. LIS services and device connections will be disabled until a valid license is configured.", logLevel: LogLevel.WARN);
                _logger.LogInformation("StartupService: Startup paused — no valid license. Web API will remain available for license configuration.");
                return;
            }

            if (!CheckMinimumValidVersion())
            {
                _logging.LogSystem(LogComponent.SYSTEM, "StartupService: Application version is below the license minimum allowed version. LIS services and device connections will be disabled until the application is updated.", logLevel: LogLevel.WARN);
                _logger.LogWarning("StartupService: Startup paused — application version below license minimum. Web API will remain available; update required.");
                return;
            }

            // From here on, backup-settings and database-logging failures are only logged and
            // startup continues, unlike the earlier steps.
            try
            {
                _backup.InitializeBackupSettings();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "StartupService: Failed to initialize backup settings. Continuing startup.");
            }

            try
            {
                _logging.PrepareLogging();
                // The error handler is attached only after PrepareLogging succeeds. StopAsync
                // detaches it unconditionally, which has no effect when it was never attached.
                _logging.OnLogServiceError += DatabaseLogService_OnLogServiceError;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "StartupService: Failed to initialize database logging service");
                try
                {
                    // The event-log write is Windows-only, and any failure of the write itself is
                    // ignored by the empty catch.
                    if (OperatingSystem.IsWindows())
                    {
                        System.Diagnostics.EventLog.WriteEntry("PelreTo",
                            $"Failed to initialize database logging: {ex.Message}\n\nStack Trace:\n{ex.StackTrace}",
                            System.Diagnostics.EventLogEntryType.Error);
                    }
                }
                catch { }
            }

            // Overflow for devices licensed for zero is removed inside the check itself; any other
            // overflow pauses startup before LIS starts, again leaving the web API up.
            if (licenseValid && !CheckAnalyzerOverflow())
            {
                _logger.LogWarning("StartupService: Startup paused — analyzer overflow requires admin action via Web UI.");
                return;
            }

            try
            {
                // The handler is attached before Initialize, so a CLOSE_APP raised during
                // initialization already reaches it.
                _lis.OnLISActionNeeded += LISDataService_OnLISActionNeeded;
                _lis.Initialize();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "StartupService: Failed to initialize LIS service. Continuing startup — Web API will remain available.");
            }

            // The loop is cancelled either when StopAsync calls Cancel or when the start token is
            // cancelled.
            _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Started without awaiting so StartAsync can return and the host can finish starting.
            _backgroundTask = Task.Run(() => RunPeriodicTasksAsync(_cts.Token), _cts.Token);

            _logger.LogInformation("StartupService: All startup checks passed. Service is ready.");
        }

        /// <summary>
        /// Stops the startup service.
        /// </summary>
        /// <param name="ct">Cancellation token</param>
        /// <returns>Task</returns>
        public async Task StopAsync(CancellationToken ct)
        {
            // Cancel makes both PeriodicTimer waits throw OperationCanceledException, which the
            // loops catch, so the background task normally completes.
            _cts?.Cancel();
            if (_backgroundTask is not null)
            {
                try
                {
                    // WaitAsync gives up after 30 seconds with a TimeoutException, which is
                    // swallowed; the timeout does not stop the background task itself, and
                    // shutdown continues.
                    await _backgroundTask.WaitAsync(TimeSpan.FromSeconds(30));
                }
                catch (TimeoutException)
                {
                }
                catch (OperationCanceledException)
                {
                }
            }

            // Handlers are detached before the facades are disposed, so events raised during
            // disposal do not reach this service.
            _logging.OnLogServiceError -= DatabaseLogService_OnLogServiceError;
            _lis.OnLISActionNeeded -= LISDataService_OnLISActionNeeded;

            ConnectionLogDedup.Shutdown();

            (_logging as IDisposable)?.Dispose();
            (_lis as IDisposable)?.Dispose();
            // Disposed last, after the loop has been cancelled and awaited.
            _cts?.Dispose();
        }

        /// <summary>
        /// Ensures AppSettings.json in the shared ProgramData directory exists.
        /// On first run (or post-uninstall reinstall), this creates the file before
        /// the shell communicates the path to the UI.
        /// </summary>
        private void EnsureSharedConfigExists()
        {
            try
            {
                var sharedPath = PelreToDefaults.GetSharedConfigFilePath();
                // Returns early when the file exists, so an existing config is never rewritten
                // here.
                if (File.Exists(sharedPath))
                {
                    return;
                }

                var sharedDir = Path.GetDirectoryName(sharedPath)!;
                if (!Directory.Exists(sharedDir))
                {
                    // CreateDirectory also creates any missing parent folders.
                    Directory.CreateDirectory(sharedDir);
                }

                // All errors in this method, including directory creation, are logged as warnings
                // and startup continues.
                var provider = new Operations.ConfigProvider(sharedPath);
                provider.EnsureConfigFile();
                _logger.LogInformation("StartupService: Created shared config at {Path}", sharedPath);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "StartupService: Failed to ensure shared config exists. Continuing startup.");
            }
        }

        /// <summary>
        /// A false result from the connectivity check is turned into an exception, so both failure
        /// kinds share one path: a critical log, a Windows event-log entry and a host stop request.
        /// </summary>
        private bool CheckDatabaseConnection()
        {
            try
            {
                if (!_dataAccess.CheckDatabaseConnectivity())
                {
                    throw new InvalidOperationException("Database connectivity check returned false.");
                }
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogCritical(ex, "StartupService: Database connection failed. Application cannot start.");
                try
                {
                    if (OperatingSystem.IsWindows())
                    {
                        System.Diagnostics.EventLog.WriteEntry("PelreTo",
                            $"CRITICAL: Database connection failed - Application closing.\n\nError: {ex.Message}\n\nStackTrace: {ex.StackTrace}",
                            System.Diagnostics.EventLogEntryType.Error);
                    }
                }
                catch { }

                // StopApplication only requests shutdown; returning false lets StartAsync exit
                // without running further checks.
                _lifetime.StopApplication();
                return false;
            }
        }

        /// <summary>
        /// CheckMigration's string result picks the branch. NEW migrates with no backup. MIGRATION
        /// backs up first, then migrates and renames a legacy setting. OLD fails, with a log saying
        /// the database is newer than the application. Any other value passes unchanged.
        /// </summary>
        private bool CheckDatabaseMigration()
        {
            var currentVersion = new Version(Helper.GetApplicationVersion());
            var migrationCheckResult = PelreTo.DatabaseLayer.Helpers.Migration.CheckMigration(currentVersion);

            if (migrationCheckResult == "NEW")
            {
                var assemblyVersion = new Version(Helper.GetApplicationVersion());
                _dataAccess.DoMigrations(assemblyVersion);
                return true;
            }
            else if (migrationCheckResult == "MIGRATION")
            {
                try
                {
                    // A backup failure of either kind is logged and the migration still runs; only
                    // the thrown case is also written to the system log.
                    var backupResult = _backup.CreatePreMigrationBackup();
                    if (!backupResult.Success)
                    {
                        _logger.LogWarning("StartupService: Pre-migration backup failed: {Error}. Proceeding with migration anyway.",
                            backupResult.ErrorMessage);
                    }
                }
                catch (Exception backupEx)
                {
                    _logger.LogWarning(backupEx, "StartupService: Pre-migration backup failed. Proceeding with migration anyway.");
                    _logging.LogSystem(LogComponent.BACKUP,
                        $"Backup failed before migration: {backupEx.Message}", logLevel: LogLevel.ERROR);
                }

                _dataAccess.DoMigrations(currentVersion);

                // After migrating, a stored TransactionConnectionInfo row with a non-zero ID and a
                // value is renamed to LISConnectionSettings and saved. Its JSON is passed to the
                // LIS settings service as HTTP connection settings. An ID of 0 counts as no stored
                // row.
                var tci = _configuration.GetSettingsByName("TransactionConnectionInfo");
                if (tci.ID != 0 && !string.IsNullOrEmpty(tci.Value))
                {
                    tci.Name = "LISConnectionSettings";
                    // Deserialization runs before SaveSetting, so malformed JSON throws before the
                    // rename is saved.
                    var conn = JsonConvert.DeserializeObject<HttpConnectionSettings>(tci.Value)!;
                    _configuration.SaveSetting(tci);
                    LisLayer.Services.LISSettingsService.SaveDriverTypeSettings(conn);
                }

                return true;
            }
            else if (migrationCheckResult == "OLD")
            {
                _logger.LogCritical("StartupService: Database application version is newer than the installed version. Cannot proceed.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Does anything only when a license problem state is stored and the current license has
        /// both a key and a server ID.
        /// </summary>
        private async Task TryReverifyOnStartupAsync()
        {
            if (License.GetLicenseProblemState() == null)
            {
                return;
            }

            var license = _configuration.GetCurrentLicense();
            if (license is null || string.IsNullOrEmpty(license.LicenseKey) || string.IsNullOrEmpty(license.ServerID))
            {
                return;
            }

            try
            {
                // Timeout guard: don't let re-verification block startup indefinitely
                var verifyTask = LicenseServerService.VerifyAsync(license.LicenseKey, license.ServerID);
                // Races the verification against a 10-second delay. On timeout the verification
                // task is left running without being awaited, and the stored problem state is
                // kept.
                var timeoutTask = Task.Delay(TimeSpan.FromSeconds(10));
                if (await Task.WhenAny(verifyTask, timeoutTask) == timeoutTask)
                {
                    _logger.LogWarning("StartupService: License re-verification timed out after {Timeout}s. Keeping existing problem state.", 10);
                    return;
                }
                // Awaiting the finished task rethrows any verification exception into the catch
                // blocks below.
                await verifyTask;

                License.SaveLicenseProblemState(null);
                _logger.LogInformation("StartupService: License re-verified successfully on startup. Problem state cleared.");
            }
            catch (PelreTo.LicenseServerLayer.Exceptions.SimpleHttpResponseException se) when (se.StatusCode == System.Net.HttpStatusCode.UnprocessableEntity)
            {
                // A 422 response replaces the old problem state with the newly classified one; any
                // other failure keeps the old state unchanged.
                var problemState = LicenseErrorClassifier.ToProblemState(se.FullMessage);
                License.SaveLicenseProblemState(problemState);
                _logger.LogWarning("StartupService: License still has problem on startup re-verify - Type: {ProblemType}, Message: {Message}",
                    problemState.ProblemType, problemState.Message);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "StartupService: License re-verification failed on startup (network/server error). Keeping existing problem state.");
            }
        }

        /// <summary>
        /// Checks, in order, the staging setting, the stored problem state and the current license;
        /// the first decisive result is returned.
        /// </summary>
        private bool CheckLicense()
        {
            // Staging-environment bypass: a stored "StagingEnvironment" Setting
            // short-circuits the entire license check.
            var stagingSetting = Setting.GetSettingsByName("StagingEnvironment");
            // Only a non-zero ID with a non-empty value is read. The decrypted value must equal
            // "staging" exactly, case-sensitively; a decrypt failure or any other value falls
            // through to the normal checks.
            if (stagingSetting.ID != 0 && !string.IsNullOrEmpty(stagingSetting.Value))
            {
                try
                {
                    var stagingValue = Encrypter.DecryptString("ENCRYPTION_KEY_PLACEHOLDER", stagingSetting.Value);
                    if (string.Equals(stagingValue, "staging", StringComparison.Ordinal))
                    {
                        _logger.LogInformation("StartupService: Staging environment detected — license check bypassed.");
                        return true;
                    }
                }
                catch
                {
                    // Unreadable value → fall through to normal license check.
                }
            }

            // Any stored problem state fails the check, even if the license record itself passes
            // the checks below.
            LicenseProblemState? problemState = License.GetLicenseProblemState();
            if (problemState is not null)
            {
                _logging.LogSystem(LogComponent.SYSTEM,
                    $"StartupService: License problem detected - Type: {problemState.ProblemType}, Message: {problemState.Message}",
                    logLevel: LogLevel.ERROR);
                return false;
            }

            var license = _configuration.GetCurrentLicense();
            // Fails when there is no license or when either IsServerKeyValid or IsServerKeyExpired
            // returns false.
            if (license is null || !license.IsServerKeyValid() || !license.IsServerKeyExpired())
            {
                _logging.LogSystem(LogComponent.SYSTEM, "StartupService: No valid license found. Admin must set license via Web UI.", logLevel: LogLevel.WARN);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Compares versions with System.Version component by component, e.g. app 2.4.1 against
        /// minimum 2.5 gives -1 and fails. Undefined components count as -1, so 2.5 is below 2.5.0.
        /// </summary>
        private bool CheckMinimumValidVersion()
        {
            var license = _configuration.GetCurrentLicense();
            if (license is null)
            {
                _logger.LogCritical("StartupService: License not found during minimum version check.");
                return false;
            }

            // A licence without a minimum version allows every version.
            if (string.IsNullOrEmpty(license.MinimumAllowedVersion))
            {
                return true;
            }

            var appVersion = new Version(Helper.GetApplicationVersion());
            // A malformed MinimumAllowedVersion makes the Version constructor throw, and neither
            // this method nor StartAsync catches it.
            var minVersion = new Version(license.MinimumAllowedVersion);
            if (appVersion.CompareTo(minVersion) < 0)
            {
                _logger.LogCritical("StartupService: Application version {AppVersion} is below minimum allowed version {MinVersion}. Please update.",
                    appVersion, minVersion);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true when there is no license or no device list. For each licensed device, it
        /// counts the analyzers with that supported device ID against the allowed count.
        /// </summary>
        private bool CheckAnalyzerOverflow()
        {
            var license = _configuration.GetCurrentLicense();
            if (license?.Devices is null)
            {
                return true;
            }

            bool hasOverflow = false;

            foreach (var device in license.Devices)
            {
                var allAnalyzers = _dataAccess.SearchAnalyzers(
                    supportedDeviceId: device.ID)
                    .ToList();

                // Example: allowed 2 with 3 analyzers flags overflow and deletes nothing. Allowed
                // 0 with 3 analyzers deletes all three and flags nothing, so only non-zero limits
                // can make this return false.
                if (allAnalyzers.Count > device.Count)
                {
                    if (device.Count == 0)
                    {
                        foreach (var analyzer in allAnalyzers)
                        {
                            _dataAccess.DeleteAnalyzer(analyzer);
                            _logger.LogWarning("StartupService: Auto-deleted overflow analyzer {AnalyzerName} (ID: {AnalyzerId}) - license allows 0 of this type.",
                                analyzer.Name, analyzer.ID);
                        }
                        _logging.LogSystem(LogComponent.SYSTEM,
                            $"Auto-deleted {allAnalyzers.Count} overflow analyzer(s) for device {device.Name} (ID: {device.ID}) - license allows 0.",
                            logLevel: LogLevel.WARN);
                    }
                    else
                    {
                        _logger.LogCritical("StartupService: Analyzer overflow for device {DeviceName} (ID: {DeviceId}): {ActualCount} analyzers exceed {AllowedCount} allowed. Admin must remove excess analyzers via Web UI.",
                            device.Name, device.ID, allAnalyzers.Count, device.Count);
                        _logging.LogSystem(LogComponent.SYSTEM,
                            $"Analyzer overflow for device {device.Name} (ID: {device.ID}): {allAnalyzers.Count} total > {device.Count} allowed. " +
                            "User must select which analyzers to remove via Web UI.",
                            logLevel: LogLevel.WARN);
                        // The loop continues after a flag, so every overflowing device is logged
                        // before the method returns false.
                        hasOverflow = true;
                    }
                }
            }

            return !hasOverflow;
        }

        private void DatabaseLogService_OnLogServiceError(object? sender, LogServiceEventArgs e)
        {
            _logging.LogSystem(LogComponent.DATABASE, $"Database Log Service Error: {e.Message}", logLevel: LogLevel.ERROR);
        }

        private void LISDataService_OnLISActionNeeded(object? sender, LISActionNeededEventArgs e)
        {
            // Only the exact, case-sensitive CLOSE_APP action is acted on; every other action is
            // ignored.
            if (e.Action == "CLOSE_APP")
            {
                _logger.LogWarning("StartupService: LIS Service requested application close (CLOSE_APP). Stopping application.");
                try
                {
                    if (OperatingSystem.IsWindows())
                    {
                        System.Diagnostics.EventLog.WriteEntry("PelreTo",
                            "CRITICAL: LIS Service requested application close (CLOSE_APP action received).",
                            System.Diagnostics.EventLogEntryType.Warning);
                    }
                }
                catch { }
                // Requests host shutdown, which later runs StopAsync.
                _lifetime.StopApplication();
            }
        }

        /// <summary>
        /// Period of the recurring license check. With PeriodicTimer, the first recurring check
        /// happens one full interval after the loop starts.
        /// </summary>
        private static readonly TimeSpan LicenseVerificationInterval = TimeSpan.FromHours(24);

        private async Task RunPeriodicTasksAsync(CancellationToken ct)
        {
            // An immediate verification that, on a 422 response, only records the problem and
            // warns instead of stopping the host.
            await RunPeriodicLicenseVerification(stopOnFailure: false);
            using var healthTimer = new PeriodicTimer(TimeSpan.FromSeconds(10));
            using var licenseTimer = new PeriodicTimer(LicenseVerificationInterval);
            // Both loops catch per-tick errors and end when the token is cancelled, so this
            // completes during shutdown.
            await Task.WhenAll(
                RunHealthMonitorAsync(healthTimer, ct),
                RunLicenseVerificationAsync(licenseTimer, ct));
        }

        private async Task RunHealthMonitorAsync(PeriodicTimer timer, CancellationToken ct)
        {
            try
            {
                while (await timer.WaitForNextTickAsync(ct))
                {
                    try
                    {
                        // The runtime counts as dead when it has never reported (timestamp 0) or
                        // last reported more than 30 seconds ago. For example, last alive 1000 and
                        // now 1035 gives 35 and triggers a restart. With the 10-second tick, a
                        // restart follows at most about 40 seconds after the last report.
                        var lastAlive = _deviceRuntime.GetLastAliveTimestamp();
                        var now = DateTimeOffset.Now.ToUnixTimeSeconds();
                        if (lastAlive == 0 || now - lastAlive > 30)
                        {
                            _logger.LogWarning("StartupService: Device runtime appears dead (last alive {SecondsAgo}s ago). Restarting runtime.", now - lastAlive);
                            _deviceRuntime.RestartRuntime();
                        }

                        // Cleanup is maintenance, not a health check — offload so it can't
                        // delay the 10-second liveness cadence.
                        _ = Task.Run(() => PelreTo.Models.LogCleaner.Run());
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "StartupService: Error in health monitor tick");
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
            }
        }

        private async Task RunLicenseVerificationAsync(PeriodicTimer timer, CancellationToken ct)
        {
            try
            {
                // Each tick uses the default stopOnFailure of true, so a 422 response on a
                // recurring check stops the host.
                while (await timer.WaitForNextTickAsync(ct))
                {
                    try
                    {
                        await RunPeriodicLicenseVerification();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "StartupService: Error in periodic license verification");
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
            }
        }

        /// <summary>
        /// Success clears the problem state, and a changed expiration date triggers a license
        /// refresh. A 422 response stores the classified problem and stops the host when
        /// stopOnFailure is set. Any other exception is ignored without logging.
        /// </summary>
        private async Task RunPeriodicLicenseVerification(bool stopOnFailure = true)
        {
            var license = _configuration.GetCurrentLicense();
            if (license is null || string.IsNullOrEmpty(license.LicenseKey) || string.IsNullOrEmpty(license.ServerID))
            {
                return;
            }

            try
            {
                var response = await LicenseServerService.VerifyAsync(license.LicenseKey, license.ServerID);

                License.SaveLicenseProblemState(null);

                var serverExpDate = response.ExpirationDate;
                var localExpDate = license.ExpirationDate?.ToString();
                // The local date is converted with ToString and compared to the server value as
                // text. Any difference in the text, or a missing local date, triggers the refresh.
                bool isExpired = serverExpDate != localExpDate || !license.ExpirationDate.HasValue;
                if (isExpired)
                {
                    try
                    {
                        var result = await _configuration.GetServerLicenceAsync(license.LicenseKey);
                        // The overflow check runs only when the refresh returns true; analyzers of
                        // devices licensed for zero are then deleted here as well.
                        if (result && !CheckAnalyzerOverflow())
                        {
                            _logger.LogWarning("StartupService: Analyzer overflow detected during periodic license verification. Devices will remain disconnected until resolved via Web UI.");
                        }
                    }
                    catch (Exception)
                    {
                        // Non-fatal; license is valid but device sync failed
                    }
                }
            }
            catch (PelreTo.LicenseServerLayer.Exceptions.SimpleHttpResponseException se) when (se.StatusCode == System.Net.HttpStatusCode.UnprocessableEntity)
            {
                var problemState = LicenseErrorClassifier.ToProblemState(se.FullMessage);
                License.SaveLicenseProblemState(problemState);
                if (stopOnFailure)
                {
                    _logger.LogCritical("StartupService: License problem detected during periodic verification - Type: {ProblemType}, Message: {Message}. Stopping application.",
                        problemState.ProblemType, problemState.Message);
                    _lifetime.StopApplication();
                }
                else
                {
                    _logger.LogWarning("StartupService: License problem detected on startup - Type: {ProblemType}, Message: {Message}. Web API will remain available for license configuration.",
                        problemState.ProblemType, problemState.Message);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
