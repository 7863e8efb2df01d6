namespace PelreTo.Services.Firewall.Providers;

/// <summary>
/// The backend of a host where none of ufw, firewalld and iptables is installed: nothing filters
/// inbound traffic, so there is nothing to open or close, and nothing can be enabled.
/// </summary>
public sealed class NoFirewallProvider : ILinuxFirewallProvider
{
    private const string Message = "No firewall is active: none of ufw, firewalld or iptables is installed.";

    public string ProviderName => "none";

    public bool IsActive() => false;

    public bool AddPortRule(int port, string ruleName, string protocol = "tcp") => true;

    public bool RemovePortRule(int port, string ruleName, string protocol = "tcp") => true;

    public bool RemoveRuleByName(string ruleName) => true;

    public List<FirewallRule> ListRules() => new();

    public (bool Success, string Message) EnableFirewall() => (false, Message);

    public (bool Success, string Message) RestartFirewall() => (false, Message);
}
