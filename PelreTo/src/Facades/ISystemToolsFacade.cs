using PelreTo.DatabaseLayer.Models;
using PelreTo.Services;
using static PelreTo.Services.FirewallService;
using static PelreTo.Services.PowerManagementService;

namespace PelreTo.Facades
{
    /// <summary>
    /// Facade for system-level tools: firewall management, power settings, and database stats.
    /// </summary>
    public interface ISystemToolsFacade
    {
        // --- Firewall Diagnostics ---

        /// <summary>Returns true when the current process runs with admin privileges.</summary>
        bool IsRunningAsAdmin();

        /// <summary>Returns true when Windows Defender Firewall is active on any profile.</summary>
        bool IsFirewallEnabled();

        /// <summary>Returns true when the machine is joined to a domain.</summary>
        bool IsDomainJoined();

        /// <summary>Returns the current domain name, or empty string if not domain-joined.</summary>
        string GetDomainName();

        /// <summary>Returns the active firewall profile name (Domain / Private / Public / Unknown).</summary>
        string GetActiveProfile();

        /// <summary>Returns per-profile firewall enabled/disabled information.</summary>
        List<FirewallProfileInfo> GetProfileFirewallInfo();

        /// <summary>Returns consolidated domain-network diagnostics.</summary>
        DomainNetworkDiagnostics GetDomainNetworkDiagnostics();

        /// <summary>Evaluates whether Last Resort default-allow can be set safely for domain use.</summary>
        LastResortReadinessResult EvaluateLastResortReadiness();

        // --- Firewall Rule Management ---
        void EnsurePortRule(string analyzerName, int port);
        /// <summary>
        /// Takes the same analyzer name and port pair that EnsurePortRule was given.
        /// </summary>
        void RemovePortRule(string analyzerName, int port);
        void RemoveRule(string ruleName);
        void EnsureApplicationRule(string exePath);
        bool RuleExists(string ruleName);
        bool ApplicationRuleExists(string exePath);
        List<FirewallRuleStatus> GetPelreToRuleStatus();
        /// <summary>
        /// The action is passed as a string and is not checked by this interface.
        /// </summary>
        void ApplyRuleAction(string ruleName, string action);
        bool IsPortInUse(int port);
        /// <summary>
        /// Each listener's local IP address and port.
        /// </summary>
        List<(string LocalAddress, int Port)> GetActiveTcpListeners();
        List<ListenerInfo> GetActiveTcpListenersDetailed();
        List<string> GetFirewallDiagnostics();
        PortScanResult ScanPort(int port);
        /// <summary>
        /// Reports, for each analyzer port, whether a rule exists and whether the port is bound, as
        /// two separate flags.
        /// </summary>
        List<(string AnalyzerName, int Port, bool RuleExists, bool PortInUse)> GetAnalyzerPortStatus();
        /// <summary>
        /// Acts on every analyzer port at once, not on a single analyzer.
        /// </summary>
        void FixAllMissingRules();
        void RemoveOrphanedRules();
        void RemoveUnusedPelreToRules();
        /// <summary>
        /// Takes both the old and the saved analyzer so a changed name or port can move its rule.
        /// </summary>
        void SyncAnalyzerRuleAfterSave(Analyzer oldAnalyzer, Analyzer savedAnalyzer);

        // --- Firewall Actions ---

        /// <summary>
        /// Enables the Windows Firewall globally via the elevated PowerShell helper.
        /// Requires the caller process to be running as admin.
        /// </summary>
        RestartResult EnableFirewall();

        /// <summary>
        /// Restarts the Windows Firewall service via the elevated PowerShell helper.
        /// Requires the caller process to be running as admin.
        /// </summary>
        RestartResult RestartFirewall();

        /// <summary>
        /// Logs an audit entry for a firewall action.
        /// </summary>
        void LogAuditEvent(FirewallAuditEvent evt);

        // --- Power Management ---

        /// <summary>Returns current AC/DC power settings for display and verification.</summary>
        PowerManagementInfo GetPowerSettings();

        /// <summary>Disables sleep and hibernate (sets all standby timeouts to 0 on AC and DC).</summary>
        bool DisableSleep();

        /// <summary>Restores typical sleep/hibernate timeout settings on AC and DC.</summary>
        bool EnableSleep();

        // --- Database Maintenance ---

        /// <summary>Returns database statistics. Throws on failure — callers are responsible for error handling and UI feedback.</summary>
        PelreTo.Utilities.LogDatabaseStats GetStats();
    }
}
