namespace PelreTo.Services.Firewall.Providers;

/// <summary>
/// One of this program's rules as a Linux firewall backend lists it; Name is the tag the rule was
/// added with.
/// </summary>
public record FirewallRule(
    string Name,
    int Port,
    string Protocol,
    string Direction,
    bool Enabled
);
