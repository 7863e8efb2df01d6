/*
 * Manages this program's inbound port rules through the firewall-cmd command, with one permanent
 * firewalld service per rule. Adding returns early when ListRules already shows the same name,
 * port and protocol; otherwise it deletes any older service of that name, builds a new one, and
 * reloads so the permanent change takes effect at runtime. Listing reads the services back from
 * the permanent configuration, keeping only ids with the service prefix and descriptions with the
 * program's rule prefix.
 */
using System.Security.Cryptography;
using System.Text;

namespace PelreTo.Services.Firewall.Providers;

/// <summary>
/// firewalld. Ports carry no names in firewalld, so each rule is a service of its own in the
/// permanent configuration: id "pelreto-" plus a hash of the rule name, the rule name as its
/// description, the port as its only port, and enabled in the default zone.
/// </summary>
public sealed class FirewalldFirewallProvider : ILinuxFirewallProvider
{
    private const string Tool = "firewall-cmd";
    private const string ServicePrefix = "pelreto-";

    public string ProviderName => "firewalld";

    /// <summary>
    /// firewall-cmd --state exits with 0 only while the firewalld daemon is running.
    /// </summary>
    public bool IsActive() => SystemCommand.Run(Tool, "--state").ExitCode == 0;

    public bool AddPortRule(int port, string ruleName, string protocol = "tcp")
    {
        if (ListRules().Any(r => r.Name == ruleName && r.Port == port && r.Protocol == protocol))
        {
            return true;
        }

        var id = ServiceId(ruleName);
        // Clears a service left under the same name with another port or protocol; the false
        // result when none exists is ignored.
        RemoveRuleByName(ruleName);
        // Each step runs only if the previous one succeeded, and a failed step returns false
        // without a reload.
        return Permanent($"--new-service={id}")
            && Permanent($"--service={id}", $"--set-description={ruleName}")
            && Permanent($"--service={id}", $"--add-port={port}/{protocol}")
            && Permanent($"--add-service={id}")
            && Reload();
    }

    public bool RemovePortRule(int port, string ruleName, string protocol = "tcp") =>
        ListRules().Any(r => r.Name == ruleName && r.Port == port && r.Protocol == protocol)
        && RemoveRuleByName(ruleName);

    public bool RemoveRuleByName(string ruleName)
    {
        var id = ServiceId(ruleName);
        // Reading the description tests whether the service exists; without it there is nothing to
        // remove.
        if (!Permanent($"--service={id}", "--get-description"))
        {
            return false;
        }

        // The result is ignored, so the service definition is still deleted even when it was not
        // bound to the default zone.
        Permanent($"--remove-service={id}");
        return Permanent($"--delete-service={id}") && Reload();
    }

    public List<FirewallRule> ListRules()
    {
        var rules = new List<FirewallRule>();
        var services = SystemCommand.Run(Tool, "--permanent", "--list-services").Output
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(s => s.StartsWith(ServicePrefix, StringComparison.Ordinal));

        foreach (var id in services)
        {
            var name = SystemCommand.Run(Tool, "--permanent", $"--service={id}", "--get-description").Output.Trim();
            var ports = SystemCommand.Run(Tool, "--permanent", $"--service={id}", "--get-ports").Output
                .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            foreach (var portAndProtocol in ports)
            {
                var parts = portAndProtocol.Split('/');
                // Entries not in number/protocol form, and services whose description lacks the
                // rule prefix, are skipped; each remaining port becomes one Inbound rule that is
                // always reported as enabled.
                if (parts.Length == 2 && int.TryParse(parts[0], out var port)
                    && name.StartsWith(FirewallService.RulePrefix, StringComparison.Ordinal))
                {
                    rules.Add(new FirewallRule(name, port, parts[1], "Inbound", true));
                }
            }
        }

        return rules;
    }

    public (bool Success, string Message) EnableFirewall() => Report(SystemCommand.Run("systemctl", "enable", "--now", "firewalld"));

    public (bool Success, string Message) RestartFirewall() => Report(SystemCommand.Run("systemctl", "restart", "firewalld"));

    private static bool Permanent(params string[] arguments) =>
        SystemCommand.Run(Tool, ["--permanent", .. arguments]).ExitCode == 0;

    private static bool Reload() => SystemCommand.Run(Tool, "--reload").ExitCode == 0;

    /// <summary>
    /// The same name always gives the same id: the prefix plus the first 12 hex digits of the
    /// SHA-256 of the UTF-8 name, lower-cased, so one rule name maps to one service whatever its
    /// port.
    /// </summary>
    private static string ServiceId(string ruleName) =>
        ServicePrefix + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ruleName)))[..12].ToLowerInvariant();

    /// <summary>
    /// Exit code 0 counts as success; stdout and stderr are joined and trimmed to form the message.
    /// </summary>
    private static (bool Success, string Message) Report((int ExitCode, string Output, string Error) result) =>
        (result.ExitCode == 0, (result.Output + result.Error).Trim());
}
