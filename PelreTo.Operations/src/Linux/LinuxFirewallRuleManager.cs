using PelreTo.Services;
using PelreTo.Services.Firewall.Providers;

namespace PelreTo.Operations.Linux;

/// <summary>
/// Linux firewall rule management over the active backend (ufw, firewalld or iptables) that the
/// core's provider factory picks on each call.
/// </summary>
public sealed class LinuxFirewallRuleManager : IFirewallRuleManager
{
    private readonly LinuxFirewallProviderFactory _factory = new();

    /// <inheritdoc />
    public bool AddRule(int port, string protocol = "tcp", string? name = null)
    {
        var provider = _factory.GetActiveProvider();
        // With no firewall active there is nothing to open, so the port is already reachable.
        if (!provider.IsActive())
            return true;
        return provider.AddPortRule(port, name ?? FirewallService.GetServiceRuleName(port), protocol);
    }

    /// <inheritdoc />
    public bool RemoveRule(string name, int? port = null)
    {
        var provider = _factory.GetActiveProvider();
        if (!provider.IsActive())
            return true;
        return port.HasValue
            ? provider.RemovePortRule(port.Value, name)
            : provider.RemoveRuleByName(name);
    }

    /// <inheritdoc />
    public List<FirewallRuleInfo> ListRules() =>
        _factory.GetActiveProvider().ListRules()
            .Select(r => new FirewallRuleInfo(r.Name, r.Port, r.Protocol, "Inbound", r.Enabled))
            .ToList();

    /// <inheritdoc />
    public bool IsAvailable() => FirewallService.IsRunningAsAdmin();

    /// <inheritdoc />
    public (bool success, string message) RestartFirewall() => _factory.GetActiveProvider().RestartFirewall();

    /// <inheritdoc />
    public (bool success, string message) EnableFirewall() => _factory.GetActiveProvider().EnableFirewall();
}
