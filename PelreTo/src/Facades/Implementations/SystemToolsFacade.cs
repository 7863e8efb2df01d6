/*
 * Exposes firewall, power-management and log-database operations through ISystemToolsFacade by
 * forwarding every call unchanged to static methods on FirewallService, PowerManagementService and
 * LogDatabaseCleaner. The class holds no fields, so instances share no state of their own, and any
 * state or call-order rules live in those static services. The static using of FirewallService
 * lets types declared inside it be named without qualification in these signatures.
 */
using PelreTo.Services;
using PelreTo.Utilities;
using static PelreTo.Services.FirewallService;

namespace PelreTo.Facades.Implementations;

/// <summary>
/// Implementation del fachada de system tools.
/// </summary>
public sealed class SystemToolsFacade : ISystemToolsFacade
{
    // ── Firewall ────────────────────────────────────────────────────
    public bool IsRunningAsAdmin() => FirewallService.IsRunningAsAdmin();
    /// <summary>
    /// Each firewall member here is a one-line delegation, so its cost, side effects and exceptions
    /// are exactly those of FirewallService.
    /// </summary>
    public bool IsFirewallEnabled() => FirewallService.IsFirewallEnabled();
    public bool IsDomainJoined() => FirewallService.IsDomainJoined();
    public string GetDomainName() => FirewallService.GetDomainName();
    public string GetActiveProfile() => FirewallService.GetActiveProfile();
    public List<FirewallProfileInfo> GetProfileFirewallInfo() => FirewallService.GetProfileFirewallInfo();
    public DomainNetworkDiagnostics GetDomainNetworkDiagnostics() => FirewallService.GetDomainNetworkDiagnostics();
    public LastResortReadinessResult EvaluateLastResortReadiness() => FirewallService.EvaluateLastResortReadiness();
    /// <summary>
    /// The analyzer name and port reach FirewallService as given; this facade adds no checks of its
    /// own.
    /// </summary>
    public void EnsurePortRule(string analyzerName, int port) => FirewallService.EnsurePortRule(analyzerName, port);
    public void RemovePortRule(string analyzerName, int port) => FirewallService.RemovePortRule(analyzerName, port);
    public void RemoveRule(string ruleName) => FirewallService.RemoveRule(ruleName);
    public void EnsureApplicationRule(string exePath) => FirewallService.EnsureApplicationRule(exePath);
    public bool RuleExists(string ruleName) => FirewallService.RuleExists(ruleName);
    public bool ApplicationRuleExists(string exePath) => FirewallService.ApplicationRuleExists(exePath);
    public List<FirewallRuleStatus> GetPelreToRuleStatus() => FirewallService.GetPelreToRuleStatus();
    /// <summary>
    /// The action string is forwarded verbatim, so which values are accepted is decided entirely by
    /// FirewallService.
    /// </summary>
    public void ApplyRuleAction(string ruleName, string action) => FirewallService.ApplyRuleAction(ruleName, action);
    public bool IsPortInUse(int port) => FirewallService.IsPortInUse(port);
    /// <summary>
    /// Returns named tuple elements so callers read LocalAddress and Port directly;
    /// GetActiveTcpListenersDetailed gives the ListenerInfo form instead.
    /// </summary>
    public List<(string LocalAddress, int Port)> GetActiveTcpListeners() => FirewallService.GetActiveTcpListeners();
    public List<ListenerInfo> GetActiveTcpListenersDetailed() => FirewallService.GetActiveTcpListenersDetailed();
    public List<string> GetFirewallDiagnostics() => FirewallService.GetFirewallDiagnostics();
    public PortScanResult ScanPort(int port) => FirewallService.ScanPort(port);
    public List<(string AnalyzerName, int Port, bool RuleExists, bool PortInUse)> GetAnalyzerPortStatus() => FirewallService.GetAnalyzerPortStatus();
    public void FixAllMissingRules() => FirewallService.FixAllMissingRules();
    public void RemoveOrphanedRules() => FirewallService.RemoveOrphanedRules();
    public void RemoveUnusedPelreToRules() => FirewallService.RemoveUnusedPelreToRules();
    /// <summary>
    /// Takes the analyzer both as it was before the save and as saved, so the caller has to capture
    /// the old state before saving and pass both here.
    /// </summary>
    public void SyncAnalyzerRuleAfterSave(DatabaseLayer.Models.Analyzer oldAnalyzer, DatabaseLayer.Models.Analyzer savedAnalyzer) => FirewallService.SyncAnalyzerRuleAfterSave(oldAnalyzer, savedAnalyzer);
    public void LogAuditEvent(FirewallAuditEvent evt) => FirewallService.LogAuditEvent(evt);
    /// <summary>
    /// Nothing is caught at this layer, so an exception from FirewallService reaches the caller;
    /// otherwise its RestartResult is returned as is.
    /// </summary>
    public RestartResult RestartFirewall() => FirewallService.RestartFirewall();
    public RestartResult EnableFirewall() => FirewallService.EnableFirewall();

    // ── Power Management ────────────────────────────────────────────
    public PowerManagementService.PowerManagementInfo GetPowerSettings() => PowerManagementService.GetPowerSettings();
    /// <summary>
    /// Returns the service's success flag directly, and EnableSleep below is the matching call for
    /// turning sleep back on.
    /// </summary>
    public bool DisableSleep() => PowerManagementService.DisableSleep();
    public bool EnableSleep() => PowerManagementService.EnableSleep();

    // ── Log Database ────────────────────────────────────────────────
    public LogDatabaseStats GetStats() => LogDatabaseCleaner.GetStats();
}
