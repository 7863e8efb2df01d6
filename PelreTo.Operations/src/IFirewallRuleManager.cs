/*
 * Declares firewall rule management by port, protocol and name, rule listing, an availability
 * check, and restart and enable calls returning a success flag and message.
 */
namespace PelreTo.Operations;

/// <summary>
/// Platform-specific firewall rule management.
/// </summary>
public interface IFirewallRuleManager
{
    bool AddRule(int port, string protocol = "tcp", string? name = null);
    bool RemoveRule(string name, int? port = null);
    List<FirewallRuleInfo> ListRules();
    bool IsAvailable();
    (bool success, string message) RestartFirewall();
    (bool success, string message) EnableFirewall();
}
