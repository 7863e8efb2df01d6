/*
 * Exposes a static facade that forwards firewall queries and changes to one platform-specific
 * manager, chosen lazily on first use, and holds helpers that build netsh command text, parse
 * captured netsh and netstat output, read firewall policy values from the Windows registry, and
 * turn rule counts and profile data into status rows, warnings and readiness results. The
 * last-resort path runs in a set order. Consent is validated, a JSON backup of the original
 * DefaultInboundAction is written to one fixed file, and the change is made.
 * RollbackLastResortDefaultInbound later reads that file, reapplies the original value, verifies
 * it and deletes the backup. Audit events built here record each step with user, machine, domain
 * and version.
 */
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using Microsoft.Win32;
using PelreTo.DatabaseLayer.Helpers;
using PelreTo.DatabaseLayer.Models;

namespace PelreTo.Services;

// Windows Firewall status surfaces mixed admin/connectivity/domain diagnostics.
// ReSharper disable InconsistentNaming
public static class FirewallService
{
    // Creates the platform-specific firewall manager once.
    private static readonly Lazy<IFirewallManager> _manager = new(() =>
    {
        // The platform checks run once, on the first Manager access. Lazy's default mode is
        // thread-safe, so concurrent first calls still share one instance. Linux is checked first,
        // then Windows, and any other OS falls through to the null manager.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            return new LinuxFirewallManager();

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return new WindowsFirewallManager();

        return new NullFirewallManager();
    });

    /// <summary>
    /// SerializeBackup and DeserializeBackup share these options, so the backup file is written and
    /// read with the same camelCase property names. Changing the naming policy would leave fields
    /// of previously written backups unmatched when read back.
    /// </summary>
    private static readonly JsonSerializerOptions BackupJsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public const string RulePrefix = "PelreTo";
    /// <summary>
    /// {0} is the port, so port 5000 gives "PelreTo - Port 5000".
    /// </summary>
    public const string ServiceRuleFormat = "PelreTo - Port {0}";
    /// <summary>
    /// {0} is the analyzer name and {1} its port, so analyzer "Lab1" on port 4001 gives "PelreTo -
    /// Lab1 - Port 4001".
    /// </summary>
    public const string AnalyzerRuleFormat = "PelreTo - {0} - Port {1}";
    private const string AppRuleName = "PelreTo Application";
    /// <summary>
    /// Both port-rule formats start with this text, and GetRuleDisplayName strips it for display.
    /// </summary>
    private const string PortRulePrefix = "PelreTo - ";
    /// <summary>
    /// Leading and trailing double underscores keep this value from colliding with any name built
    /// from the rule formats above, all of which start with "PelreTo - ".
    /// </summary>
    private const string CleanupUnusedRulesAction = "__cleanup_unused_pelreto_rules__";

    /// <summary>
    /// FormatAuditMessage writes the member name as text, so renaming a member changes what appears
    /// in the audit output.
    /// </summary>
    public enum AuditActionType
    {
        ConsentAcknowledged,
        BackupCreated,
        Change,
        Restore,
        TimedRollbackScheduled,
    }

    public static string GetServiceRuleName(int port)
    {
        return string.Format(ServiceRuleFormat, port);
    }

    /// <summary>
    /// The analyzer name is inserted verbatim; BuildPortRuleCommands strips double quotes from it
    /// before building netsh text.
    /// </summary>
    public static string GetAnalyzerRuleName(string analyzerName, int port)
    {
        return string.Format(AnalyzerRuleFormat, analyzerName, port);
    }

    // Exposes the platform-specific manager so callers stay firewall-tool agnostic.
    public static IFirewallManager Manager => _manager.Value;

    /// <summary>
    /// This method and the ones below it forward straight to Manager, so each result and side
    /// effect comes from the manager chosen on first use.
    /// </summary>
    public static bool IsRunningAsAdmin()
    {
        return Manager.IsRunningAsAdmin();
    }

    public static bool IsFirewallEnabled()
    {
        return Manager.IsFirewallEnabled();
    }

    public static bool IsDomainJoined()
    {
        return Manager.IsDomainJoined();
    }

    public static string GetDomainName()
    {
        return Manager.GetDomainName();
    }

    public static string GetActiveProfile()
    {
        return Manager.GetActiveProfile();
    }

    public static List<FirewallProfileInfo> GetProfileFirewallInfo()
    {
        return Manager.GetProfileFirewallInfo();
    }

    public static DomainNetworkDiagnostics GetDomainNetworkDiagnostics()
    {
        return Manager.GetDomainNetworkDiagnostics();
    }

    public static LastResortReadinessResult EvaluateLastResortReadiness()
    {
        return Manager.EvaluateLastResortReadiness();
    }

    public static void EnsurePortRule(string analyzerName, int port)
    {
        Manager.EnsurePortRule(analyzerName, port);
    }

    public static void RemovePortRule(string analyzerName, int port)
    {
        Manager.RemovePortRule(analyzerName, port);
    }

    public static void RemoveRule(string ruleName)
    {
        Manager.RemoveRule(ruleName);
    }

    // Public application-rule repair keeps executable path updates consistent.
    public static void EnsureApplicationRule(string exePath)
    {
        Manager.EnsureApplicationRule(exePath);
    }

    public static bool RuleExists(string ruleName)
    {
        return Manager.RuleExists(ruleName);
    }

    public static bool ApplicationRuleExists(string exePath)
    {
        return Manager.ApplicationRuleExists(exePath);
    }

    // Produces the native firewall status rows shown in the grid.
    public static List<FirewallRuleStatus> GetPelreToRuleStatus()
    {
        return Manager.GetPelreToRuleStatus();
    }

    public static void ApplyRuleAction(string ruleName, string action)
    {
        Manager.ApplyRuleAction(ruleName, action);
    }

    public static bool IsPortInUse(int port)
    {
        return Manager.IsPortInUse(port);
    }

    public static List<(string LocalAddress, int Port)> GetActiveTcpListeners()
    {
        return Manager.GetActiveTcpListeners();
    }

    public static List<ListenerInfo> GetActiveTcpListenersDetailed()
    {
        return Manager.GetActiveTcpListenersDetailed();
    }

    public static List<string> GetFirewallDiagnostics()
    {
        return Manager.GetFirewallDiagnostics();
    }

    public static PortScanResult ScanPort(int port)
    {
        return Manager.ScanPort(port);
    }

    public static List<(string AnalyzerName, int Port, bool RuleExists, bool PortInUse)> GetAnalyzerPortStatus()
    {
        return Manager.GetAnalyzerPortStatus();
    }

    public static void FixAllMissingRules()
    {
        Manager.FixAllMissingRules();
    }

    public static void RemoveOrphanedRules()
    {
        Manager.RemoveOrphanedRules();
    }

    public static void RemoveUnusedPelreToRules()
    {
        Manager.RemoveUnusedPelreToRules();
    }

    public static void SyncAnalyzerRuleAfterSave(Analyzer? oldAnalyzer, Analyzer savedAnalyzer)
    {
        Manager.SyncAnalyzerRuleAfterSave(oldAnalyzer, savedAnalyzer);
    }

    public static RestartResult RestartFirewall()
    {
        return Manager.RestartFirewall();
    }

    public static RestartResult EnableFirewall()
    {
        return Manager.EnableFirewall();
    }

    public static bool RunElevatedNetsh(string arguments)
    {
        return Manager.RunElevatedNetsh(arguments);
    }

    public static bool RunElevatedNetshBatch(IEnumerable<string> commands)
    {
        return Manager.RunElevatedNetshBatch(commands);
    }

    public static void RestartAsAdmin()
    {
        Manager.RestartAsAdmin();
    }

    public static bool HasActiveBackup()
    {
        return Manager.HasActiveBackup();
    }

    // Netsh emits one logical rule across plain-text blocks; preserve blocks for parsing.
    internal static List<string> GetNetshRuleBlocks(string ruleName)
    {
        return Manager.GetNetshRuleBlocks(ruleName);
    }

    public static void LogAuditEvent(FirewallAuditEvent evt)
    {
        Manager.LogAuditEvent(evt);
    }

    /// <summary>
    /// The result is nullable. RollbackLastResortDefaultInbound treats null as unknown and goes on
    /// to reapply the backup, and VerifyActionMatches treats null as no match.
    /// </summary>
    public static string? GetCurrentDefaultInboundAction(string profileName)
    {
        return Manager.GetCurrentDefaultInboundAction(profileName);
    }

    public static bool ExecuteDefaultInboundActionChange(string profileName, string newAction)
    {
        return Manager.ExecuteDefaultInboundActionChange(profileName, newAction);
    }

    public static bool VerifyDefaultInboundAction(string profileName, string expectedAction)
    {
        return Manager.VerifyDefaultInboundAction(profileName, expectedAction);
    }

    // ---- Firewall Last-Resort helpers ----

    // The confirmation phrase required before any last-resort action.
    public const string ConsentConfirmationPhrase = "ALLOW INBOUND DOMAIN";

    /// <summary>
    /// A single grid row. Status holds literal text that other methods in this class compare: "OK",
    /// "Incomplete Profiles", "Duplicate", "Invalid" and "Missing". Renaming one of these breaks
    /// ApplyProfileStatusOverride and EvaluateLastResortReadinessCore. That method selects rows by
    /// Category "Application" or "Analyzer".
    /// </summary>
    public sealed record FirewallRuleStatus(
        string Category,
        string Name,
        string RuleName,
        string Port,
        string Status,
        string Details,
        string Action,
        string Profiles = "");

    /// <summary>
    /// The two nullable flags carry the registry helpers' three-way result: null means not set or
    /// unreadable. BuildDomainWarnings only acts on an explicit false for merge or an explicit true
    /// for GPO management.
    /// </summary>
    public sealed record FirewallProfileInfo(
        string ProfileName,
        bool IsEnabled,
        string DefaultInboundAction,
        bool? AllowLocalRuleMerge,
        bool? IsDefaultInboundActionGpoManaged = null);

    /// <summary>
    /// DetectGpoDeployedPelreToRules sets Found to Details.Count &gt; 0. Each detail is a display
    /// string such as "PelreTo App (Allow) [In]".
    /// </summary>
    public sealed record GpoPelreToRuleDetection(
        bool Found,
        List<string> Details);

    /// <summary>
    /// EvaluateLastResortReadinessCore numbers the checks 1 to 10. Result is free text, such as
    /// Pass/Fail or a raw value like "Block", and Reason is set only when a check has something to
    /// explain.
    /// </summary>
    public sealed record LastResortReadinessCheck(
        int CheckNumber,
        string CheckName,
        string Result,
        string? Reason = null);

    /// <summary>
    /// State is decided by the blocking reasons, not by the check list. Recommendation joins those
    /// reasons with "; " or explains the chosen state.
    /// </summary>
    public sealed record LastResortReadinessResult(
        LastResortReadinessState State,
        List<LastResortReadinessCheck> Checks,
        string Recommendation);

    /// <summary>
    /// Warnings is the list BuildDomainWarnings builds from the other fields. GpoRule is null when
    /// no detection was attached, and that counts as not found.
    /// </summary>
    public sealed record DomainNetworkDiagnostics(
        bool IsDomainJoined,
        string DomainName,
        string ActiveProfile,
        List<FirewallProfileInfo> Profiles,
        List<string> Warnings,
        GpoPelreToRuleDetection? GpoRule = null);

    public sealed record ListenerInfo(
        string LocalAddress,
        int Port,
        int ProcessId,
        string ProcessName);

    /// <summary>
    /// ConfirmationPhraseMatched is a flag the caller sets. ValidateLastResortConsent also compares
    /// EnteredPhrase itself, so both must agree for consent to pass.
    /// </summary>
    public sealed record LastResortConsentData(
        bool PrimaryWarningAcknowledged,
        bool ConfirmationPhraseMatched,
        string? EnteredPhrase = null,
        string UserName = "",
        string MachineName = "");

    /// <summary>
    /// Persisted as camelCase JSON. CreateBackupPayload sets TimestampUtc in round-trip "O" format
    /// and BackupId as a GUID in "N" form, which is 32 hex digits without hyphens.
    /// </summary>
    public sealed record FirewallStateBackup(
        string TimestampUtc,
        string OriginalDefaultInboundAction,
        string ProfileName,
        string MachineName,
        string UserName,
        string DomainName,
        string PelreToVersion,
        string? RollbackInterval = null,
        string? BackupId = null);

    /// <summary>
    /// FormatAuditMessage leaves out the nullable fields when they are null, but always prints the
    /// string fields that default to empty.
    /// </summary>
    public sealed record FirewallAuditEvent(
        string TimestampUtc,
        AuditActionType Action,
        string Profile,
        string? PreviousValue = null,
        string? NewValue = null,
        string UserName = "",
        string MachineName = "",
        string DomainName = "",
        string PelreToVersion = "",
        string Trigger = "",
        string? BackupPath = null,
        string? RollbackInterval = null,
        string? RollbackTrigger = null,
        string? PreCheckSummary = null,
        bool? GpoManaged = null);

    public sealed record RollbackMetadata(
        string BackupId,
        string ScheduledTimestampUtc,
        string RollbackInterval,
        bool IsPending,
        string? ExecutedTimestampUtc = null);

    /// <summary>
    /// Every outcome except a missing or unreadable backup fills BackupId and RestoredValue from
    /// the backup.
    /// </summary>
    public sealed record RollbackResult(
        bool Success,
        string Message,
        string? BackupId = null,
        string? RestoredValue = null);

    public sealed record LastResortConsentValidationResult(
        bool IsValid,
        string Message);

    public sealed record RestartResult(
        bool Success,
        string Message);

    /// <summary>
    /// EvaluateLastResortReadinessCore applies these states in precedence order. Any blocking
    /// reason gives Hidden, a GPO-managed setting gives Disabled, and an action other than Block
    /// gives Unavailable. Only the remaining case is Available.
    /// </summary>
    public enum LastResortReadinessState
    {
        Hidden,
        Disabled,
        Unavailable,
        Available,
    }

    // Validates that the supplied consent data meets the minimum bar for a last-resort action.
    // Returns invalid if the primary warning was not acknowledged or the confirmation phrase
    // did not match exactly.
    internal static LastResortConsentValidationResult ValidateLastResortConsent(LastResortConsentData consent)
    {
        // The checks run in order and return the first failure, so the message names the earliest
        // unmet condition.
        if (consent == null)
            return new LastResortConsentValidationResult(false, "Consent data is required.");

        if (!consent.PrimaryWarningAcknowledged)
            return new LastResortConsentValidationResult(false, "Primary warning must be acknowledged.");

        if (!consent.ConfirmationPhraseMatched)
            return new LastResortConsentValidationResult(false,
                $"Confirmation phrase does not match. Expected: '{ConsentConfirmationPhrase}'");

        // Ordinal comparison, so case and whitespace must match exactly. "allow inbound domain" or
        // a null EnteredPhrase fails here even when the caller set ConfirmationPhraseMatched.
        if (!string.Equals(consent.EnteredPhrase, ConsentConfirmationPhrase, StringComparison.Ordinal))
            return new LastResortConsentValidationResult(false,
                "Entered phrase does not match the required confirmation phrase.");

        return new LastResortConsentValidationResult(true, "Consent validated.");
    }

    // Creates a pre-change backup payload that records the original firewall state
    // so it can be restored later.
    internal static FirewallStateBackup CreateBackupPayload(
        string originalDefaultInboundAction,
        string profileName,
        string userName,
        string machineName,
        string domainName,
        string pelreToVersion,
        string? rollbackInterval = null)
    {
        // The record's positional order puts machineName before userName, unlike this method's
        // parameters, so the arguments are swapped into place here. Each call gets a fresh
        // BackupId and the current UTC time.
        return new FirewallStateBackup(
            DateTime.UtcNow.ToString("O"),
            originalDefaultInboundAction,
            profileName,
            machineName,
            userName,
            domainName,
            pelreToVersion,
            rollbackInterval,
            Guid.NewGuid().ToString("N"));
    }

    // Serializes a backup payload to a JSON string.
    internal static string SerializeBackup(FirewallStateBackup backup)
    {
        return JsonSerializer.Serialize(backup, BackupJsonOptions);
    }

    // Deserializes a JSON string back into a backup payload, or null if the JSON is invalid.
    internal static FirewallStateBackup? DeserializeBackup(string json)
    {
        // Any exception, such as malformed or empty JSON, becomes null, and a JSON literal null
        // also yields null. Callers cannot tell corruption from an empty payload.
        try
        {
            return JsonSerializer.Deserialize<FirewallStateBackup>(json, BackupJsonOptions);
        }
        catch
        {
            return null;
        }
    }

    // Returns the absolute path where the last-resort firewall backup file is stored.
    internal static string GetBackupFilePath()
    {
        // The path is fixed under the app data folder, so only one backup can exist at a time and
        // a later WriteBackupToFile overwrites the earlier one.
        return Path.Combine(
            Database.GetAppDataFolder(),
            "firewall_state_backup.json");
    }

    // Writes a firewall state backup to the standard backup file path.
    internal static bool WriteBackupToFile(FirewallStateBackup backup)
    {
        try
        {
            var path = GetBackupFilePath();
            var dir = Path.GetDirectoryName(path);
            // The folder is created on first use; without it File.WriteAllText would throw
            // DirectoryNotFoundException.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var json = SerializeBackup(backup);
            File.WriteAllText(path, json);
            return true;
        }
        catch (Exception)
        {
            // Every IO or serialization failure is reported as false rather than thrown, so
            // callers learn of a failed backup only from the return value.
            return false;
        }
    }

    // Reads and deserializes the backup file from disk, returning null if not found or corrupted.
    internal static FirewallStateBackup? ReadBackupFromFile()
    {
        try
        {
            var path = GetBackupFilePath();
            // A missing file returns null here. A read error or bad JSON also returns null, so
            // callers cannot tell these cases apart.
            if (!File.Exists(path))
                return null;

            var json = File.ReadAllText(path);
            return DeserializeBackup(json);
        }
        catch
        {
            return null;
        }
    }

    // Deletes the firewall backup file. Returns true if the file existed and was removed.
    internal static bool DeleteBackupFile()
    {
        try
        {
            var path = GetBackupFilePath();
            // Returns false both when there was nothing to delete and when the delete failed.
            if (!File.Exists(path))
                return false;

            File.Delete(path);
            return true;
        }
        catch
        {
            return false;
        }
    }

    // Executes a manual rollback of the last-resort DefaultInboundAction change by
    // reading the backup file and invoking the shared execution + verification path.
    internal static RollbackResult RollbackLastResortDefaultInbound()
    {
        // Without a readable backup there is no original value to restore, so the firewall is left
        // untouched.
        var backup = ReadBackupFromFile();
        if (backup == null)
        {
            return new RollbackResult(false, "Backup file not found or corrupted.");
        }

        // Live drift detection: check if someone already reverted (e.g., via GPO)
        var currentAction = GetCurrentDefaultInboundAction(backup.ProfileName);
        // A null current value is treated as unknown and falls through to reapplying the backup.
        // Only a case-insensitive match with the stored original counts as already reverted.
        if (currentAction != null && string.Equals(currentAction, backup.OriginalDefaultInboundAction, StringComparison.OrdinalIgnoreCase))
        {
            // Change already reverted — clean up backup without reapplying
            DeleteBackupFile();
            // On every path of this method the audit records previousValue as the literal "Allow",
            // not a value read from the firewall.
            LogAuditEvent(CreateAuditEvent(
                AuditActionType.Restore,
                backup.ProfileName,
                previousValue: "Allow",
                newValue: backup.OriginalDefaultInboundAction,
                rollbackTrigger: "Manual",
                preCheckSummary: "Change already reverted (possibly by GPO) — backup cleaned up."));
            return new RollbackResult(
                true,
                "Setting already at original value — backup cleaned up.",
                backup.BackupId,
                backup.OriginalDefaultInboundAction);
        }

        // If the change fails, the backup file is kept so the rollback can be retried.
        var success = ExecuteDefaultInboundActionChange(backup.ProfileName, backup.OriginalDefaultInboundAction);
        if (!success)
        {
            LogAuditEvent(CreateAuditEvent(
                AuditActionType.Restore,
                backup.ProfileName,
                previousValue: "Allow",
                newValue: backup.OriginalDefaultInboundAction + " (FAILED)",
                rollbackTrigger: "Manual",
                preCheckSummary: "ExecuteDefaultInboundActionChange returned false."));
            return new RollbackResult(
                false,
                "Failed to execute restore command.",
                backup.BackupId,
                backup.OriginalDefaultInboundAction);
        }

        // Give the firewall service a moment to persist the change before verification
        System.Threading.Thread.Sleep(500);

        // A failed verification keeps the backup file. It is deleted only after a verified restore
        // or in the already-reverted case above.
        var verified = VerifyDefaultInboundAction(backup.ProfileName, backup.OriginalDefaultInboundAction);
        if (verified)
        {
            DeleteBackupFile();
            // backupPath is computed after the delete, so it records where the backup lived, not a
            // file that still exists.
            LogAuditEvent(CreateAuditEvent(
                AuditActionType.Restore,
                backup.ProfileName,
                previousValue: "Allow",
                newValue: backup.OriginalDefaultInboundAction,
                backupPath: GetBackupFilePath(),
                rollbackTrigger: "Manual"));
            return new RollbackResult(
                true,
                "Successfully restored to original value.",
                backup.BackupId,
                backup.OriginalDefaultInboundAction);
        }

        LogAuditEvent(CreateAuditEvent(
            AuditActionType.Restore,
            backup.ProfileName,
            previousValue: "Allow",
            newValue: backup.OriginalDefaultInboundAction + " (VERIFICATION FAILED)",
            rollbackTrigger: "Manual",
            preCheckSummary: "Restore executed but post-restore verification failed — backup retained for retry."));
        return new RollbackResult(
            false,
            "Restore executed but verification failed — backup retained for retry.",
            backup.BackupId,
            backup.OriginalDefaultInboundAction);
    }

    // Builds the root-level netsh command to change DefaultInboundAction for a profile.
    internal static string BuildDefaultInboundActionChangeCommand(string profileName, string newAction)
    {
        // These allow-lists guard the interpolated command below, because profileName and
        // newAction go straight into netsh argument text. Matching ignores case.
        var validProfiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "domain", "private", "public"
        };

        var validActions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "allow", "block"
        };

        if (!validProfiles.Contains(profileName))
            throw new ArgumentException($"Invalid profile name: '{profileName}'. Must be Domain, Private, or Public.", nameof(profileName));

        if (!validActions.Contains(newAction))
            throw new ArgumentException($"Invalid action: '{newAction}'. Must be 'allow' or 'block'.", nameof(newAction));

        // For example, ("Domain", "Block") gives "advfirewall set domainprofile inbound=block".
        // Both values are lower-cased, so the caller's casing does not matter.
        var profileEnum = $"{profileName.ToLowerInvariant()}profile";
        return $"advfirewall set {profileEnum} inbound={newAction.ToLowerInvariant()}";
    }

    // Verifies that the current action matches an expected value, ignoring case.
    // A null current action never matches.
    internal static bool VerifyActionMatches(string? currentAction, string expectedAction)
    {
        if (currentAction == null)
            return false;

        return string.Equals(currentAction, expectedAction, StringComparison.OrdinalIgnoreCase);
    }

    // ------------------------------------------------------------------
    // Audit Logging & Operator-Visible Change Reporting
    // ------------------------------------------------------------------

    // Builds an audit event stamped with the current user, machine, domain and version.
    internal static FirewallAuditEvent CreateAuditEvent(
        AuditActionType action,
        string profile,
        string? previousValue = null,
        string? newValue = null,
        string? backupPath = null,
        string? rollbackInterval = null,
        string? rollbackTrigger = null,
        string? preCheckSummary = null,
        bool? gpoManaged = null)
    {
        // Falls back to "unknown" when there is no entry assembly or it carries no informational
        // version attribute.
        var version = Assembly.GetEntryAssembly()?
                          .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
                          .InformationalVersion
                      ?? "unknown";

        // Domain comes from the USERDNSDOMAIN environment variable and is empty when that is
        // unset. Trigger is the same fixed text for every event built here.
        return new FirewallAuditEvent(
            DateTime.UtcNow.ToString("O"),
            action,
            profile,
            previousValue,
            newValue,
            Environment.UserName,
            Environment.MachineName,
            Environment.GetEnvironmentVariable("USERDNSDOMAIN") ?? "",
            version,
            Trigger: "Last-Resort IT Troubleshooting",
            BackupPath: backupPath,
            RollbackInterval: rollbackInterval,
            RollbackTrigger: rollbackTrigger,
            PreCheckSummary: preCheckSummary,
            GpoManaged: gpoManaged);
    }

    // Formats an audit event as a serialized log string.
    internal static string FormatAuditMessage(FirewallAuditEvent auditEvent)
    {
        // The output is a multi-line block: the first line carries the action name and the rest
        // are indented two spaces. Optional fields appear only when set, so an event without a
        // backup path has no BackupPath line.
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"[Firewall Audit] Action={auditEvent.Action}");
        sb.AppendLine($"  Profile={auditEvent.Profile}");
        if (auditEvent.PreviousValue != null)
            sb.AppendLine($"  PreviousValue={auditEvent.PreviousValue}");
        if (auditEvent.NewValue != null)
            sb.AppendLine($"  NewValue={auditEvent.NewValue}");
        sb.AppendLine($"  User={auditEvent.UserName}");
        sb.AppendLine($"  Machine={auditEvent.MachineName}");
        sb.AppendLine($"  Domain={auditEvent.DomainName}");
        sb.AppendLine($"  Version={auditEvent.PelreToVersion}");
        sb.AppendLine($"  Trigger={auditEvent.Trigger}");
        if (auditEvent.BackupPath != null)
            sb.AppendLine($"  BackupPath={auditEvent.BackupPath}");
        if (auditEvent.RollbackInterval != null)
            sb.AppendLine($"  RollbackInterval={auditEvent.RollbackInterval}");
        if (auditEvent.RollbackTrigger != null)
            sb.AppendLine($"  RollbackTrigger={auditEvent.RollbackTrigger}");
        if (auditEvent.PreCheckSummary != null)
            sb.AppendLine($"  PreCheckSummary={auditEvent.PreCheckSummary}");
        if (auditEvent.GpoManaged.HasValue)
            sb.AppendLine($"  GpoManaged={auditEvent.GpoManaged}");
        return sb.ToString();
    }

    /// <summary>
    /// Uses the same lookup and "unknown" fallback as CreateAuditEvent.
    /// </summary>
    internal static string GetAssemblyVersion()
    {
        return Assembly.GetEntryAssembly()?
                   .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
                   .InformationalVersion
               ?? "unknown";
    }


    // Centralizes rule naming so cleanup and EnsurePortRule cannot drift.
    internal static string GetAnalyzerRuleName(Analyzer? analyzer)
    {
        // Only analyzers that are TCP/IP clients with an integer port get a rule name; anything
        // else returns "", which callers must read as no rule. The type checks are ordinal and
        // case-sensitive, so "tcp/ip" fails. For example, Port "4001" on analyzer "Lab1" gives
        // "PelreTo - Lab1 - Port 4001", while Port "abc" gives "".
        if (analyzer == null ||
            analyzer.ConnectionType != "TCP/IP" ||
            analyzer.TcpIPType != "Client" ||
            !int.TryParse(analyzer.Port, out var port))
            return "";

        return GetAnalyzerRuleName(analyzer.Name, port);
    }

    // Separates firewall command construction from process execution for tests.
    internal static IEnumerable<string> BuildPortRuleCommands(string ruleName, int port)
    {
        // Double quotes are removed because the name is wrapped in quotes inside the netsh
        // arguments, and a quote in the name would end the name="..." argument early.
        var safeName = ruleName.Replace("\"", "");
        // Delete runs before add, so running these commands again replaces any existing rules with
        // that name instead of adding another. The iterator is lazy: it produces the strings only
        // when enumerated.
        yield return $"advfirewall firewall delete rule name=\"{safeName}\"";
        // profile=any makes the new rule pass IsProfileCoverageComplete, whose "Any" case counts
        // as full coverage.
        yield return $"advfirewall firewall add rule name=\"{safeName}\" dir=in action=allow protocol=TCP localport={port} profile=any enable=yes";
    }

    // Recreates the application executable rule with a replaceable executable path.
    internal static IEnumerable<string> BuildApplicationRuleCommands(string exePath)
    {
        // The rule name is fixed, so a new executable path replaces the old rule by
        // delete-then-add rather than leaving one rule per path.
        yield return $"advfirewall firewall delete rule name=\"{AppRuleName}\"";
        yield return $"advfirewall firewall add rule name=\"{AppRuleName}\" dir=in action=allow program=\"{exePath}\" profile=any enable=yes";
    }

    // Reads simple key/value fields from a netsh rule block without depending on culture.
    internal static string? GetNetshBlockValue(string block, string key)
    {
        // Matches by line prefix with the colon directly after the key, so key "Profiles" on the
        // line "Profiles:   Domain,Private" yields "Domain,Private". The first matching line wins
        // and a missing key gives null. Trimming each line also removes a trailing '\r' left by
        // splitting on '\n'.
        var prefix = key + ":";
        foreach (var line in block.Split('\n'))
        {
            var trimmed = line.Trim();
            if (trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return trimmed[prefix.Length..].Trim();
        }

        return null;
    }

    internal static bool NetshBlockHasValue(string block, string key, string expectedValue)
    {
        // Case-insensitive match; false when the key is absent.
        return GetNetshBlockValue(block, key)?.Equals(expectedValue, StringComparison.OrdinalIgnoreCase) == true;
    }

    internal static string ExtractProfilesFromBlocks(List<string> blocks)
    {
        // Returns the first non-blank Profiles value found across the blocks, or "" when none has
        // one; later blocks are not read once a value is found.
        foreach (var block in blocks)
        {
            var profiles = GetNetshBlockValue(block, "Profiles");
            if (!string.IsNullOrWhiteSpace(profiles))
                return profiles;
        }

        return "";
    }

    internal static bool IsProfileCoverageComplete(string profiles)
    {
        // "Any" counts as full coverage. Otherwise all three names must appear as substrings once
        // spaces are removed, in any order, so "Domain, Private, Public" passes and
        // "Domain,Private" fails.
        if (string.IsNullOrWhiteSpace(profiles))
            return false;

        if (profiles.Equals("Any", StringComparison.OrdinalIgnoreCase))
            return true;

        var normalized = profiles.Replace(" ", "");
        return normalized.Contains("Domain", StringComparison.OrdinalIgnoreCase) &&
               normalized.Contains("Private", StringComparison.OrdinalIgnoreCase) &&
               normalized.Contains("Public", StringComparison.OrdinalIgnoreCase);
    }

    // Annotates an otherwise-OK rule when it does not cover every Windows profile.
    internal static FirewallRuleStatus ApplyProfileStatusOverride(
        FirewallRuleStatus row,
        string profiles,
        bool profileComplete)
    {
        // Only OK rows are downgraded. A Missing, Duplicate or Invalid row keeps its status and
        // only gains the profile text, and the details show "(none)" when that text is empty.
        if (row.Status == "OK" && !profileComplete)
        {
            return row with
            {
                Profiles = profiles,
                Status = "Incomplete Profiles",
                Details = $"Profiles: {(string.IsNullOrEmpty(profiles) ? "(none)" : profiles)}. Expected: Domain, Private, Public (or Any).",
                Action = "Fix Profiles"
            };
        }

        return row with { Profiles = profiles };
    }

    // Converts a rule-count comparison into the status model shown by the UI.
    internal static FirewallRuleStatus BuildExpectedStatusRow(
        string category,
        string name,
        string ruleName,
        string port,
        int totalCount,
        int validCount,
        string okDetails,
        string repairDetails)
    {
        // Exactly one rule, and that one valid, is OK. For example, 2 total with 1 valid is
        // Duplicate, 1 total with 0 valid is Invalid, and 0 total is Missing.
        if (validCount == 1 && totalCount == 1)
        {
            return new FirewallRuleStatus(category, name, ruleName, port, "OK", okDetails, "Remove");
        }

        // Any valid rule alongside others, or several valid rules, is reported as Duplicate, with
        // Recreate as the repair so that one clean rule is left.
        if (validCount > 0)
        {
            return new FirewallRuleStatus(
                category,
                name,
                ruleName,
                port,
                "Duplicate",
                $"{totalCount} rules found; one clean rule should remain.",
                "Recreate");
        }

        // Rules with the name exist but none is valid, so the caller's repairDetails explains what
        // is wrong.
        if (totalCount > 0)
        {
            return new FirewallRuleStatus(category, name, ruleName, port, "Invalid", repairDetails, "Recreate");
        }

        return new FirewallRuleStatus(category, name, ruleName, port, "Missing", "Required rule is not present.", "Add");
    }

    // Converts the internal firewall rule name into the shorter name the user should see.
    internal static string GetRuleDisplayName(string ruleName)
    {
        // The application rule displays as the bare prefix, and port rules lose their "PelreTo
        // - " prefix. For example, "PelreTo - Port 5000" displays as "Port 5000".
        if (ruleName == AppRuleName)
            return RulePrefix;

        if (ruleName.StartsWith(PortRulePrefix, StringComparison.OrdinalIgnoreCase))
            return ruleName[PortRulePrefix.Length..];

        return ruleName;
    }

    // Keeps long rule lists readable in warning dialogs.
    internal static string FormatRuleList(List<string> ruleNames)
    {
        // For example, five names show the first three display names followed by "+2 more". Three
        // or fewer are all listed, and an empty list gives "".
        const int previewLimit = 3;
        var preview = ruleNames.Take(previewLimit).Select(GetRuleDisplayName).ToList();
        if (ruleNames.Count > previewLimit)
            preview.Add($"+{ruleNames.Count - previewLimit} more");

        return string.Join(", ", preview);
    }

    // Doubles percent signs so batch files pass them through literally.
    internal static string EscapeBatchPercent(string value)
    {
        // In a batch file a single % starts variable expansion, so "50%" is written as "50%%" and
        // reaches the command as "50%".
        return value.Replace("%", "%%");
    }

    // Extracts the active profile name from captured netsh output.
    internal static string ParseActiveProfileFromNetsh(string output)
    {
        // First looks for a line starting with "Profile" whose value after the colon names a
        // profile; a line "Profile: Private" returns "Private". If no line does, it searches the
        // whole text for phrases such as "domain profile". Otherwise, and for blank output, it
        // returns "Unknown".
        if (string.IsNullOrWhiteSpace(output))
            return "Unknown";

        foreach (var line in output.Split('\n'))
        {
            var trimmed = line.Trim();
            if (trimmed.StartsWith("Profile", StringComparison.OrdinalIgnoreCase))
            {
                // A Profile line without a colon gives an empty value and matches nothing, so the
                // loop goes on to later lines.
                var colonIndex = trimmed.Contains(":")
                    ? trimmed.IndexOf(':') + 1
                    : 0;
                var value = colonIndex > 0
                    ? trimmed[colonIndex..].Trim()
                    : "";
                if (value.Contains("Domain", StringComparison.OrdinalIgnoreCase)) return "Domain";
                if (value.Contains("Private", StringComparison.OrdinalIgnoreCase)) return "Private";
                if (value.Contains("Public", StringComparison.OrdinalIgnoreCase)) return "Public";
            }
        }

        // The fallback checks Domain, then Private, then Public, so text that names several
        // profiles reports the first in that order.
        var lower = output.ToLowerInvariant();
        if (lower.Contains("domain profile")) return "Domain";
        if (lower.Contains("private profile")) return "Private";
        if (lower.Contains("public profile")) return "Public";

        return "Unknown";
    }

    // Profile enabled state parsing is also platform-neutral once output is captured.
    internal static bool ParseProfileEnabledFromNetsh(string output)
    {
        if (string.IsNullOrWhiteSpace(output))
            return false;

        // True when any line starting with "State" also contains "ON", ignoring case. "State   ON"
        // passes and "State   OFF" does not, and blank output counts as disabled.
        return output.Split('\n').Any(line =>
            line.Trim().StartsWith("State", StringComparison.OrdinalIgnoreCase) &&
            line.Contains("ON", StringComparison.OrdinalIgnoreCase));
    }

    // Default inbound action is used by health checks and readiness evaluation.
    internal static string ParseDefaultInboundActionFromNetsh(string output)
    {
        // Reads the first comma-separated token of the "Firewall Policy" value, so "Firewall
        // Policy    BlockInbound,AllowOutbound" gives "Block". A token starting with neither Block
        // nor Allow is returned as it is. Blank output, or no matching line with a value, gives
        // "Unknown".
        if (string.IsNullOrWhiteSpace(output))
            return "Unknown";

        foreach (var line in output.Split('\n'))
        {
            var trimmed = line.Trim();
            if (trimmed.StartsWith("Firewall Policy", StringComparison.OrdinalIgnoreCase))
            {
                var afterKey = ExtractValueAfterKey(trimmed, "Firewall Policy");
                if (!string.IsNullOrWhiteSpace(afterKey))
                {
                    // Value format: "BlockInbound,AllowOutbound"
                    // First token indicates inbound action
                    var firstToken = afterKey.Split(',').FirstOrDefault()?.Trim() ?? "";

                    if (firstToken.StartsWith("Block", StringComparison.OrdinalIgnoreCase))
                        return "Block";
                    if (firstToken.StartsWith("Allow", StringComparison.OrdinalIgnoreCase))
                        return "Allow";
                    return firstToken;
                }
            }
        }

        return "Unknown";
    }

    // Strip the netsh key label plus the optional leading colon from a row value.
    internal static string ExtractValueAfterKey(string line, string key)
    {
        // Finds the key anywhere in the line and takes what follows. A colon is dropped only when
        // it falls within the first five characters after the key, so "Key: X" gives "X" while
        // "Key    X:Y" keeps "X:Y". A missing key gives "".
        var afterKey = line.IndexOf(key, StringComparison.OrdinalIgnoreCase);
        if (afterKey < 0)
            return "";

        var raw = line[(afterKey + key.Length)..];
        var colon = raw.IndexOf(':');
        if (colon is >= 0 and < 5)
            raw = raw[(colon + 1)..];
        return raw.Trim();
    }

    /// <summary>
    /// Reads the Group Policy value for the profile, so "Domain" opens DomainProfile under the
    /// policy key. It returns true or false only when the value is a DWORD (int). A missing key,
    /// missing value, other type or read error gives null, meaning not set or unknown. The runtime
    /// check keeps the registry call off other platforms.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal static bool? ReadAllowLocalPolicyMerge(string profileName)
    {
        if (!OperatingSystem.IsWindows())
            return null;

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                $@"SOFTWARE\Policies\Microsoft\WindowsFirewall\{profileName}Profile");
            if (key == null) return null;
            var value = key.GetValue("AllowLocalPolicyMerge");
            if (value is int i) return i != 0;
            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Treats any DefaultInboundAction value under the policy key as GPO management. A missing key
    /// gives false, a present value of any type gives true, and a read error gives null, so callers
    /// can tell unknown from unmanaged.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal static bool? IsDefaultInboundActionGpoManaged(string profileName)
    {
        if (!OperatingSystem.IsWindows())
            return null;

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                $@"SOFTWARE\Policies\Microsoft\WindowsFirewall\{profileName}Profile");
            if (key == null) return false;
            return key.GetValue("DefaultInboundAction") != null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Scans every value under the policy FirewallRules key and lists those that IsPelreToGpoRule
    /// accepts. Each entry shows the Name field, or the value name when Name is empty, then the
    /// action in parentheses and the direction in brackets.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal static GpoPelreToRuleDetection DetectGpoDeployedPelreToRules()
    {
        if (!OperatingSystem.IsWindows())
            return new GpoPelreToRuleDetection(false, new List<string>());

        var details = new List<string>();
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Policies\Microsoft\WindowsFirewall\FirewallRules");
            if (key == null)
                return new GpoPelreToRuleDetection(false, details);

            foreach (var valueName in key.GetValueNames())
            {
                // Rule definitions are string values; values of any other registry type are
                // skipped.
                if (key.GetValue(valueName) is not string valueData)
                    continue;

                if (IsPelreToGpoRule(valueName, valueData))
                {
                    // Extract the display name from the registry value data (Name=…|Action=…)
                    var ruleName = ParseGpoRuleField(valueData, "Name");
                    var action = ParseGpoRuleField(valueData, "Action");
                    var dir = ParseGpoRuleField(valueData, "Dir");
                    var display = string.IsNullOrWhiteSpace(ruleName) ? valueName : ruleName;
                    if (!string.IsNullOrWhiteSpace(action))
                        display = display + " (" + action + ")";
                    if (!string.IsNullOrWhiteSpace(dir))
                        display = display + " [" + dir + "]";
                    details.Add(display);
                }
            }
        }
        catch
        {
            // Best-effort detection - GPO registry may not be readable
        }

        // An exception partway through the scan keeps the rules already found, so Found can be
        // true on partial data.
        return new GpoPelreToRuleDetection(details.Count > 0, details);
    }

    // A GPO rule is PelreTo-owned when the value name, the rule data's Name= field,
    // or its App= field carries the PelreTo prefix.
    internal static bool IsPelreToGpoRule(string valueName, string valueData)
    {
        // All three tests are case-insensitive substring matches, so any rule whose name or
        // program path contains the prefix counts.
        if (valueName.Contains(RulePrefix, StringComparison.OrdinalIgnoreCase))
            return true;
        if (ParseGpoRuleField(valueData, "Name").Contains(RulePrefix, StringComparison.OrdinalIgnoreCase))
            return true;
        if (ParseGpoRuleField(valueData, "App").Contains(RulePrefix, StringComparison.OrdinalIgnoreCase))
            return true;
        return false;
    }

    // Parse a specific field from a GPO registry rule data string (format: Field=val|Field2=val2|…)
    internal static string ParseGpoRuleField(string ruleData, string fieldName)
    {
        // Returns the first field whose name matches case-insensitively, with its value trimmed.
        // "Action=Allow|Dir=In|Name=PelreTo App" with "Dir" gives "In". Only the first '=' splits,
        // so a value may contain more of them, and a missing field gives "".
        foreach (var part in ruleData.Split('|'))
        {
            var eqIdx = part.IndexOf('=');
            if (eqIdx >= 0 && part[..eqIdx].Trim().Equals(fieldName, StringComparison.OrdinalIgnoreCase))
                return part[(eqIdx + 1)..].Trim();
        }
        return "";
    }

    internal static List<string> BuildDomainWarnings(bool isDomainJoined, string activeProfile,
        List<FirewallProfileInfo> profiles, GpoPelreToRuleDetection? gpoRule = null)
    {
        var warnings = new List<string>();
        // A machine that is not domain-joined gets an empty list, whatever its profiles say.
        if (!isDomainJoined)
            return warnings;

        // The Domain-profile checks need a Domain entry in profiles and are skipped when there is
        // none.
        var domainProfile = profiles.FirstOrDefault(p =>
            p.ProfileName.Equals("Domain", StringComparison.OrdinalIgnoreCase));

        if (domainProfile != null)
        {
            if (domainProfile.DefaultInboundAction.Equals("Allow", StringComparison.OrdinalIgnoreCase))
            {
                warnings.Add(
                    "Domain profile DefaultInboundAction is Allow — all unsolicited inbound traffic is permitted. This is a security risk.");
            }

            if (domainProfile.AllowLocalRuleMerge == false)
            {
                warnings.Add(
                    "Domain profile AllowLocalPolicyMerge is False — locally created firewall rules are ignored by Group Policy. Deploy PelreTo rules via GPO instead.");
            }

            // Block with merge disabled adds this warning on top of the merge warning above,
            // because local rules then cannot open anything on that profile.
            if (domainProfile.DefaultInboundAction.Equals("Block", StringComparison.OrdinalIgnoreCase) &&
                domainProfile.AllowLocalRuleMerge == false)
            {
                warnings.Add(
                    "Local PelreTo firewall rules will not take effect on the Domain profile. Contact IT to deploy rules via Group Policy.");
            }

            if (domainProfile.IsDefaultInboundActionGpoManaged == true)
            {
                warnings.Add(
                    "DefaultInboundAction on Domain profile appears GPO-managed — a local change would be reverted on GPO refresh. IT must modify the GPO directly.");
            }
        }

        // Listing the detected rules shows the operator that a GPO rule already exists, which
        // points the problem away from local rules.
        if (gpoRule?.Found == true)
        {
            warnings.Add(
                "A GPO-deployed firewall rule for PelreTo already exists (" +
                string.Join(", ", gpoRule.Details) +
                "). Connection issues may not be firewall-related.");
        }

        if (!activeProfile.Equals("Domain", StringComparison.OrdinalIgnoreCase))
        {
            warnings.Add(
                "Machine is domain-joined but active network profile is " + activeProfile +
                ", not Domain. Firewall rules for the Domain profile are not being applied.");
        }

        // The active profile's own policy is looked up by name, so a profile such as "Unknown"
        // finds no entry and adds no further warnings.
        if (!activeProfile.Equals("Domain", StringComparison.OrdinalIgnoreCase))
        {
            var activeProf = profiles.FirstOrDefault(p =>
                p.ProfileName.Equals(activeProfile, StringComparison.OrdinalIgnoreCase));
            if (activeProf != null)
            {
                if (activeProf.AllowLocalRuleMerge == false)
                {
                    warnings.Add(
                        "Active profile (" + activeProfile + ") has AllowLocalPolicyMerge=False. Locally created rules (including PelreTo) are ignored. Fix: Deploy the rule via GPO or enable AllowLocalPolicyMerge.");
                }

                if (activeProf.IsDefaultInboundActionGpoManaged == true)
                {
                    warnings.Add(
                        "Active profile (" + activeProfile + ") DefaultInboundAction is GPO-managed. Any local change will be reverted.");
                }
            }
        }

        return warnings;
    }

    internal static LastResortReadinessResult EvaluateLastResortReadinessCore(
        bool isAdmin,
        List<FirewallRuleStatus> ruleStatuses,
        DomainNetworkDiagnostics domainDiag)
    {
        // Builds ten numbered checks for display and, separately, a list of blocking reasons. Only
        // the reasons, the GPO flag and the current action decide the state.
        var checks = new List<LastResortReadinessCheck>();
        var reasons = new List<string>();
        var gpoBlocked = false;
        var gpoBlockedReason = "";

        // The application row is matched by category and the exact rule name; if the row is
        // absent, checks 1 and 2 both fail.
        var appRule = ruleStatuses.FirstOrDefault(r => r.Category == "Application" && r.RuleName == AppRuleName);
        // "Incomplete Profiles" still counts as the rule existing here, because check 2 judges
        // coverage separately from the row's Profiles text.
        var appRuleOk = appRule != null && (appRule.Status == "OK" || appRule.Status == "Incomplete Profiles");
        var appRuleProfileCovered = appRule != null && IsProfileCoverageComplete(appRule.Profiles);

        var analyzerRules = ruleStatuses.Where(r => r.Category == "Analyzer").ToList();
        // With no Analyzer rows both flags are false, so checks 3 and 4 fail. Check 3 needs every
        // row OK, while check 4 also accepts Incomplete Profiles.
        var analyzerRulesExist = analyzerRules.Count > 0 && analyzerRules.All(r => r.Status == "OK");
        var analyzerRulesExistOrIncomplete = analyzerRules.Count > 0 &&
            analyzerRules.All(r => r.Status == "OK" || r.Status == "Incomplete Profiles");

        checks.Add(new LastResortReadinessCheck(1, "Application rule exists",
            appRuleOk ? "Pass" : "Fail",
            appRuleOk ? null : "Application rule is missing or not OK — create it first"));

        checks.Add(new LastResortReadinessCheck(2, "App rule profile coverage",
            appRuleProfileCovered ? "Pass" : "Fail",
            appRuleProfileCovered ? null : "Application rule does not cover all profiles — fix profile coverage first"));

        checks.Add(new LastResortReadinessCheck(3, "Port rules exist",
            analyzerRulesExist ? "Pass" : "Fail",
            analyzerRulesExist ? null : $"{(analyzerRules.Count == 0 ? "No port rules found for any analyzer — create them first" : "One or more analyzer port rules are missing or not OK — review the rules grid")}"));

        checks.Add(new LastResortReadinessCheck(4, "Port rules correct",
            analyzerRulesExistOrIncomplete ? "Pass" : "Fail",
            analyzerRulesExistOrIncomplete ? null : "One or more port rules are incorrect"));

        // Domain-specific checks
        var isDomainActive = domainDiag.ActiveProfile.Equals("Domain", StringComparison.OrdinalIgnoreCase);
        // Check 5 compares the parsed profile name, so "Unknown" fails it.
        checks.Add(new LastResortReadinessCheck(5, "Active profile is Domain",
            isDomainActive ? "Pass" : "Fail",
            isDomainActive ? null : $"Active profile is {domainDiag.ActiveProfile}, not Domain — this action only applies to Domain profile"));

        var domainProfile = domainDiag.Profiles.FirstOrDefault(p =>
            p.ProfileName.Equals("Domain", StringComparison.OrdinalIgnoreCase));

        // A null merge value, meaning the policy is not set or unreadable, is shown as the default
        // rather than as a failure.
        var allowLocalMerge = domainProfile?.AllowLocalRuleMerge switch
        {
            true => "Allowed",
            false => "Blocked",
            _ => "Default (likely allowed)"
        };
        checks.Add(new LastResortReadinessCheck(6, "Local rule merge status",
            allowLocalMerge,
            domainProfile?.AllowLocalRuleMerge == false
                ? "GPO is blocking local rules — recommend deploying a GPO rule instead"
                : null));

        // Informational only: it sets result text and never a reason.
        checks.Add(new LastResortReadinessCheck(7, "GPO rule recommendation",
            domainDiag.IsDomainJoined && domainProfile?.AllowLocalRuleMerge == false ? "Recommended" : "Not needed",
            null));

        // A missing Domain profile entry reads as "Unknown", which is neither Block nor Allow and
        // so leads to Unavailable if nothing else blocks.
        var currentAction = domainProfile?.DefaultInboundAction ?? "Unknown";
        var isBlock = currentAction.Equals("Block", StringComparison.OrdinalIgnoreCase);
        var isAlreadyAllow = currentAction.Equals("Allow", StringComparison.OrdinalIgnoreCase);
        checks.Add(new LastResortReadinessCheck(8, "Domain DefaultInboundAction",
            currentAction,
            isAlreadyAllow ? "Default inbound is already Allow — this is not the issue" : null));

        var isGpoManaged = domainProfile?.IsDefaultInboundActionGpoManaged == true;
        checks.Add(new LastResortReadinessCheck(9, "DefaultInboundAction GPO-managed",
            isGpoManaged ? "Yes" : "No",
            isGpoManaged ? "DefaultInboundAction is managed by Group Policy — local change will be reverted on GPO refresh. IT must modify the GPO directly." : null));

        var gpoRuleFound = domainDiag.GpoRule?.Found == true;
        checks.Add(new LastResortReadinessCheck(10, "GPO PelreTo rule",
            gpoRuleFound ? "Found" : "Not found",
            gpoRuleFound ? "A GPO firewall rule for PelreTo already exists — connection issues are likely elsewhere." : null));

        // Determine result state and recommendation
        if (!isAdmin) reasons.Add("Non-admin user — last-resort action requires administrator privileges");
        if (!appRuleOk) reasons.Add("Application rule is missing or not OK");
        else if (!appRuleProfileCovered) reasons.Add("Application rule profile coverage is incomplete");
        if (!analyzerRulesExist) reasons.Add("Port rules are missing");
        if (!isDomainActive) reasons.Add($"Active profile is {domainDiag.ActiveProfile}, not Domain");
        if (isAlreadyAllow) reasons.Add("Domain DefaultInboundAction is already Allow");
        if (gpoRuleFound) reasons.Add("GPO-deployed PelreTo rule already exists");

        // GPO management is kept out of reasons so that it maps to Disabled rather than Hidden,
        // but only when no other reason applies.
        if (isGpoManaged)
        {
            gpoBlocked = true;
            gpoBlockedReason = "DefaultInboundAction is GPO-managed — local change will be reverted. IT must modify the GPO directly.";
        }

        LastResortReadinessState state;
        string recommendation;
        // For example, an admin with an OK app rule on profiles "Any", all analyzer rows OK,
        // active profile Domain, Domain action Block, no GPO management and no GPO rule has no
        // reasons and ends Available. The same machine with action "Unknown" ends Unavailable, and
        // with "Allow" ends Hidden.
        if (reasons.Count > 0)
        {
            state = LastResortReadinessState.Hidden;
            recommendation = string.Join("; ", reasons);
        }
        else if (gpoBlocked)
        {
            state = LastResortReadinessState.Disabled;
            recommendation = gpoBlockedReason;
        }
        else if (!isBlock)
        {
            state = LastResortReadinessState.Unavailable;
            recommendation = $"Domain DefaultInboundAction is '{currentAction}', not Block — no change needed.";
        }
        else
        {
            state = LastResortReadinessState.Available;
            recommendation = "All pre-conditions pass. This is a last-resort action with significant security implications.";
        }

        // The GPO alternative is appended only to an Available result on a domain-joined machine
        // whose Domain profile explicitly disables local merge.
        if (domainDiag.IsDomainJoined && domainProfile?.AllowLocalRuleMerge == false && state == LastResortReadinessState.Available)
        {
            recommendation += " Preferred alternative: Deploy PelreTo rules via GPO instead.";
        }

        return new LastResortReadinessResult(state, checks, recommendation);
    }

    internal static Dictionary<string, int> ParseNetstatListeningEntries(string netstatOutput)
    {
        var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(netstatOutput))
            return result;

        foreach (var rawLine in netstatOutput.Split('\n'))
        {
            var line = rawLine.Trim();
            if (!line.Contains("LISTENING", StringComparison.OrdinalIgnoreCase))
                continue;

            var cols = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // A row needs at least five columns for protocol, local address, foreign address,
            // state and PID.
            if (cols.Length < 5) continue;

            // A PID that is not a number, or is 0 or below, skips the row.
            if (!int.TryParse(cols[cols.Length - 1], out var pid) || pid <= 0)
                continue;

            var local = cols[1];
            var lastColon = local.LastIndexOf(':');
            if (lastColon < 0) continue;

            // Splitting at the last colon handles IPv6: "[::]:135" becomes address "::" and port
            // 135, so the key is ":::135".
            var address = local[..lastColon].Trim(new[] { '[', ']' });
            if (!int.TryParse(local[(lastColon + 1)..], out var port)) continue;

            // A repeated address:port keeps the last PID seen, and keys are compared ignoring
            // case.
            result[$"{address}:{port}"] = pid;
        }

        return result;
    }
}
