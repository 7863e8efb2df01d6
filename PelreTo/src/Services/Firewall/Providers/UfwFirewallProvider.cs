using System.Text.RegularExpressions;

namespace PelreTo.Services.Firewall.Providers;

/// <summary>
/// ufw. A rule is "allow port/protocol" tagged with its rule name as the ufw comment. ufw keeps one
/// rule per port and protocol, so a rule is deleted only while it still carries this name.
/// </summary>
public sealed partial class UfwFirewallProvider : ILinuxFirewallProvider
{
    private const string Tool = "ufw";

    public string ProviderName => "ufw";

    public bool IsActive() => SystemCommand.Run(Tool, "status").Output.Contains("Status: active", StringComparison.Ordinal);

    public bool AddPortRule(int port, string ruleName, string protocol = "tcp") =>
        SystemCommand.Run(Tool, "allow", $"{port}/{protocol}", "comment", ruleName).ExitCode == 0;

    public bool RemovePortRule(int port, string ruleName, string protocol = "tcp") =>
        ListRules().Any(r => r.Name == ruleName && r.Port == port && r.Protocol == protocol)
        && SystemCommand.Run(Tool, "delete", "allow", $"{port}/{protocol}").ExitCode == 0;

    public bool RemoveRuleByName(string ruleName)
    {
        var rules = ListRules().Where(r => r.Name == ruleName).ToList();
        return rules.Count > 0 && rules.All(r => RemovePortRule(r.Port, r.Name, r.Protocol));
    }

    /// <summary>
    /// "ufw show added" lists the rules as commands whether or not ufw is active.
    /// </summary>
    public List<FirewallRule> ListRules() =>
        SystemCommand.Run(Tool, "show", "added").Output.Split('\n')
            .Select(line => RuleLine().Match(line.Trim()))
            .Where(m => m.Success && m.Groups["name"].Value.StartsWith(FirewallService.RulePrefix, StringComparison.Ordinal))
            .Select(m => new FirewallRule(
                m.Groups["name"].Value,
                int.Parse(m.Groups["port"].Value),
                m.Groups["proto"].Value,
                "Inbound",
                m.Groups["action"].Value == "allow"))
            .ToList();

    public (bool Success, string Message) EnableFirewall() => Report(SystemCommand.Run(Tool, "--force", "enable"));

    public (bool Success, string Message) RestartFirewall() => Report(SystemCommand.Run(Tool, "reload"));

    private static (bool Success, string Message) Report((int ExitCode, string Output, string Error) result) =>
        (result.ExitCode == 0, (result.Output + result.Error).Trim());

    [GeneratedRegex("^ufw (?<action>allow|deny|reject|limit) (?<port>\\d+)/(?<proto>\\w+) comment '(?<name>.*)'$")]
    private static partial Regex RuleLine();
}
