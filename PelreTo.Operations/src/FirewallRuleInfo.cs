using System.Text.Json.Serialization;
using PelreTo.Operations;

namespace PelreTo.Operations;

/// <summary>
/// Response model for firewall rule status.
/// </summary>
public record FirewallRuleInfo(
    string Name,
    int Port,
    string Protocol,
    string Direction,
    bool Enabled
);
