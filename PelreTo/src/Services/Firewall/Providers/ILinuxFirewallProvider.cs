/*
 * Contract for a Linux firewall backend: an activity check, port rules by name, rule listing, and
 * enable or restart calls that return success with a message.
 */
namespace PelreTo.Services.Firewall.Providers;

public interface ILinuxFirewallProvider
{
    string ProviderName { get; }

    bool IsActive();

    bool AddPortRule(int port, string ruleName, string protocol = "tcp");

    bool RemovePortRule(int port, string ruleName, string protocol = "tcp");

    bool RemoveRuleByName(string ruleName);

    List<FirewallRule> ListRules();

    (bool Success, string Message) EnableFirewall();

    (bool Success, string Message) RestartFirewall();
}
