/*
 * Satisfies the firewall-manager contract with fixed answers, so callers run unchanged where no
 * firewall backend exists. Queries return false, null, empty or "Unknown", and changes do nothing.
 * The restart, enable and rollback results, the diagnostics and the readiness recommendation state
 * that management is not supported. ScanPort only echoes the port back.
 */
using PelreTo.DatabaseLayer.Models;

namespace PelreTo.Services;

/// <summary>
/// No-op firewall manager used on platforms without firewall management support.
/// </summary>
public sealed class NullFirewallManager : IFirewallManager
{
    public bool IsRunningAsAdmin() => false;
    public bool IsFirewallEnabled() => false;
    public bool IsDomainJoined() => false;
    public string GetDomainName() => "";
    public string GetActiveProfile() => "Unknown";
    public List<FirewallService.FirewallProfileInfo> GetProfileFirewallInfo() => new();
    /// <summary>
    /// In order: not joined, empty domain, "Unknown" profile, empty profile and warning lists, and
    /// no rule.
    /// </summary>
    public FirewallService.DomainNetworkDiagnostics GetDomainNetworkDiagnostics() => new(false, "", "Unknown", new(), new(), null);
    public FirewallService.LastResortReadinessResult EvaluateLastResortReadiness() => new(FirewallService.LastResortReadinessState.Hidden, new(), "Firewall management is not supported on this platform.");
    public void EnsurePortRule(string analyzerName, int port) { }
    public void RemovePortRule(string analyzerName, int port) { }
    public void RemoveRule(string ruleName) { }
    public void EnsureApplicationRule(string exePath) { }
    public bool RuleExists(string ruleName) => false;
    public bool ApplicationRuleExists(string exePath) => false;
    public List<FirewallService.FirewallRuleStatus> GetPelreToRuleStatus() => new();
    public void ApplyRuleAction(string ruleName, string action) { }
    public bool IsPortInUse(int port) => false;
    public List<(string LocalAddress, int Port)> GetActiveTcpListeners() => new();
    public List<FirewallService.ListenerInfo> GetActiveTcpListenersDetailed() => new();
    /// <summary>
    /// No connection is attempted, so IsListening and IsInUse stay false.
    /// </summary>
    public PortScanResult ScanPort(int port) => new() { Port = port };
    public List<(string AnalyzerName, int Port, bool RuleExists, bool PortInUse)> GetAnalyzerPortStatus() => new();
    public void FixAllMissingRules() { }
    public void RemoveOrphanedRules() { }
    public void RemoveUnusedPelreToRules() { }
    public void SyncAnalyzerRuleAfterSave(Analyzer? oldAnalyzer, Analyzer? savedAnalyzer) { }
    public FirewallService.RestartResult RestartFirewall() => new FirewallService.RestartResult(false, "Not supported on this platform.");
    public FirewallService.RestartResult EnableFirewall() => new FirewallService.RestartResult(false, "Not supported on this platform.");
    public bool RunElevatedNetsh(string arguments) => false;
    public bool RunElevatedNetshBatch(IEnumerable<string> commands) => false;
    public bool RunElevatedBatch(IEnumerable<string> commands) => false;
    public void RestartAsAdmin() { }
    /// <summary>
    /// Diagnostics hold one explanatory line instead of being empty, unlike the other list queries
    /// here.
    /// </summary>
    public List<string> GetFirewallDiagnostics() => new() { "Firewall management is not supported on this platform." };
    public List<string> GetNetshRuleBlocks(string ruleName) => new();
    public bool HasActiveBackup() => false;
    /// <summary>
    /// Reports failure with no backup id and no restored value.
    /// </summary>
    public FirewallService.RollbackResult RollbackLastResortDefaultInbound() => new FirewallService.RollbackResult(false, "Firewall management is not supported on this platform.", null, null);
    public void LogAuditEvent(FirewallService.FirewallAuditEvent evt) { }
    public bool WriteBackupToFile(FirewallService.FirewallStateBackup backup) => false;
    public bool DeleteBackupFile() => false;
    public string? GetCurrentDefaultInboundAction(string profileName) => null;
    public bool ExecuteDefaultInboundActionChange(string profileName, string newAction) => false;
    public bool VerifyDefaultInboundAction(string profileName, string expectedAction) => false;
}
