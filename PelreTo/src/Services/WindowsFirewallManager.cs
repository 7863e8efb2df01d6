/*
 * Manages Windows Firewall rules for the application and its TCP client analyzers by running
 * netsh.exe. When the process is already elevated it runs netsh directly; otherwise it writes a
 * .cmd batch and starts it with the runas verb. It reads netsh's verbose text back and splits it
 * into one block per rule. Analyzer rule names come from FirewallService.GetAnalyzerRuleName, so
 * every create, check and delete path must use that helper to find the same rule. The expected
 * rule set is derived from Analyzer.SearchAnalyzers filtered to TCP/IP clients with a numeric
 * port, and compared with what netsh reports. Parsing, command building, backups and
 * inbound-policy logic are delegated to FirewallService.
 */
using System.Diagnostics;
using System.ComponentModel;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.Helpers.Logging;

namespace PelreTo.Services;

/// <summary>
/// Windows Firewall manager implementation for Windows.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed partial class WindowsFirewallManager : IFirewallManager
{
    /// <summary>
    /// Name of the application inbound rule. It is passed to netsh as a rule name, checked as a
    /// special case in ApplyRuleAction, and always added to the expected names, so cleanup does not
    /// list it as unused.
    /// </summary>
    private const string AppRuleName = "PelreTo Application";

    public bool IsRunningAsAdmin()
    {
        // Returns false off Windows, so the token lookup below is never attempted there. Every
        // write path uses this result to choose between direct netsh and an elevated batch.
        if (!OperatingSystem.IsWindows()) return false;
        // The identity wraps an OS token handle, hence the using.
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Creates or refreshes the inbound TCP allow rule for one analyzer port. When elevated, the
    /// commands from BuildPortRuleCommands run as one netsh process each. Otherwise they all go
    /// into a single elevated batch, so the user sees one UAC prompt.
    /// </summary>
    public void EnsurePortRule(string analyzerName, int port)
    {
        var ruleName = FirewallService.GetAnalyzerRuleName(analyzerName, port);

        if (IsRunningAsAdmin())
        {
            RunNetshCommandsDirect(FirewallService.BuildPortRuleCommands(ruleName, port));
            return;
        }

        RunElevatedNetshBatch(FirewallService.BuildPortRuleCommands(ruleName, port));
    }

    /// <summary>
    /// Deletes by name only, so every rule carrying that name goes, whatever its port or direction.
    /// </summary>
    public void RemovePortRule(string analyzerName, int port)
    {
        var ruleName = FirewallService.GetAnalyzerRuleName(analyzerName, port);
        // When elevated, the netsh output is captured and discarded; otherwise the delete runs
        // through the batch path, which waits at most 30 seconds.
        if (IsRunningAsAdmin())
            RunNetshCapture($"advfirewall firewall delete rule name=\"{ruleName}\"");
        else
            RunElevatedNetsh($"advfirewall firewall delete rule name=\"{ruleName}\"");
    }

    /// <summary>
    /// Same delete as RemovePortRule, for a rule name the caller already has.
    /// </summary>
    public void RemoveRule(string ruleName)
    {
        if (IsRunningAsAdmin())
            RunNetshCapture($"advfirewall firewall delete rule name=\"{ruleName}\"");
        else
            RunElevatedNetsh($"advfirewall firewall delete rule name=\"{ruleName}\"");
    }

    /// <summary>
    /// Dispatches a status-row action. The cleanup sentinel removes all unused PelreTo rules, and
    /// "Remove" deletes the named rule. Any other action recreates either the application rule or
    /// the analyzer rule whose computed name equals ruleName.
    /// </summary>
    public void ApplyRuleAction(string ruleName, string action)
    {
        // A blank name or action does nothing. This is how the Maintenance row with an empty
        // RuleName, produced when nothing is unused, stays inert.
        if (string.IsNullOrWhiteSpace(ruleName) || string.IsNullOrWhiteSpace(action)) return;

        // Checked before the action, so the sentinel triggers cleanup whatever action string
        // arrives with it.
        if (ruleName == "__cleanup_unused_pelreto_rules__")
        {
            RemoveUnusedPelreToRules();
            return;
        }

        // Case-sensitive; "remove" in another case falls through to the re-create branches.
        if (action == "Remove")
        {
            RemoveRule(ruleName);
            return;
        }

        // The application rule is rebuilt for the running executable's path. If the main module
        // path is unavailable, nothing happens.
        if (ruleName == AppRuleName)
        {
            var exePath = Process.GetCurrentProcess().MainModule?.FileName;
            if (!string.IsNullOrWhiteSpace(exePath))
                EnsureApplicationRule(exePath);
            return;
        }

        // Finds the analyzer by recomputing each TCP client's rule name from its name and parsed
        // port and comparing exactly, with case. A rule name no current analyzer produces leads to
        // no action.
        var analyzer = Analyzer.SearchAnalyzers()
            .FirstOrDefault(a =>
                a.ConnectionType == "TCP/IP" &&
                a.TcpIPType == "Client" &&
                int.TryParse(a.Port, out var p) &&
                ruleName == FirewallService.GetAnalyzerRuleName(a.Name, p));

        // The port is parsed again because the out variable inside the lambda is not in scope
        // here.
        if (analyzer != null && int.TryParse(analyzer.Port, out var analyzerPort))
            EnsurePortRule(analyzer.Name, analyzerPort);
    }

    /// <summary>
    /// Keeps the analyzer's firewall rule in step with a save. If the computed name changed, the
    /// old rule is deleted and the new one created. If the name is unchanged, the rule is rebuilt
    /// only when netsh does not show exactly one correct block. Deletes and creates share one list,
    /// so a non-admin user gets one elevated batch.
    /// </summary>
    public void SyncAnalyzerRuleAfterSave(Analyzer? oldAnalyzer, Analyzer savedAnalyzer)
    {
        var commands = new List<string>();

        var oldRuleName = FirewallService.GetAnalyzerRuleName(oldAnalyzer);
        var newRuleName = FirewallService.GetAnalyzerRuleName(savedAnalyzer);

        // Names are compared ignoring case, so a change in letter case alone does not queue a
        // delete of the old rule.
        if (!string.IsNullOrWhiteSpace(oldRuleName) &&
            !oldRuleName.Equals(newRuleName, StringComparison.OrdinalIgnoreCase))
        {
            // The delete is queued before the create commands, so when both run in one batch the
            // old rule is gone before the new one is added.
            commands.Add($"advfirewall firewall delete rule name=\"{oldRuleName}\"");
        }

        // A non-numeric port skips the create even when the name changed, leaving only the delete
        // of the old rule.
        if (!string.IsNullOrWhiteSpace(newRuleName) &&
            int.TryParse(savedAnalyzer.Port, out var port) &&
            NeedsPortRuleRepair(newRuleName, port, oldRuleName))
        {
            commands.AddRange(FirewallService.BuildPortRuleCommands(newRuleName, port));
        }

        // With nothing to do, no netsh process runs and no UAC prompt appears.
        if (commands.Count == 0) return;

        if (IsRunningAsAdmin())
            RunNetshCommandsDirect(commands);
        else
            RunElevatedNetshBatch(commands);
    }

    public FirewallService.RestartResult RestartFirewall()
    {
        try
        {
            // Restarts the firewall service (mpssvc); its rules and policy stay as they are.
            var psi = new ProcessStartInfo("powershell", "-NoProfile -Command \"Restart-Service -Name mpssvc -Force\"")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var p = Process.Start(psi);
            // Success needs all three conditions: a process was started, it exited within 30
            // seconds, and it returned exit code 0. Because of short-circuit order, ExitCode is
            // read only after a completed wait; reading it before exit would throw. After a
            // timeout the child may still be running.
            var restarted = p is not null && p.WaitForExit(30000) && p.ExitCode == 0;
            return new FirewallService.RestartResult(restarted,
                restarted ? "Windows Firewall service restarted." : "Windows Firewall service could not be restarted.");
        }
        catch (Exception ex)
        {
            // A start failure, such as powershell not being found, becomes a failed result
            // carrying the exception message instead of propagating.
            return new FirewallService.RestartResult(false, ex.Message);
        }
    }

    public FirewallService.RestartResult EnableFirewall()
    {
        try
        {
            var psi = new ProcessStartInfo("netsh", "advfirewall set allprofiles state on")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var p = Process.Start(psi);
            p?.WaitForExit(10000);
            // The result is true whenever netsh started without an exception. The exit code and
            // output are not inspected, and the wait is capped at 10 seconds.
            return new FirewallService.RestartResult(true, "Windows Firewall enabled for all profiles.");
        }
        catch (Exception ex)
        {
            return new FirewallService.RestartResult(false, ex.Message);
        }
    }

    /// <summary>
    /// True when netsh lists at least one block whose Rule Name equals ruleName, whatever that
    /// block's settings are.
    /// </summary>
    public bool RuleExists(string ruleName)
    {
        return GetNetshRuleBlocks(ruleName).Count > 0;
    }

    public void EnsureApplicationRule(string exePath)
    {
        if (IsRunningAsAdmin())
        {
            RunNetshCommandsDirect(FirewallService.BuildApplicationRuleCommands(exePath));
            return;
        }

        RunElevatedNetshBatch(FirewallService.BuildApplicationRuleCommands(exePath));
    }

    /// <summary>
    /// The match checks only name, Enabled, Direction and Action; the exePath argument is not
    /// compared with the rule's program.
    /// </summary>
    public bool ApplicationRuleExists(string exePath)
    {
        return GetNetshRuleBlocks(AppRuleName).Any(block =>
            FirewallService.NetshBlockHasValue(block, "Rule Name", AppRuleName) &&
            FirewallService.NetshBlockHasValue(block, "Enabled", "Yes") &&
            FirewallService.NetshBlockHasValue(block, "Direction", "In") &&
            FirewallService.NetshBlockHasValue(block, "Action", "Allow"));
    }

    /// <summary>
    /// A port counts as in use if something listens on it or any TCP connection has it as its local
    /// port. Remote ports are not considered here, unlike in ScanPort.
    /// </summary>
    public bool IsPortInUse(int port)
    {
        var props = IPGlobalProperties.GetIPGlobalProperties();
        var listeners = props.GetActiveTcpListeners();
        var connections = props.GetActiveTcpConnections();
        return listeners.Any(l => l.Port == port)
            || connections.Any(c => c.LocalEndPoint.Port == port);
    }

    /// <summary>
    /// Builds the status table: the application row first, then one row per TCP client analyzer
    /// with a numeric port in SearchAnalyzers order, then a Maintenance row last. Each expected
    /// name gets its own netsh query, plus one full rule listing for the unused check, so the cost
    /// grows with the analyzer count.
    /// </summary>
    public List<FirewallService.FirewallRuleStatus> GetPelreToRuleStatus()
    {
        var statuses = new List<FirewallService.FirewallRuleStatus>();
        var expectedRuleNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Empty when the main module is unavailable; the path only appears in the row details.
        var exePath = Process.GetCurrentProcess().MainModule?.FileName ?? "";

        // Application rule — always checked against current exe path
        var appBlocks = GetNetshRuleBlocks(AppRuleName);
        // Expected names are gathered while rows are built, so the unused check below subtracts
        // exactly the rules that got a row.
        expectedRuleNames.Add(AppRuleName);
        statuses.Add(BuildApplicationStatusRow(appBlocks, exePath));

        // TCP client analyzer rules
        foreach (var analyzer in Analyzer.SearchAnalyzers().Where(a =>
            a.ConnectionType == "TCP/IP" && a.TcpIPType == "Client").ToList())
        {
            // Analyzers with a non-numeric port get no row, and their rule name is never added to
            // the expected set.
            if (!int.TryParse(analyzer.Port, out var port)) continue;

            var ruleName = FirewallService.GetAnalyzerRuleName(analyzer.Name, port);
            expectedRuleNames.Add(ruleName);
            statuses.Add(BuildAnalyzerStatusRow(analyzer.Name, port, GetNetshRuleBlocks(ruleName)));
        }

        // Anything that looks like a PelreTo rule but matches neither the application rule nor a
        // current TCP client analyzer rule is reported as unused. The comparison ignores case,
        // like expectedRuleNames.
        var unusedRuleNames = GetExistingPelreToRuleNames()
            .Where(ruleName => !expectedRuleNames.Contains(ruleName))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(ruleName => ruleName)
            .ToList();

        // The sentinel RuleName ties this row to ApplyRuleAction's cleanup branch; with nothing
        // unused the name is empty and ApplyRuleAction ignores it. With two leftover rules,
        // Details reads "2 unused rule(s): " followed by the sorted names formatted by
        // FormatRuleList.
        statuses.Add(new FirewallService.FirewallRuleStatus(
            Category: "Maintenance",
            Name: "Unused PelreTo rules",
            RuleName: unusedRuleNames.Count > 0 ? "__cleanup_unused_pelreto_rules__" : "",
            Port: "",
            Status: unusedRuleNames.Count > 0 ? "Cleanup Needed" : "OK",
            Details: unusedRuleNames.Count > 0
                ? $"{unusedRuleNames.Count} unused rule(s): {FirewallService.FormatRuleList(unusedRuleNames)}"
                : "No unused PelreTo firewall rules found.",
            Action: unusedRuleNames.Count > 0 ? "Fix" : "Fix",
            Profiles: ""));

        return statuses;
    }

    /// <summary>
    /// Looks only at the current profile. The result is true if any line starting with "State" also
    /// contains "ON" in any case. If netsh fails, the capture is empty and the result is false.
    /// </summary>
    public bool IsFirewallEnabled()
    {
        var output = RunNetshCapture("advfirewall show currentprofile");
        return output.Split('\n').Any(line =>
            line.Trim().StartsWith("State", StringComparison.OrdinalIgnoreCase) &&
            line.Contains("ON", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Membership is taken from the signed-in user's USERDNSDOMAIN variable first, then from the
    /// machine's DNS domain name. Any exception gives false.
    /// </summary>
    public bool IsDomainJoined()
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("USERDNSDOMAIN")))
            {
                return true;
            }

            var props = IPGlobalProperties.GetIPGlobalProperties();
            return !string.IsNullOrWhiteSpace(props.DomainName);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Uses the same sources in the same order as IsDomainJoined, so a domain that one reports is
    /// the name the other returns. Failures give an empty string, not null.
    /// </summary>
    public string GetDomainName()
    {
        try
        {
            var userDns = Environment.GetEnvironmentVariable("USERDNSDOMAIN");
            if (!string.IsNullOrWhiteSpace(userDns))
            {
                return userDns;
            }

            var props = IPGlobalProperties.GetIPGlobalProperties();
            return string.IsNullOrWhiteSpace(props.DomainName) ? "" : props.DomainName;
        }
        catch
        {
            return "";
        }
    }

    public string GetActiveProfile()
    {
        return FirewallService.ParseActiveProfileFromNetsh(RunNetshCapture("advfirewall show currentprofile"));
    }

    /// <summary>
    /// Runs one netsh query per profile in the order domain, private, public. A failed query gives
    /// an empty capture, which is passed to the parsers as is. Policy-merge and GPO status come
    /// from FirewallService per profile.
    /// </summary>
    public List<FirewallService.FirewallProfileInfo> GetProfileFirewallInfo()
    {
        var profiles = new List<FirewallService.FirewallProfileInfo>();
        foreach (var raw in new[] { "domain", "private", "public" })
        {
            var output = RunNetshCapture($"advfirewall show {raw}profile");
            var enabled = FirewallService.ParseProfileEnabledFromNetsh(output);
            var defaultInbound = FirewallService.ParseDefaultInboundActionFromNetsh(output);
            var policyMerge = ReadAllowLocalPolicyMerge(raw);
            var gpoDefaultActionManaged = IsDefaultInboundActionGpoManaged(raw);

            // Capitalizes the first letter only; for example, "private" becomes "Private".
            // GetCurrentDefaultInboundAction matches these names ignoring case.
            var displayName = char.ToUpper(raw[0]) + raw[1..];
            profiles.Add(new FirewallService.FirewallProfileInfo(
                displayName, enabled, defaultInbound, policyMerge, gpoDefaultActionManaged));
        }

        return profiles;
    }

    /// <summary>
    /// Gathers domain membership, the active profile, per-profile settings and GPO detection, then
    /// hands them all to BuildDomainWarnings. The domain name is looked up only when joined, so a
    /// machine that is not joined reports an empty name.
    /// </summary>
    public FirewallService.DomainNetworkDiagnostics GetDomainNetworkDiagnostics()
    {
        var isDomainJoined = IsDomainJoined();
        var domainName = isDomainJoined ? GetDomainName() : "";
        var activeProfile = GetActiveProfile();
        var profiles = GetProfileFirewallInfo();
        var gpoDetection = FirewallService.DetectGpoDeployedPelreToRules();
        var warnings = FirewallService.BuildDomainWarnings(isDomainJoined, activeProfile, profiles, gpoDetection);

        return new FirewallService.DomainNetworkDiagnostics(
            isDomainJoined,
            domainName,
            activeProfile,
            profiles,
            warnings,
            gpoDetection);
    }

    /// <summary>
    /// Combines elevation, the full rule status table and the domain diagnostics. This repeats
    /// every netsh query those methods make, including the full rule listing.
    /// </summary>
    public FirewallService.LastResortReadinessResult EvaluateLastResortReadiness()
    {
        var isAdmin = IsRunningAsAdmin();
        var rules = GetPelreToRuleStatus();
        var diagnostics = GetDomainNetworkDiagnostics();
        return FirewallService.EvaluateLastResortReadinessCore(isAdmin, rules, diagnostics);
    }

    /// <summary>
    /// Short text summary for display, one label and value per line. The application line uses
    /// ApplicationRuleExists with its name-and-settings match.
    /// </summary>
    public List<string> GetFirewallDiagnostics()
    {
        var diag = new List<string>
        {
            $"Running as Admin: {IsRunningAsAdmin()}",
            $"Firewall Enabled: {IsFirewallEnabled()}",
        };
        var exePath = Process.GetCurrentProcess().MainModule?.FileName ?? "";
        diag.Add($"Application Rule: {(ApplicationRuleExists(exePath) ? "Exists" : "Missing")}");
        var listeners = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();
        diag.Add($"Active TCP Listeners: {listeners.Length}");
        return diag;
    }

    public List<(string LocalAddress, int Port)> GetActiveTcpListeners()
    {
        var props = IPGlobalProperties.GetIPGlobalProperties();
        return props.GetActiveTcpListeners()
            .Select(l => (LocalAddress: l.Address.ToString(), l.Port))
            .OrderBy(l => l.Port)
            .ToList();
    }

    public List<FirewallService.ListenerInfo> GetActiveTcpListenersDetailed()
    {
        var props = IPGlobalProperties.GetIPGlobalProperties();
        var listeners = props.GetActiveTcpListeners()
            .Select(l => (Ip: l.Address.ToString(), l.Port))
            .OrderBy(l => l.Port)
            .ToList();

        var listenerToPid = new Dictionary<string, int>();

        try
        {
            var psi = new ProcessStartInfo("netstat", "-ano")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var p = Process.Start(psi);
            // Output is read to the end before waiting, so the child cannot block on a full stdout
            // pipe. The wait afterwards is capped at 5 seconds.
            var output = p?.StandardOutput.ReadToEnd() ?? "";
            p?.WaitForExit(5000);

            listenerToPid = FirewallService.ParseNetstatListeningEntries(output);
        }
        catch { }

        // Each distinct PID is resolved once. A process that has exited or cannot be opened is
        // recorded as "Not available".
        var processNames = new Dictionary<int, string>();
        foreach (var pid in listenerToPid.Values.Distinct())
        {
            // Zero and negative PIDs are skipped here and end up as "Not available" in the
            // projection below.
            if (pid <= 0) continue;
            try
            {
                using var p = Process.GetProcessById(pid);
                processNames[pid] = p.ProcessName;
            }
            catch
            {
                processNames[pid] = "Not available";
            }
        }

        // A listener with no netstat entry gets PID 0 and "Not available".
        return listeners.Select(l =>
        {
            var key = $"{l.Ip}:{l.Port}";
            var pid = listenerToPid.GetValueOrDefault(key, 0);
            var procName = pid > 0 && processNames.TryGetValue(pid, out var n) ? n : "Not available";
            return new FirewallService.ListenerInfo(l.Ip, l.Port, pid, procName);
        }).ToList();
    }

    /// <summary>
    /// Fills a PortScanResult from three sources: a listener on the port, any TCP connection using
    /// it as local or remote port, and the first netstat line that mentions it with a positive PID.
    /// </summary>
    public PortScanResult ScanPort(int port)
    {
        var result = new PortScanResult { Port = port };
        var listeners = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();
        var connections = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections();

        var listener = listeners.FirstOrDefault(l => l.Port == port);
        if (listener != null)
        {
            result.IsListening = true;
            result.ListeningIP = listener.Address.ToString();
        }

        // Remote ports count here, so an outgoing connection to the port sets IsInUse even when
        // nothing local listens on it.
        if (connections.Any(c => c.LocalEndPoint.Port == port || c.RemoteEndPoint.Port == port))
            result.IsInUse = true;

        try
        {
            var psi = new ProcessStartInfo("netstat", "-ano")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var p = Process.Start(psi);
            var output = p?.StandardOutput.ReadToEnd() ?? "";
            p?.WaitForExit(5000);

            foreach (var line in output.Split('\n'))
            {
                if (line.Contains($":{port} ") &&
                    int.TryParse(line.Trim().Split([' '], StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(4), out var pid) &&
                    pid > 0)
                {
                    try
                    {
                        var proc = Process.GetProcessById(pid);
                        result.ProcessName = proc.ProcessName;
                        result.ProcessId = pid;
                        // The first matching line ends the search whether or not its process can
                        // be opened. A failure on that PID leaves ProcessName and ProcessId unset.
                        break;
                    }
                    catch { break; }
                }
            }
        }
        catch { }

        return result;
    }

    /// <summary>
    /// One tuple per TCP client analyzer with a numeric port. RuleExists here requires an enabled
    /// inbound TCP allow block on exactly this port, which is stricter than RuleExists(string).
    /// PortInUse counts listeners and the local ends of connections.
    /// </summary>
    public List<(string AnalyzerName, int Port, bool RuleExists, bool PortInUse)>
        GetAnalyzerPortStatus()
    {
        var results = new List<(string AnalyzerName, int Port, bool RuleExists, bool PortInUse)>();
        var analyzers = Analyzer.SearchAnalyzers().Where(a =>
            a.ConnectionType == "TCP/IP" && a.TcpIPType == "Client");
        var listeners = GetActiveTcpListeners();

        foreach (var analyzer in analyzers)
        {
            if (!int.TryParse(analyzer.Port, out var port)) continue;
            var ruleName = FirewallService.GetAnalyzerRuleName(analyzer.Name, port);
            var ruleExists = PortRuleExists(ruleName, port);
            // Listeners are read once before the loop, while connections are fetched again for
            // every analyzer.
            var portInUse = listeners.Any(l => l.Port == port) ||
                            IPGlobalProperties.GetIPGlobalProperties()
                                .GetActiveTcpConnections().Any(c => c.LocalEndPoint.Port == port);
            results.Add((analyzer.Name, port, ruleExists, portInUse));
        }

        return results;
    }

    /// <summary>
    /// Recreates the application rule and every TCP client analyzer rule without first checking
    /// which ones exist. Without elevation, all commands go into one elevated batch with a single
    /// prompt. With elevation, each rule goes through the Ensure methods, whose own admin check
    /// then takes the direct netsh path.
    /// </summary>
    public void FixAllMissingRules()
    {
        var exePath = Process.GetCurrentProcess().MainModule?.FileName;

        if (!IsRunningAsAdmin())
        {
            var batchCommands = new List<string>();
            // Without a main module path, only the analyzer rules are rebuilt.
            if (exePath != null)
            {
                batchCommands.AddRange(FirewallService.BuildApplicationRuleCommands(exePath));
            }

            foreach (var analyzer in Analyzer.SearchAnalyzers().Where(a =>
                a.ConnectionType == "TCP/IP" && a.TcpIPType == "Client"))
            {
                if (!int.TryParse(analyzer.Port, out var port)) continue;
                var ruleName = FirewallService.GetAnalyzerRuleName(analyzer.Name, port);
                batchCommands.AddRange(FirewallService.BuildPortRuleCommands(ruleName, port));
            }

            // Runs even with an empty list; RunElevatedBatch then returns true without starting a
            // process.
            RunElevatedNetshBatch(batchCommands);
            return;
        }

        if (exePath != null)
            EnsureApplicationRule(exePath);

        foreach (var analyzer in Analyzer.SearchAnalyzers().Where(a =>
            a.ConnectionType == "TCP/IP" && a.TcpIPType == "Client"))
        {
            if (!int.TryParse(analyzer.Port, out var port)) continue;
            EnsurePortRule(analyzer.Name, port);
        }
    }

    /// <summary>
    /// Only names that begin with "PelreTo" in exactly this case are considered here. The rule
    /// list is collected first and deleted afterwards, so the COM collection is not modified while
    /// it is being enumerated. Errors are swallowed, so a partial removal is silent.
    /// </summary>
    public void RemoveOrphanedRules()
    {
        // Valid names use the default case-sensitive comparer, unlike GetExpectedPelreToRuleNames.
        // A rule whose name differs from the computed one only in letter case therefore counts as
        // an orphan here. int.Parse cannot fail because the Where clause already required TryParse
        // to succeed.
        var validAnalyzerNames = new HashSet<string>(
            Analyzer.SearchAnalyzers()
                .Where(a => a.ConnectionType == "TCP/IP" && a.TcpIPType == "Client" && int.TryParse(a.Port, out _))
                .Select(a => FirewallService.GetAnalyzerRuleName(a.Name, int.Parse(a.Port!))));
        validAnalyzerNames.Add(AppRuleName);

        if (IsRunningAsAdmin())
        {
            try
            {
                // The admin path deletes through the COM policy object rather than netsh.
                var policy = GetPolicy();
                var orphans = new List<string>();
                foreach (dynamic rule in policy.Rules)
                {
                    string name = rule.Name;
                    if (name.StartsWith("PelreTo") && !validAnalyzerNames.Contains(name))
                        orphans.Add(name);
                }

                foreach (var name in orphans)
                    policy.Rules.Remove(name);
            }
            catch { }
        }
        else
        {
            // Without elevation, names are still gathered through COM and only the deletes go to
            // an elevated netsh batch. An empty orphan list starts no process.
            try
            {
                var policy = GetPolicy();
                var orphans = new List<string>();
                foreach (dynamic rule in policy.Rules)
                {
                    string name = rule.Name;
                    if (name.StartsWith("PelreTo") && !validAnalyzerNames.Contains(name))
                        orphans.Add(name);
                }

                RunElevatedNetshBatch(orphans.Select(name => $"advfirewall firewall delete rule name=\"{name}\""));
            }
            catch { }
        }
    }

    /// <summary>
    /// Deletes every existing PelreTo-named rule that is not expected for the current analyzer
    /// list. Returns early without a prompt when there is nothing to remove.
    /// </summary>
    public void RemoveUnusedPelreToRules()
    {
        // Unlike RemoveOrphanedRules, both sets here compare ignoring case. Existing names are
        // read from netsh text rather than COM, so names beginning "pelreto" in any case are
        // included.
        var validNames = GetExpectedPelreToRuleNames();
        var unusedRuleNames = GetExistingPelreToRuleNames()
            .Where(ruleName => !validNames.Contains(ruleName))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (unusedRuleNames.Count == 0) return;

        if (IsRunningAsAdmin())
        {
            // Distinct above leaves each name once, and a netsh delete by name removes every rule
            // with that name.
            RunNetshCommandsDirect(unusedRuleNames.Select(ruleName => "advfirewall firewall delete rule name=\"" + ruleName + "\""));
            return;
        }

        RunElevatedNetshBatch(unusedRuleNames.Select(ruleName => "advfirewall firewall delete rule name=\"" + ruleName + "\""));
    }

    /// <summary>
    /// A single netsh argument string goes through the batch path, with the same filtering, console
    /// window and UAC prompt.
    /// </summary>
    public bool RunElevatedNetsh(string arguments)
    {
        return RunElevatedNetshBatch([arguments]);
    }

    /// <summary>
    /// Writes the commands into a temporary .cmd file and runs it through cmd.exe with the runas
    /// verb, which shows a UAC prompt and a visible console. Blank commands and those failing
    /// IsPlainBatchCommand are dropped silently, and % signs are escaped before writing. Returns
    /// false only when starting fails, including a declined prompt. Otherwise it returns true after
    /// waiting up to 30 seconds, without reading the exit codes the batch echoes.
    /// </summary>
    public bool RunElevatedBatch(IEnumerable<string> commands)
    {
        try
        {
            var batchCommands = commands.Where(command => !string.IsNullOrWhiteSpace(command))
                .Where(IsPlainBatchCommand)
                .Select(FirewallService.EscapeBatchPercent)
                .ToList();

            // Nothing left after filtering counts as success and shows no prompt.
            if (batchCommands.Count == 0)
            {
                return true;
            }

            // The millisecond timestamp gives each batch its own file name, so batches started
            // close together do not overwrite each other.
            var batchPath = Path.Combine(
                Path.GetTempPath(),
                $"PelreToElevated_{DateTime.Now:yyyyMMdd_HHmmss_fff}.cmd");

            // The header echoes whether the shell is elevated, using net session's error level as
            // the test, and the current user, so the outcome can be read in the window.
            var lines = new List<string>
            {
                "@echo on",
                "title PelreTo Elevated Command",
                "echo.",
                "echo PelreTo elevated command started at %DATE% %TIME%",
                "net session >nul 2>&1",
                "if %ERRORLEVEL% EQU 0 (echo Elevated admin shell: YES) else (echo Elevated admin shell: NO)",
                "echo Current user:",
                "whoami",
                "echo.",
                $"echo Command count: {batchCommands.Count}",
                "echo.",
            };

            // Each command is echoed with its position, such as "[2/3] netsh.exe ...", then run,
            // then followed by its error level.
            for (int i = 0; i < batchCommands.Count; i++)
            {
                var command = batchCommands[i];
                lines.Add($"echo [{i + 1}/{batchCommands.Count}] {command}");
                lines.Add(command);
                lines.Add("echo Exit code: %ERRORLEVEL%");
                lines.Add("echo.");
            }

            lines.Add("echo Finished PelreTo elevated command batch.");
            // Written as ASCII, so any character outside ASCII, for instance in a rule name or
            // path, is stored as '?'.
            File.WriteAllLines(batchPath, lines, System.Text.Encoding.ASCII);

            // The doubled quotes let cmd /c strip its outer pair and still see a quoted path that
            // may contain spaces.
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/c \"\"{batchPath}\"\"",
                Verb = "runas",
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Normal
            });
            // The wait is capped at 30 seconds; after that the method returns while the batch may
            // still be running.
            process?.WaitForExit(30000);
            return true;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // 1223 is the Win32 cancelled code raised when the user declines the UAC prompt. It is
            // reported as false, like any other start failure.
            return false;
        }
        catch { return false; }
    }

    /// <summary>
    /// Prefixes each argument string with netsh.exe without further quoting, so the quotes around
    /// rule names must stay balanced to pass IsPlainBatchCommand.
    /// </summary>
    public bool RunElevatedNetshBatch(IEnumerable<string> commands)
    {
        return RunElevatedBatch(commands.Select(c => $"netsh.exe {c}"));
    }

    /// <summary>
    /// Accepts a command only if it has no control characters, its double quotes are balanced, and
    /// none of &amp; | &lt; &gt; ^ appears outside quotes. For example, netsh.exe x name="A&amp;B"
    /// passes because &amp; is quoted, while netsh.exe x &amp; y is rejected. Percent signs are
    /// handled separately by escaping.
    /// </summary>
    private static bool IsPlainBatchCommand(string command)
    {
        var quoted = false;
        foreach (var c in command)
        {
            if (char.IsControl(c)) return false;
            if (c == '"') { quoted = !quoted; continue; }
            if (!quoted && "&|<>^".IndexOf(c) >= 0) return false;
        }

        return !quoted;
    }

    /// <summary>
    /// Starts an elevated instance of the same executable, then ends this process with exit code 0.
    /// If the prompt is declined, Process.Start throws before Environment.Exit, so the current
    /// instance keeps running. Without a main module path, nothing happens.
    /// </summary>
    public void RestartAsAdmin()
    {
        var exePath = Process.GetCurrentProcess().MainModule?.FileName;
        if (exePath == null) return;
        Process.Start(new ProcessStartInfo { FileName = exePath, UseShellExecute = true, Verb = "runas" });
        Environment.Exit(0);
    }

    /// <summary>
    /// A backup counts as active when its file exists; the content is not read.
    /// </summary>
    public bool HasActiveBackup() => File.Exists(FirewallService.GetBackupFilePath());

    public bool WriteBackupToFile(FirewallService.FirewallStateBackup backup)
    {
        return FirewallService.WriteBackupToFile(backup);
    }

    public bool DeleteBackupFile()
    {
        return FirewallService.DeleteBackupFile();
    }

    /// <summary>
    /// Formats one line with Action, Profile, Previous and New, writing "null" for missing values.
    /// Trigger and the pre-check summary are added only when non-empty. Any logging exception is
    /// swallowed, so it does not reach the caller.
    /// </summary>
    public void LogAuditEvent(FirewallService.FirewallAuditEvent evt)
    {
        try
        {
            var logMessage = $"Firewall Audit | Action: {evt.Action} | Profile: {evt.Profile} | " +
                             $"Previous: {evt.PreviousValue ?? "null"} | New: {evt.NewValue ?? "null"}" +
                             (!string.IsNullOrEmpty(evt.Trigger) ? $" | Trigger: {evt.Trigger}" : "") +
                             (!string.IsNullOrEmpty(evt.PreCheckSummary) ? $" | {evt.PreCheckSummary}" : "");

            Logger.LogSystem(LogComponent.FIREWALL, logMessage);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Reads all three profiles and picks the one whose display name matches ignoring case; for
    /// example, "public" finds "Public". An unknown name or any exception returns null.
    /// </summary>
    public string? GetCurrentDefaultInboundAction(string profileName)
    {
        try
        {
            var profiles = GetProfileFirewallInfo();
            var profile = profiles.FirstOrDefault(p => p.ProfileName.Equals(profileName, StringComparison.OrdinalIgnoreCase));
            return profile?.DefaultInboundAction;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// When elevated, the command runs directly and true is returned without checking netsh's
    /// result. Otherwise the return value is the elevated batch's, which is false when starting
    /// fails or the prompt is declined. VerifyDefaultInboundAction re-reads the setting to confirm
    /// the change.
    /// </summary>
    public bool ExecuteDefaultInboundActionChange(string profileName, string newAction)
    {
        var command = FirewallService.BuildDefaultInboundActionChangeCommand(profileName, newAction);
        if (IsRunningAsAdmin())
        {
            RunNetshCommandsDirect([command]);
            return true;
        }

        return RunElevatedNetshBatch([command]);
    }

    /// <summary>
    /// Re-reads all profiles through netsh and lets FirewallService compare; a null current action
    /// is passed on as is.
    /// </summary>
    public bool VerifyDefaultInboundAction(string profileName, string expectedAction)
    {
        var currentAction = GetCurrentDefaultInboundAction(profileName);
        return FirewallService.VerifyActionMatches(currentAction, expectedAction);
    }

    public FirewallService.RollbackResult RollbackLastResortDefaultInbound()
    {
        return FirewallService.RollbackLastResortDefaultInbound();
    }

    internal bool? ReadAllowLocalPolicyMerge(string profileName)
    {
        return FirewallService.ReadAllowLocalPolicyMerge(profileName);
    }

    internal bool? IsDefaultInboundActionGpoManaged(string profileName)
    {
        return FirewallService.IsDefaultInboundActionGpoManaged(profileName);
    }

    /// <summary>
    /// Runs a verbose show for one name and splits the text at each "Rule Name:" label, adding the
    /// label back so every block parses the same way. Text before the first label also becomes a
    /// block, but it only survives if its Rule Name value matches. Empty output or netsh's "No
    /// rules match" message gives an empty list.
    /// </summary>
    public List<string> GetNetshRuleBlocks(string ruleName)
    {
        var output = RunNetshCapture($"advfirewall firewall show rule name=\"{ruleName}\" verbose");
        if (string.IsNullOrWhiteSpace(output) || output.Contains("No rules match", StringComparison.OrdinalIgnoreCase))
        {
            return new List<string>();
        }

        return output.Split(new[] { "Rule Name:" }, StringSplitOptions.RemoveEmptyEntries)
            .Select(block => "Rule Name:" + block)
            .Where(block => FirewallService.NetshBlockHasValue(block, "Rule Name", ruleName))
            .ToList();
    }

    /// <summary>
    /// Returns stdout then stderr joined by a newline, so callers scan both streams. A failure to
    /// start, or any exception, gives an empty string instead of throwing. Both streams are read
    /// fully before the 10 second wait.
    /// </summary>
    private string RunNetshCapture(string arguments)
    {
        try
        {
            var psi = new ProcessStartInfo("netsh.exe", arguments)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var process = Process.Start(psi);
            if (process is null) return "";
            var stdout = process.StandardOutput.ReadToEnd();
            var stderr = process.StandardError.ReadToEnd();
            process.WaitForExit(10000);
            return stdout + Environment.NewLine + stderr;
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Runs each command as its own netsh process, in order, discarding output. A failing command
    /// does not stop the ones after it.
    /// </summary>
    private void RunNetshCommandsDirect(IEnumerable<string> commands)
    {
        foreach (var command in commands)
            RunNetshCapture(command);
    }

    /// <summary>
    /// Strict check used by GetAnalyzerPortStatus: matching name, enabled, inbound, TCP, this exact
    /// local port and allow must all hold within one block.
    /// </summary>
    private bool PortRuleExists(string ruleName, int port)
    {
        return GetNetshRuleBlocks(ruleName).Any(block =>
            FirewallService.NetshBlockHasValue(block, "Rule Name", ruleName) &&
            FirewallService.NetshBlockHasValue(block, "Enabled", "Yes") &&
            FirewallService.NetshBlockHasValue(block, "Direction", "In") &&
            FirewallService.NetshBlockHasValue(block, "Protocol", "TCP") &&
            FirewallService.NetshBlockHasValue(block, "LocalPort", port.ToString()) &&
            FirewallService.NetshBlockHasValue(block, "Action", "Allow"));
    }

    /// <summary>
    /// A different name always needs the create commands. With the same name, a rebuild is needed
    /// unless netsh shows exactly one block and that block is correct.
    /// </summary>
    private bool NeedsPortRuleRepair(string newRuleName, int port, string oldRuleName)
    {
        if (!newRuleName.Equals(oldRuleName, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var blocks = GetNetshRuleBlocks(newRuleName);
        var matchingEnabledInboundTcpAllowBlocks = blocks.Count(block =>
            FirewallService.NetshBlockHasValue(block, "Enabled", "Yes") &&
            FirewallService.NetshBlockHasValue(block, "Direction", "In") &&
            FirewallService.NetshBlockHasValue(block, "Protocol", "TCP") &&
            FirewallService.NetshBlockHasValue(block, "LocalPort", port.ToString()) &&
            FirewallService.NetshBlockHasValue(block, "Action", "Allow"));

        // For example, two copies of the rule give a block count of 2 and trigger a rebuild, even
        // if both copies are correct; one disabled copy gives a matching count of 0.
        return blocks.Count != 1 || matchingEnabledInboundTcpAllowBlocks != 1;
    }

    /// <summary>
    /// Counts blocks that are enabled, inbound and allow. FirewallService then builds the row from
    /// total versus matching counts, and ApplyProfileStatusOverride adjusts it from the profiles
    /// the blocks cover.
    /// </summary>
    private FirewallService.FirewallRuleStatus BuildApplicationStatusRow(List<string> blocks, string exePath)
    {
        var matchingBlocks = blocks.Count(block =>
            FirewallService.NetshBlockHasValue(block, "Enabled", "Yes") &&
            FirewallService.NetshBlockHasValue(block, "Direction", "In") &&
            FirewallService.NetshBlockHasValue(block, "Action", "Allow"));

        var profiles = FirewallService.ExtractProfilesFromBlocks(blocks);
        bool profileFixed = FirewallService.IsProfileCoverageComplete(profiles);

        var baseRow = FirewallService.BuildExpectedStatusRow(
            "Application",
            "PelreTo",
            AppRuleName,
            "",
            blocks.Count,
            matchingBlocks,
            "Application inbound rule.",
            $"Application path: {exePath}");

        return FirewallService.ApplyProfileStatusOverride(baseRow, profiles, profileFixed);
    }

    /// <summary>
    /// Same as the application row, but the block also needs TCP and this exact local port. The
    /// rule name is recomputed exactly as GetPelreToRuleStatus computed it for the query.
    /// </summary>
    private FirewallService.FirewallRuleStatus BuildAnalyzerStatusRow(string analyzerName, int port, List<string> blocks)
    {
        var matchingBlocks = blocks.Count(block =>
            FirewallService.NetshBlockHasValue(block, "Enabled", "Yes") &&
            FirewallService.NetshBlockHasValue(block, "Direction", "In") &&
            FirewallService.NetshBlockHasValue(block, "Protocol", "TCP") &&
            FirewallService.NetshBlockHasValue(block, "LocalPort", port.ToString()) &&
            FirewallService.NetshBlockHasValue(block, "Action", "Allow"));

        var profiles = FirewallService.ExtractProfilesFromBlocks(blocks);
        bool profileFixed = FirewallService.IsProfileCoverageComplete(profiles);

        var baseRow = FirewallService.BuildExpectedStatusRow(
            "Analyzer",
            analyzerName,
            FirewallService.GetAnalyzerRuleName(analyzerName, port),
            port.ToString(),
            blocks.Count,
            matchingBlocks,
            $"Inbound TCP port {port}.",
            "Rule exists but does not match the expected inbound TCP allow settings.");

        return FirewallService.ApplyProfileStatusOverride(baseRow, profiles, profileFixed);
    }

    /// <summary>
    /// Lists every rule on the machine, which can be slow, and keeps the names that start with
    /// "PelreTo" in any case. Names repeat when one rule name exists in several copies, so callers
    /// apply Distinct.
    /// </summary>
    private List<string> GetExistingPelreToRuleNames()
    {
        // Blocks are formed as in GetNetshRuleBlocks, without a name filter, and only the Rule
        // Name value of each is kept.
        var output = RunNetshCapture("advfirewall firewall show rule name=all verbose");
        if (string.IsNullOrWhiteSpace(output))
        {
            return new List<string>();
        }

        var blocks = output.Split(new[] { "Rule Name:" }, StringSplitOptions.RemoveEmptyEntries);
        return blocks
            .Select(block => FirewallService.GetNetshBlockValue("Rule Name:" + block, "Rule Name"))
            .Where(ruleName => !string.IsNullOrWhiteSpace(ruleName))
            .Select(ruleName => ruleName)
            .Where(ruleName => ruleName == AppRuleName || ruleName.StartsWith("PelreTo", StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>
    /// Uses the same analyzer filter and naming as GetPelreToRuleStatus, so cleanup and the status
    /// table agree on which rules are unused. The set ignores case.
    /// </summary>
    private HashSet<string> GetExpectedPelreToRuleNames()
    {
        var expectedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            AppRuleName
        };

        foreach (var analyzer in Analyzer.SearchAnalyzers().Where(a =>
            a.ConnectionType == "TCP/IP" && a.TcpIPType == "Client"))
        {
            if (!int.TryParse(analyzer.Port, out var port)) continue;
            expectedNames.Add(FirewallService.GetAnalyzerRuleName(analyzer.Name, port));
        }

        return expectedNames;
    }

    /// <summary>
    /// Uses late-bound COM activation of HNetCfg.FwPolicy2, and late binding (IDispatch) for its
    /// members. It throws if the ProgID is not registered.
    /// </summary>
    private dynamic GetPolicy()
    {
        // The platform check runs before any COM lookup and gives a clear exception type off
        // Windows.
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Windows Firewall COM interop is only supported on Windows.");
        }

        return Activator.CreateInstance(
            Type.GetTypeFromProgID("HNetCfg.FwPolicy2") ?? throw new InvalidOperationException("Windows Firewall policy COM type not found.")
        )!;
    }

    // ═══════════════════════════════════════════════════════════════════
    //  COM Interop Declarations
    // ═══════════════════════════════════════════════════════════════════

    [ComImport, Guid("98325C15-B551-4E23-A26E-8D9E9178D5F1")]
    private interface INetFwPolicy2
    {
        /// <summary>
        /// In a ComImport interface the declared member order defines the vtable slots used for
        /// calls, so members must not be reordered.
        /// </summary>
        NET_FW_PROFILE_TYPE2_ CurrentProfileTypes { get; }
        INetFwRules Rules { get; }
        INetFwServiceRestriction ServiceRestriction { get; }
        bool get_FirewallEnabled(NET_FW_PROFILE_TYPE2_ profileType);
        void set_FirewallEnabled(NET_FW_PROFILE_TYPE2_ profileType, bool enabled);
    }

    /// <summary>
    /// Declared with no members; its type is used only as the return type of
    /// INetFwPolicy2.ServiceRestriction.
    /// </summary>
    [ComImport, Guid("8267BBE3-F890-491C-B7B6-2DB1EF0E5D2B")]
    private interface INetFwServiceRestriction
    {
    }

    /// <summary>
    /// Protocol holds an IP protocol number as in NET_FW_IP_PROTOCOL_, and Profiles a combination
    /// of NET_FW_PROFILE_TYPE2_ bits, both typed as int here.
    /// </summary>
    [ComImport, Guid("AF230D27-BABA-4E42-ACED-F524F22CFCE2")]
    private interface INetFwRule
    {
        string Name { get; set; }
        string Description { get; set; }
        NET_FW_RULE_DIRECTION_ Direction { get; set; }
        NET_FW_ACTION_ Action { get; set; }
        string LocalPorts { get; set; }
        string RemotePorts { get; set; }
        string LocalAddresses { get; set; }
        string RemoteAddresses { get; set; }
        string ApplicationName { get; set; }
        string ServiceName { get; set; }
        int Protocol { get; set; }
        string IcmpTypesAndCodes { get; set; }
        bool Enabled { get; set; }
        int Profiles { get; set; }
        string Grouping { get; set; }
        string EdgeTraversal { get; set; }
    }

    /// <summary>
    /// Rule collection: GetEnumerator lets foreach walk it, and Remove and Item take a rule name
    /// rather than an index.
    /// </summary>
    [ComImport, Guid("9C4C6277-0727-438D-91D7-2FE4E6AC1D0D")]
    private interface INetFwRules
    {
        int Count { get; }
        void Add(INetFwRule rule);
        void Remove(string name);
        INetFwRule Item(string name);
        System.Collections.IEnumerator GetEnumerator();
    }

    /// <summary>
    /// 6 and 17 are the standard IP protocol numbers for TCP and UDP; 256 is the firewall API's
    /// value for any protocol.
    /// </summary>
    private enum NET_FW_IP_PROTOCOL_ : int
    {
        NET_FW_IP_PROTOCOL_TCP = 6,
        NET_FW_IP_PROTOCOL_UDP = 17,
        NET_FW_IP_PROTOCOL_ANY = 256,
    }

    private enum NET_FW_RULE_DIRECTION_ : int
    {
        NET_FW_RULE_DIR_IN = 1,
        NET_FW_RULE_DIR_OUT = 2,
        NET_FW_RULE_DIR_MAX = 3,
    }

    private enum NET_FW_ACTION_ : int
    {
        NET_FW_ACTION_BLOCK = 0,
        NET_FW_ACTION_ALLOW = 1,
        NET_FW_ACTION_MAX = 2,
    }

    /// <summary>
    /// Domain, private and public are single bits that can be combined into a mask; ALL is the
    /// firewall API's value covering every profile.
    /// </summary>
    private enum NET_FW_PROFILE_TYPE2_ : int
    {
        NET_FW_PROFILE2_DOMAIN = 1,
        NET_FW_PROFILE2_PRIVATE = 2,
        NET_FW_PROFILE2_PUBLIC = 4,
        NET_FW_PROFILE2_ALL = 0x7FFFFFFF,
    }
}
