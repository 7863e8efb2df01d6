using PelreTo.Services.Firewall.Providers;

namespace PelreTo.Services;

/// <summary>
/// Picks the Linux firewall backend: the first active one of ufw, firewalld and iptables, else the
/// first installed one (so it can be enabled), else the provider for a host with no firewall. Tools
/// are looked up on PATH, and the choice is made again on every call.
/// </summary>
public sealed class LinuxFirewallProviderFactory
{
    public ILinuxFirewallProvider GetActiveProvider()
    {
        var installed = new (string Tool, ILinuxFirewallProvider Provider)[]
            {
                ("ufw", new UfwFirewallProvider()),
                ("firewall-cmd", new FirewalldFirewallProvider()),
                ("iptables", new IptablesFirewallProvider()),
            }
            .Where(backend => SystemCommand.IsInstalled(backend.Tool))
            .Select(backend => backend.Provider)
            .ToList();

        return installed.FirstOrDefault(provider => provider.IsActive())
            ?? installed.FirstOrDefault()
            ?? new NoFirewallProvider();
    }
}
