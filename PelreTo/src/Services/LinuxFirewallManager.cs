/*
 * Implements the firewall-manager contract on Linux by passing rule, status and enable or restart
 * calls to whichever provider the factory reports as active, and it asks the factory again on each
 * call. Analyzer port rules are named by FirewallService.GetAnalyzerRuleName and are always opened
 * as tcp. The status and fix methods build on GetAnalyzerPortStatus, which joins TCP/IP client
 * analyzers from the database with rule and listener checks. Backup, rollback, domain, elevation
 * and default-inbound members return fixed negative or empty results. The only state is the
 * platform flag and factory set in the constructor, and every provider-backed method returns a
 * neutral value when either is missing.
 */
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.Helpers.Logging;
using PelreTo.Services.Firewall.Providers;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace PelreTo.Services;

/// <summary>
/// Linux-specific firewall management using native Linux firewall backends.
/// Delegates to ILinuxFirewallProvider implementations.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
public sealed class LinuxFirewallManager : IFirewallManager
{
    /// <summary>
    /// Set once from the runtime OS check; the class is annotated for Linux but still guards each
    /// call with this flag.
    /// </summary>
    private readonly bool _isLinux;
    /// <summary>
    /// Null when not on Linux, so each provider use checks it before calling GetActiveProvider.
    /// </summary>
    private readonly LinuxFirewallProviderFactory? _factory;

    public LinuxFirewallManager()
    {
        _isLinux = RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
        if (_isLinux)
        {
            _factory = new LinuxFirewallProviderFactory();
        }
    }

    /// <summary>
    /// Treats an effective user id of 0 as admin by running the id command; a failed start, any
    /// exception or any other output gives false.
    /// </summary>
    public bool IsRunningAsAdmin()
    {
        if (!_isLinux)
        {
            return false;
        }

        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "id",
                Arguments = "-u",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var proc = System.Diagnostics.Process.Start(psi);
            if (proc is null)
            {
                return false;
            }

            // Output is read to the end first, so the wait of up to 2 seconds only lets the
            // process exit; the trimmed text must be exactly "0".
            var output = proc.StandardOutput.ReadToEnd().Trim();
            proc.WaitForExit(2000);
            return output == "0";
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The elevation helpers do nothing here: each reports failure, and restarting as admin is a
    /// no-op.
    /// </summary>
    public bool RunElevatedNetsh(string arguments) => false;
    public bool RunElevatedNetshBatch(IEnumerable<string> commands) => false;
    public bool RunElevatedBatch(IEnumerable<string> commands) => false;
    public void RestartAsAdmin()
    {
    }

    public bool IsFirewallEnabled()
    {
        if (!_isLinux || _factory is null)
        {
            return false;
        }
        // Enabled means the active provider reports itself active; no separate state is kept.
        return _factory.GetActiveProvider().IsActive();
    }

    public bool IsDomainJoined() => false;

    public string GetDomainName() => string.Empty;

    /// <summary>
    /// Gives the provider name when it is active, "Inactive" when it is not, and "Unknown" off
    /// Linux.
    /// </summary>
    public string GetActiveProfile()
    {
        if (!_isLinux || _factory is null)
        {
            return "Unknown";
        }
        var provider = _factory.GetActiveProvider();
        return provider.IsActive() ? provider.ProviderName : "Inactive";
    }

    /// <summary>
    /// Reports one pseudo-profile named after the provider, with a fixed "Allow" value and two null
    /// fields, rather than real per-profile data.
    /// </summary>
    public List<FirewallService.FirewallProfileInfo> GetProfileFirewallInfo()
    {
        if (!_isLinux || _factory is null)
        {
            return new List<FirewallService.FirewallProfileInfo>();
        }
        var provider = _factory.GetActiveProvider();
        var info = new FirewallService.FirewallProfileInfo(
            provider.ProviderName,
            provider.IsActive(),
            "Allow",
            null,
            null
        );
        return new List<FirewallService.FirewallProfileInfo> { info };
    }

    /// <summary>
    /// The domain fields are fixed to not joined and empty; only the profile parts come from the
    /// live provider.
    /// </summary>
    public FirewallService.DomainNetworkDiagnostics GetDomainNetworkDiagnostics()
    {
        return new FirewallService.DomainNetworkDiagnostics(
            IsDomainJoined: false,
            DomainName: string.Empty,
            ActiveProfile: GetActiveProfile(),
            Profiles: GetProfileFirewallInfo(),
            Warnings: new List<string>(),
            GpoRule: null
        );
    }

    /// <summary>
    /// Always Hidden with no checks, so callers never offer the rollback flow here.
    /// </summary>
    public FirewallService.LastResortReadinessResult EvaluateLastResortReadiness()
    {
        return new FirewallService.LastResortReadinessResult(
            State: FirewallService.LastResortReadinessState.Hidden,
            Checks: new List<FirewallService.LastResortReadinessCheck>(),
            Recommendation: "Last-resort rollback is a Windows-specific concept; not applicable on Linux."
        );
    }

    /// <summary>
    /// Opens the analyzer's port as tcp under the shared rule name, so that RuleExists and
    /// ApplyRuleAction can later find it by that name.
    /// </summary>
    public void EnsurePortRule(string analyzerName, int port)
    {
        if (!_isLinux || _factory is null)
        {
            return;
        }

        string ruleName = FirewallService.GetAnalyzerRuleName(analyzerName, port);
        _factory.GetActiveProvider().AddPortRule(port, ruleName, "tcp");
    }

    public void RemovePortRule(string analyzerName, int port)
    {
        if (!_isLinux || _factory is null)
        {
            return;
        }

        string ruleName = FirewallService.GetAnalyzerRuleName(analyzerName, port);
        _factory.GetActiveProvider().RemovePortRule(port, ruleName, "tcp");
    }

    public void RemoveRule(string ruleName)
    {
        if (!_isLinux || string.IsNullOrWhiteSpace(ruleName) || _factory is null)
        {
            return;
        }

        // A name such as "PelreTo-5000" becomes "5000" and is removed as a tcp port rule; any
        // other name, including the "PelreTo - name - Port n" format, is removed by name.
        var sanitized = ruleName.Replace("PelreTo-", string.Empty).Replace("PelreTo ", string.Empty);
        // The original, unstripped name is passed along with the parsed port.
        if (int.TryParse(sanitized, out int port))
        {
            _factory.GetActiveProvider().RemovePortRule(port, ruleName, "tcp");
        }
        else
        {
            _factory.GetActiveProvider().RemoveRuleByName(ruleName);
        }
    }

    public void EnsureApplicationRule(string exePath)
    {
        // Not applicable on Linux
    }

    /// <summary>
    /// This is a case-sensitive substring match, not an equality check: searching "Port 80" also
    /// matches a listed rule whose name ends in "Port 8080".
    /// </summary>
    public bool RuleExists(string ruleName)
    {
        if (!_isLinux || string.IsNullOrWhiteSpace(ruleName) || _factory is null)
        {
            return false;
        }
        return _factory.GetActiveProvider().ListRules().Any(r => r.Name.Contains(ruleName, StringComparison.Ordinal));
    }

    public bool ApplicationRuleExists(string exePath) => false;

    /// <summary>
    /// Merges two sources: the rules the provider lists, and Missing rows for configured analyzers
    /// that have no rule.
    /// </summary>
    public List<FirewallService.FirewallRuleStatus> GetPelreToRuleStatus()
    {
        if (!_isLinux || _factory is null)
        {
            return new List<FirewallService.FirewallRuleStatus>();
        }

        // Rules that share a name collapse to the first entry listed.
        var rules = _factory.GetActiveProvider().ListRules()
            .GroupBy(r => r.Name)
            .Select(g => g.First())
            .ToList();

        // Each row is labelled Analyzer whatever its origin; enabled rules offer Remove, and
        // disabled ones offer no action.
        var statuses = rules.Select(r => new FirewallService.FirewallRuleStatus(
            Category: "Analyzer",
            Name: r.Name,
            RuleName: r.Name,
            Port: r.Port.ToString(),
            Status: r.Enabled ? "OK" : "Disabled",
            Details: $"Linux firewall rule (protocol: {r.Protocol}, direction: {r.Direction})",
            Action: r.Enabled ? "Remove" : "",
            Profiles: ""
        )).ToList();

        try
        {
            // Adds a Missing row with a Fix action for each analyzer whose rule is absent, unless
            // a listed rule already has that exact name; any failure here keeps the rows built so
            // far.
            foreach (var (analyzerName, port, ruleExists, _) in GetAnalyzerPortStatus())
            {
                if (!ruleExists)
                {
                    var ruleName = FirewallService.GetAnalyzerRuleName(analyzerName, port);
                    if (!statuses.Any(s => s.RuleName == ruleName))
                    {
                        statuses.Add(new FirewallService.FirewallRuleStatus(
                            Category: "Analyzer",
                            Name: analyzerName,
                            RuleName: ruleName,
                            Port: port.ToString(),
                            Status: "Missing",
                            Details: "Port rule is not configured in the firewall",
                            Action: "Fix",
                            Profiles: ""
                        ));
                    }
                }
            }
        }
        catch
        {
        }

        return statuses;
    }

    /// <summary>
    /// Splits the name back into analyzer and port and sends Fix to EnsurePortRule and Remove to
    /// RemovePortRule, ignoring case; other actions are ignored.
    /// </summary>
    public void ApplyRuleAction(string ruleName, string action)
    {
        if (!_isLinux || string.IsNullOrWhiteSpace(ruleName) || string.IsNullOrWhiteSpace(action) || _factory is null)
        {
            return;
        }

        // Parse analyzer name and port from rule name
        // Format: "PelreTo - {analyzerName} - Port {port}"
        const string prefix = "PelreTo - ";
        // Names in the short "PelreTo-5000" form are not handled here and return silently.
        if (!ruleName.StartsWith(prefix, StringComparison.Ordinal))
        {
            return;
        }

        var suffix = ruleName[prefix.Length..];
        // For "PelreTo - A - B - Port 80" this gives analyzer "A - B" and port 80.
        var portIndex = suffix.LastIndexOf(" - Port ", StringComparison.Ordinal);
        if (portIndex < 0)
        {
            return;
        }

        var analyzerName = suffix[..portIndex];
        // The text after the port marker must be a whole integer; for example "Port 80x" is
        // ignored.
        if (!int.TryParse(suffix[(portIndex + " - Port ".Length)..], out int port))
        {
            return;
        }

        if (action.Equals("Fix", StringComparison.OrdinalIgnoreCase))
        {
            EnsurePortRule(analyzerName, port);
        }
        else if (action.Equals("Remove", StringComparison.OrdinalIgnoreCase))
        {
            RemovePortRule(analyzerName, port);
        }
    }

    /// <summary>
    /// Compares only the port numbers of local TCP listeners, on any address; if the lookup fails
    /// the port reads as not in use.
    /// </summary>
    public bool IsPortInUse(int port)
    {
        try
        {
            var ipGlobalProperties = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties();
            var endpoints = ipGlobalProperties.GetActiveTcpListeners();
            return endpoints.Any(endpoint => endpoint.Port == port);
        }
        catch
        {
            return false;
        }
    }

    public List<(string LocalAddress, int Port)> GetActiveTcpListeners()
    {
        try
        {
            var ipGlobalProperties = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties();
            var endpoints = ipGlobalProperties.GetActiveTcpListeners();
            return endpoints.Select(endpoint => (endpoint.Address.ToString(), endpoint.Port)).ToList();
        }
        catch
        {
            return new List<(string, int)>();
        }
    }

    /// <summary>
    /// The process id and name are always 0 and empty, because only the endpoints are read.
    /// </summary>
    public List<FirewallService.ListenerInfo> GetActiveTcpListenersDetailed()
    {
        try
        {
            var ipGlobalProperties = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties();
            var endpoints = ipGlobalProperties.GetActiveTcpListeners();
            return endpoints.Select(endpoint => new FirewallService.ListenerInfo(
                LocalAddress: endpoint.Address.ToString(),
                Port: endpoint.Port,
                ProcessId: 0,
                ProcessName: string.Empty
            )).ToList();
        }
        catch
        {
            return new List<FirewallService.ListenerInfo>();
        }
    }

    /// <summary>
    /// Tries a loopback connection and waits up to 500 ms. Only a completed connection sets the
    /// listening fields; a timeout, a refusal or an exception leaves only the port set.
    /// </summary>
    public PortScanResult ScanPort(int port)
    {
        var result = new PortScanResult { Port = port };
        try
        {
            using var client = new TcpClient();
            var connectTask = client.BeginConnect("127.0.0.1", port, null, null);
            var success = connectTask.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(500));
            if (success && client.Connected)
            {
                result.IsListening = true;
                result.IsInUse = true;
                result.ListeningIP = "127.0.0.1";
            }
        }
        catch
        {
        }
        return result;
    }

    public List<(string AnalyzerName, int Port, bool RuleExists, bool PortInUse)> GetAnalyzerPortStatus()
    {
        // Client-side only: PelreTo doesn't host sockets.
        if (!_isLinux)
        {
            return new List<(string, int, bool, bool)>();
        }

        try
        {
            var results = new List<(string, int, bool, bool)>();
            // Only analyzers with the TCP/IP connection type and the Client role are checked;
            // entries whose Port does not parse as an integer are skipped silently.
            var analyzers = Analyzer.SearchAnalyzers()
                .Where(a => a.ConnectionType == "TCP/IP" && a.TcpIPType == "Client");

            foreach (var a in analyzers)
            {
                if (!int.TryParse(a.Port, out int port))
                {
                    continue;
                }

                var ruleName = FirewallService.GetAnalyzerRuleName(a.Name, port);
                // Each analyzer costs one provider rule listing through RuleExists and one
                // listener snapshot through IsPortInUse.
                var ruleExists = RuleExists(ruleName);
                var isPortInUse = IsPortInUse(port);
                results.Add((a.Name, port, ruleExists, isPortInUse));
            }

            return results;
        }
        catch
        {
            // Any exception discards the results gathered so far and returns an empty list.
            return new List<(string, int, bool, bool)>();
        }
    }

    /// <summary>
    /// Adds a rule for each entry that GetAnalyzerPortStatus reports as missing; a failure stops
    /// the loop silently, and rules already added stay in place.
    /// </summary>
    public void FixAllMissingRules()
    {
        if (!_isLinux)
        {
            return;
        }

        try
        {
            var status = GetAnalyzerPortStatus();
            foreach (var (analyzerName, port, ruleExists, _) in status)
            {
                if (!ruleExists)
                {
                    EnsurePortRule(analyzerName, port);
                }
            }
        }
        catch
        {
        }
    }

    public void RemoveOrphanedRules()
    {
        // Database rule tracking not implemented for Linux; always no-op.
        _ = _isLinux;
    }

    public void RemoveUnusedPelreToRules()
    {
        // Database rule tracking not implemented for Linux; always no-op.
        _ = _isLinux;
    }

    /// <summary>
    /// The old rule is removed before the new one is added, so when both resolve to the same name
    /// and port the rule is present at the end. Each step runs only when the helper gives a
    /// non-empty name and Port parses as an integer.
    /// </summary>
    public void SyncAnalyzerRuleAfterSave(Analyzer? oldAnalyzer, Analyzer? savedAnalyzer)
    {
        if (FirewallService.GetAnalyzerRuleName(oldAnalyzer) != "" && int.TryParse(oldAnalyzer!.Port, out var oldPort))
        {
            RemovePortRule(oldAnalyzer.Name, oldPort);
        }
        if (FirewallService.GetAnalyzerRuleName(savedAnalyzer) != "" && int.TryParse(savedAnalyzer!.Port, out var newPort))
        {
            EnsurePortRule(savedAnalyzer.Name, newPort);
        }
    }

    public FirewallService.RestartResult RestartFirewall()
    {
        if (!_isLinux || _factory is null)
        {
            return new FirewallService.RestartResult(false, "Not supported on this platform.");
        }
        var (success, message) = _factory.GetActiveProvider().RestartFirewall();
        return new FirewallService.RestartResult(success, message);
    }

    public FirewallService.RestartResult EnableFirewall()
    {
        if (!_isLinux || _factory is null)
        {
            return new FirewallService.RestartResult(false, "Not supported on this platform.");
        }
        // When the provider is already active this returns success without calling the provider.
        if (IsFirewallEnabled())
        {
            return new FirewallService.RestartResult(true, "Firewall is already enabled.");
        }

        var (success, message) = _factory.GetActiveProvider().EnableFirewall();
        return new FirewallService.RestartResult(success, message);
    }

    public List<string> GetFirewallDiagnostics()
    {
        if (!_isLinux || _factory is null)
        {
            return new List<string> { "Linux firewall management is not supported on this platform." };
        }

        var provider = _factory.GetActiveProvider();
        var lines = new List<string>
        {
            $"Firewall provider: {provider.ProviderName} (Active: {provider.IsActive()})"
        };

        // The provider's rule list is taken as the PelreTo rules; an empty list gives a single
        // explanatory line.
        var rules = provider.ListRules();
        if (rules.Count == 0)
        {
            lines.Add("No PelreTo rules found.");
            return lines;
        }

        // Writes one line per rule showing direction, name, port, protocol and enabled state.
        lines.AddRange(rules.Select(r =>
            $"[{r.Direction}] {r.Name} | port={r.Port} | proto={r.Protocol} | enabled={r.Enabled}"));
        return lines;
    }

    public List<string> GetNetshRuleBlocks(string ruleName)
    {
        // Linux doesn't use netsh blocks; return empty list.
        return new List<string>();
    }

    public bool HasActiveBackup()
    {
        return false;
    }

    public FirewallService.RollbackResult RollbackLastResortDefaultInbound()
    {
        return new FirewallService.RollbackResult(
            Success: false,
            Message: "Last-resort rollback is a Windows-specific concept; not applicable on Linux.",
            BackupId: null,
            RestoredValue: null
        );
    }

    public bool WriteBackupToFile(FirewallService.FirewallStateBackup backup)
    {
        return false;
    }

    public bool DeleteBackupFile()
    {
        return false;
    }

    public string? GetCurrentDefaultInboundAction(string profileName)
    {
        return null;
    }

    public bool ExecuteDefaultInboundActionChange(string profileName, string newAction)
    {
        return false;
    }

    public bool VerifyDefaultInboundAction(string profileName, string expectedAction)
    {
        return false;
    }

    public void LogAuditEvent(FirewallService.FirewallAuditEvent evt)
    {
        try
        {
            // A null event prints empty fields, and null Previous or New values print as "null";
            // Trigger is added only when it is non-empty.
            var message = $"Firewall Audit | Action: {evt?.Action} | Profile: {evt?.Profile} | " +
                         $"Previous: {evt?.PreviousValue ?? "null"} | New: {evt?.NewValue ?? "null"}" +
                         (string.IsNullOrEmpty(evt?.Trigger) ? "" : $" | Trigger: {evt.Trigger}");
            Logger.LogSystem(LogComponent.FIREWALL, message, "", LogLevel.INFO, "");
        }
        catch
        {
            // Swallow audit failures to preserve main workflow
        }
    }
}
