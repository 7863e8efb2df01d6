using System.Text.RegularExpressions;

namespace PelreTo.Services.Firewall.Providers;

/// <summary>
/// iptables (filter table, INPUT chain). Each rule is an inbound ACCEPT for one port, tagged with
/// its rule name as an iptables comment; only rules whose comment starts with the PelreTo prefix
/// are listed.
/// </summary>
public sealed partial class IptablesFirewallProvider : ILinuxFirewallProvider
{
    private const string Tool = "iptables";
    private const string Chain = "INPUT";

    public string ProviderName => "iptables";

    /// <summary>
    /// iptables has no service of its own: its rules are in force whenever the kernel tables can be
    /// read (root and a working backend).
    /// </summary>
    public bool IsActive() => SystemCommand.Run(Tool, "-S", Chain).ExitCode == 0;

    public bool AddPortRule(int port, string ruleName, string protocol = "tcp")
    {
        if (SystemCommand.Run(Tool, ["-C", Chain, .. RuleSpec(port, ruleName, protocol)]).ExitCode == 0)
        {
            return true;
        }

        // Inserted at the top, so a final DROP or REJECT rule of the host does not shadow it.
        return SystemCommand.Run(Tool, ["-I", Chain, .. RuleSpec(port, ruleName, protocol)]).ExitCode == 0;
    }

    public bool RemovePortRule(int port, string ruleName, string protocol = "tcp")
    {
        // Each rule is deleted with its own target (ACCEPT, or a DROP or REJECT set by hand).
        // Duplicates are removed too: -D deletes one matching rule per call.
        var removed = false;
        foreach (var target in Rules().Where(r => r.Rule.Port == port && r.Rule.Name == ruleName).Select(r => r.Target).Distinct())
        {
            while (SystemCommand.Run(Tool, ["-D", Chain, .. RuleSpec(port, ruleName, protocol, target)]).ExitCode == 0)
            {
                removed = true;
            }
        }
        return removed;
    }

    /// <summary>Finds the rule by its own name, with or without the PelreTo prefix.</summary>
    public bool RemoveRuleByName(string ruleName)
    {
        var rules = Rules().Select(r => r.Rule).Where(r => r.Name == ruleName).DistinctBy(r => (r.Port, r.Protocol)).ToList();
        return rules.Count > 0 && rules.All(r => RemovePortRule(r.Port, r.Name, r.Protocol));
    }

    public List<FirewallRule> ListRules() =>
        Rules().Select(r => r.Rule).Where(r => r.Name.StartsWith(FirewallService.RulePrefix, StringComparison.Ordinal)).ToList();

    /// <summary>Every port rule of the chain that carries a comment, with its target.</summary>
    private static List<(FirewallRule Rule, string Target)> Rules()
    {
        var (exitCode, output, _) = SystemCommand.Run(Tool, "-S", Chain);
        if (exitCode != 0)
        {
            return new List<(FirewallRule, string)>();
        }

        return output.Split('\n')
            .Select(line => RuleLine().Match(line.Trim()))
            .Where(m => m.Success)
            .Select(m => (new FirewallRule(
                Unquote(m.Groups["name"].Value),
                int.Parse(m.Groups["port"].Value),
                m.Groups["proto"].Value,
                "Inbound",
                m.Groups["target"].Value == "ACCEPT"), m.Groups["target"].Value))
            .ToList();
    }

    public (bool Success, string Message) EnableFirewall() => Report("enabled");

    public (bool Success, string Message) RestartFirewall() => Report("in force; there is no service to restart");

    private (bool Success, string Message) Report(string state)
    {
        var (exitCode, _, error) = SystemCommand.Run(Tool, "-S", Chain);
        return exitCode == 0
            ? (true, $"iptables rules are applied by the kernel and are {state}.")
            : (false, $"iptables is not usable: {error.Trim()}");
    }

    private static string[] RuleSpec(int port, string ruleName, string protocol, string target = "ACCEPT") =>
        ["-p", protocol, "--dport", port.ToString(), "-m", "comment", "--comment", ruleName, "-j", target];

    /// <summary>
    /// iptables -S quotes a comment that holds spaces and escapes quotes and backslashes in it.
    /// </summary>
    private static string Unquote(string value) =>
        value.StartsWith('"') ? value[1..^1].Replace("\\\"", "\"").Replace("\\\\", "\\") : value;

    [GeneratedRegex("""^-A INPUT -p (?<proto>\S+) .*--dport (?<port>\d+) .*--comment (?<name>"(?:[^"\\]|\\.)*"|\S+) -j (?<target>\S+)""")]
    private static partial Regex RuleLine();
}
