using PelreTo.DatabaseLayer.Models;

namespace PelreTo.Services;

/// <summary>
/// This interface holds the operations that ISystemToolsFacade exposes, plus the elevation, backup
/// and default inbound action members it does not expose.
/// </summary>
public interface IFirewallManager
{
    bool IsRunningAsAdmin();
    bool IsFirewallEnabled();
    bool IsDomainJoined();
    string GetDomainName();
    string GetActiveProfile();
    List<FirewallService.FirewallProfileInfo> GetProfileFirewallInfo();
    FirewallService.DomainNetworkDiagnostics GetDomainNetworkDiagnostics();
    FirewallService.LastResortReadinessResult EvaluateLastResortReadiness();
    /// <summary>
    /// Takes the analyzer name together with the port, which is the same pair RemovePortRule takes.
    /// </summary>
    void EnsurePortRule(string analyzerName, int port);
    void RemovePortRule(string analyzerName, int port);
    void RemoveRule(string ruleName);
    void EnsureApplicationRule(string exePath);
    bool RuleExists(string ruleName);
    bool ApplicationRuleExists(string exePath);
    List<FirewallService.FirewallRuleStatus> GetPelreToRuleStatus();
    void ApplyRuleAction(string ruleName, string action);
    bool IsPortInUse(int port);
    List<(string LocalAddress, int Port)> GetActiveTcpListeners();
    List<FirewallService.ListenerInfo> GetActiveTcpListenersDetailed();
    PortScanResult ScanPort(int port);
    List<(string AnalyzerName, int Port, bool RuleExists, bool PortInUse)> GetAnalyzerPortStatus();
    void FixAllMissingRules();
    void RemoveOrphanedRules();
    void RemoveUnusedPelreToRules();
    void SyncAnalyzerRuleAfterSave(Analyzer oldAnalyzer, Analyzer savedAnalyzer);
    /// <summary>
    /// Both RestartFirewall and EnableFirewall return a RestartResult instead of throwing.
    /// </summary>
    FirewallService.RestartResult RestartFirewall();
    FirewallService.RestartResult EnableFirewall();
    /// <summary>
    /// Returns a boolean for success, so callers have to check it.
    /// </summary>
    bool RunElevatedNetsh(string arguments);
    /// <summary>
    /// Each command in the batch is a separate netsh argument string.
    /// </summary>
    bool RunElevatedNetshBatch(IEnumerable<string> commands);
    /// <summary>
    /// Runs multiple netsh and PowerShell commands in a single elevated session prompt.
    /// The user sees one admin rights prompt for the entire batch.
    /// </summary>
    bool RunElevatedBatch(IEnumerable<string> commands);
    /// <summary>
    /// Relaunches the application with admin rights.
    /// </summary>
    void RestartAsAdmin();
    /// <summary>
    /// Returns diagnostic text as a list of lines.
    /// </summary>
    List<string> GetFirewallDiagnostics();
    /// <summary>
    /// Returns raw netsh rule blocks matching the given rule name so the UI can inspect action,
    /// enabled state, profile, and port properties for each instance.
    /// </summary>
    List<string> GetNetshRuleBlocks(string ruleName);

    // -------------------------------------------------------------------------
    // File-based backup  (C:\ProgramData\PelreTo\FirewallBackups\)
    // -------------------------------------------------------------------------

    /// <summary>Returns true when a backup file exists on disk.</summary>
    bool HasActiveBackup();

    /// <summary>
    /// Reads a backup from disk, restores the captured default inbound action
    /// to each profile that changed, then deletes the backup file.
    /// </summary>
    FirewallService.RollbackResult RollbackLastResortDefaultInbound();

    /// <summary>
    /// Appends a structured audit entry to
    /// <c>C:\ProgramData\PelreTo\FirewallBackups\audit.log</c>.
    /// Non-blocking — failures are silently swallowed so audit never breaks the main operation.
    /// </summary>
    void LogAuditEvent(FirewallService.FirewallAuditEvent evt);

    // -------------------------------------------------------------------------
    // DefaultInboundAction capture / apply
    // -------------------------------------------------------------------------

    /// <summary>
    /// Writes <paramref name="backup"/> as JSON to
    /// <c>C:\ProgramData\PelreTo\FirewallBackups\last_resort_backup.json</c>.
    /// Creates the directory if it does not yet exist.
    /// </summary>
    bool WriteBackupToFile(FirewallService.FirewallStateBackup backup);

    /// <summary>
    /// Deletes the backup file from disk.
    /// Returns true when the file was successfully deleted or did not exist.
    /// </summary>
    bool DeleteBackupFile();

    /// <summary>
    /// Returns the current DefaultInboundAction for the given profile name
    /// (<c>Domain</c>, <c>Private</c>, or <c>Public</c>), or <c>"Unknown"</c>
    /// if the value cannot be read.
    /// </summary>
    string GetCurrentDefaultInboundAction(string profileName);

    /// <summary>
    /// Sets the DefaultInboundAction for the given profile name to <paramref name="newAction"/>.
    /// </summary>
    bool ExecuteDefaultInboundActionChange(string profileName, string newAction);

    /// <summary>
    /// Queries the current DefaultInboundAction for <paramref name="profileName"/> and
    /// returns true only when it equals <paramref name="expectedAction"/> (case-insensitive).
    /// </summary>
    bool VerifyDefaultInboundAction(string profileName, string expectedAction);
}
