/*
 * Drives the system-tools facade against the real host firewall: adding, listing and removing
 * analyzer port rules, moving them when an analyzer is saved, reporting host status and listeners,
 * and behaving with no firewall tool on PATH. The rule-changing tests snapshot the INPUT chain
 * with iptables -S before they start and delete, in finally, each appended rule the snapshot
 * lacks. Every helper call to a tool goes through Run, so a nonzero exit fails the test instead of
 * passing silently.
 */
using System.Net;
using System.Net.Sockets;
using PelreTo.DatabaseLayer.Models;
using PelreTo.Facades;
using PelreTo.Facades.Implementations;
using PelreTo.Services;

namespace PelreTo.Tests.SystemTools;

/// <summary>
/// The host firewall through the facade as the service joins it. The tests run as root with Debian
/// iptables installed (.ci/run); each one puts the INPUT chain back as it found it.
/// </summary>
public class FirewallTests
{
    private readonly ISystemToolsFacade _tools = new SystemToolsFacade();

    [Fact]
    public void AnalyzerPortRuleIsAddedListedShownAndRemoved()
    {
        TestEnv.FreshDatabase();
        var before = InputRules();
        try
        {
            var port = LocalServer.FreePort();
            SaveClientAnalyzer("FW Analyzer", port);
            var rule = FirewallService.GetAnalyzerRuleName("FW Analyzer", port);

            _tools.EnsurePortRule("FW Analyzer", port);
            // The second call checks that ensuring a rule twice adds nothing: Assert.Single below
            // fails if a duplicate rule was appended. The trailing space in "--dport {port} "
            // keeps port 80 from matching a rule for 8080.
            _tools.EnsurePortRule("FW Analyzer", port);
            Assert.Single(InputRules(), l => l.Contains($"--dport {port} ") && l.Contains($"--comment \"{rule}\" -j ACCEPT"));
            Assert.True(_tools.RuleExists(rule));
            var row = Assert.Single(_tools.GetPelreToRuleStatus(), r => r.RuleName == rule);
            Assert.Equal(("OK", port.ToString()), (row.Status, row.Port));
            Assert.Contains(("FW Analyzer", port, true, false), _tools.GetAnalyzerPortStatus());

            _tools.RemovePortRule("FW Analyzer", port);
            Assert.DoesNotContain(InputRules(), l => l.Contains(rule));
            // The analyzer is still saved, so its rule still appears in the status list, now
            // reported as Missing rather than dropped.
            Assert.Equal("Missing", Assert.Single(_tools.GetPelreToRuleStatus(), r => r.RuleName == rule).Status);
        }
        finally
        {
            Restore(before);
        }
    }

    [Fact]
    public void RuleActionsAndTheSaveSyncFollowTheAnalyzer()
    {
        TestEnv.FreshDatabase();
        var before = InputRules();
        try
        {
            var (oldPort, newPort) = (LocalServer.FreePort(), LocalServer.FreePort());
            var old = SaveClientAnalyzer("Sync Analyzer", oldPort);
            var rule = FirewallService.GetAnalyzerRuleName("Sync Analyzer", oldPort);

            // The "Fix" action creates the absent rule for the saved analyzer; RemoveRule then
            // takes it away by name alone.
            _tools.ApplyRuleAction(rule, "Fix");
            Assert.True(_tools.RuleExists(rule));
            _tools.RemoveRule(rule);
            Assert.False(_tools.RuleExists(rule));

            _tools.EnsurePortRule("Sync Analyzer", oldPort);
            // Saving with the existing ID updates the analyzer rather than adding one. Rule names
            // include the port, so the sync must drop the old name and add the one for newPort.
            var saved = Analyzer.SaveAnalyzer(new Analyzer { ID = old.ID, Name = "Sync Analyzer", SupportedDeviceID = old.SupportedDeviceID, TestListID = old.TestListID, ConnectionType = "TCP/IP", TcpIPType = "Client", Port = newPort.ToString() });
            _tools.SyncAnalyzerRuleAfterSave(old, saved);
            Assert.False(_tools.RuleExists(rule));
            Assert.True(_tools.RuleExists(FirewallService.GetAnalyzerRuleName("Sync Analyzer", newPort)));

            // An analyzer that PelreTo dials needs no inbound rule: the old one goes, none is added.
            var dialed = Analyzer.SaveAnalyzer(new Analyzer { ID = old.ID, Name = "Sync Analyzer", SupportedDeviceID = old.SupportedDeviceID, TestListID = old.TestListID, ConnectionType = "TCP/IP", TcpIPType = "Server", Port = oldPort.ToString() });
            _tools.SyncAnalyzerRuleAfterSave(saved, dialed);
            Assert.False(_tools.RuleExists(FirewallService.GetAnalyzerRuleName("Sync Analyzer", newPort)));
            Assert.False(_tools.RuleExists(rule));
        }
        finally
        {
            Restore(before);
        }
    }

    [Fact]
    public void StatusProfilesAndListenersReportTheHost()
    {
        // Port 0 lets the OS pick a free port, read back from LocalEndpoint below.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;

            Assert.True(_tools.IsRunningAsAdmin());
            Assert.True(_tools.IsFirewallEnabled());
            Assert.Equal("iptables", _tools.GetActiveProfile());
            var profile = Assert.Single(_tools.GetProfileFirewallInfo());
            Assert.Equal(("iptables", true), (profile.ProfileName, profile.IsEnabled));
            Assert.Equal("Firewall provider: iptables (Active: True)", _tools.GetFirewallDiagnostics()[0]);
            Assert.Contains(("127.0.0.1", port), _tools.GetActiveTcpListeners());
            Assert.Contains(_tools.GetActiveTcpListenersDetailed(), l => l.LocalAddress == "127.0.0.1" && l.Port == port);
            Assert.True(_tools.IsPortInUse(port));
            Assert.True(_tools.ScanPort(port).IsListening);
        }
        finally
        {
            listener.Stop();
        }
    }

    [Fact]
    public void WithNoFirewallTheFacadeSaysSoAndHasNothingToOpen()
    {
        TestEnv.FreshDatabase();
        var port = LocalServer.FreePort();
        // The analyzer is saved and the INPUT snapshot taken before PATH is swapped; the
        // comparison runs only after PATH is put back.
        SaveClientAnalyzer("Open Analyzer", port);
        var before = InputRules();
        var path = Environment.GetEnvironmentVariable("PATH");
        // A search path without ufw, firewall-cmd or iptables: the host as it is without them.
        Environment.SetEnvironmentVariable("PATH", Directory.CreateTempSubdirectory("pelreto-nofw").FullName);
        try
        {
            Assert.False(_tools.IsFirewallEnabled());
            Assert.Equal("Inactive", _tools.GetActiveProfile());
            Assert.Equal("Firewall provider: none (Active: False)", _tools.GetFirewallDiagnostics()[0]);
            // With no firewall found, the provider still reports success when asked to add a rule;
            // there is nothing to open.
            Assert.True(new LinuxFirewallProviderFactory().GetActiveProvider().AddPortRule(port, FirewallService.GetServiceRuleName(port)));
            // This must not throw; the final assertion confirms it left the INPUT chain unchanged.
            _tools.EnsurePortRule("Open Analyzer", port);
            var enable = _tools.EnableFirewall();
            Assert.False(enable.Success);
            Assert.StartsWith("No firewall is active", enable.Message);
        }
        finally
        {
            // PATH must be restored even on failure. Tests run one at a time (parallelization is
            // disabled in TestEnv), so no other test sees the swapped PATH while it is set.
            Environment.SetEnvironmentVariable("PATH", path);
        }
        Assert.Equal(before, InputRules());
    }

    private static Analyzer SaveClientAnalyzer(string name, int port)
    {
        var device = SupportedDevice.SaveDevice(new SupportedDevice { ID = 1, Name = "TCP device", Class = "PelreTo.Evaluators.Evaluator, PelreTo" })!;
        var list = TestList.SaveTestList(new TestList { Name = name, DeviceID = device.ID });
        return Analyzer.SaveAnalyzer(new Analyzer { Name = name, SupportedDeviceID = device.ID, TestListID = list.ID, ConnectionType = "TCP/IP", TcpIPType = "Client", Port = port.ToString() });
    }

    /// <summary>
    /// iptables -S prints one rule per line in "-A INPUT ..." form, plus the "-P INPUT ..." policy
    /// line.
    /// </summary>
    private static List<string> InputRules() => Iptables("-S", "INPUT").Split('\n', StringSplitOptions.RemoveEmptyEntries).ToList();

    /// <summary>Deletes every INPUT rule that was not there before the test.</summary>
    private static void Restore(List<string> before)
    {
        // Only appended rules are undone; the policy line is skipped. line[2..] strips "-A", so
        // "-A INPUT -p tcp ..." becomes "iptables -D INPUT -p tcp ...". It goes through bash so
        // quoted parts such as --comment "name" are split by the shell as iptables printed them.
        foreach (var line in InputRules().Except(before).Where(l => l.StartsWith("-A INPUT ")))
        {
            Run("bash", "-c", "iptables -D" + line[2..]);
        }
    }

    private static string Iptables(params string[] arguments) => Run("iptables", arguments);

    private static string Run(string fileName, params string[] arguments)
    {
        var (exitCode, output, error) = LocalServer.Tool(fileName, arguments);
        // A failing tool fails the test with the command line and its stderr in the message.
        Assert.True(exitCode == 0, $"{fileName} {string.Join(' ', arguments)}: {error}");
        return output;
    }
}
