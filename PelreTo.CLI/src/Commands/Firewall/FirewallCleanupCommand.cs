/*
 * Finds PelreTo firewall rules whose Enabled flag is false and removes them by name, after an
 * optional y/N confirmation. It lists rules once and filters to the disabled ones. It returns 0
 * early when there are none or when the user declines. Otherwise it calls RemoveRule for each
 * candidate, counting successes and collecting failed names, then reports the totals as JSON or
 * text. The privilege check comes first and yields exit 5.
 */
using System.ComponentModel;
using System.Linq;
using PelreTo.CLI.Output;
using PelreTo.CLI.Settings;
using PelreTo.Operations;
using Spectre.Console;
using Spectre.Console.Cli;

namespace PelreTo.CLI.Commands.Firewall;

/// <summary>
/// Clean up inactive PelreTo firewall rules.
/// </summary>
public class FirewallCleanupCommand : AsyncCommand<FirewallCleanupSettings>
{
    private readonly IFirewallRuleManager _manager;
    private readonly PelreTo.CLI.Output.IOutputFormatter _output;

    public FirewallCleanupCommand(IFirewallRuleManager manager, PelreTo.CLI.Output.IOutputFormatter output)
    {
        _manager = manager;
        _output = output;
    }

    protected override Task<int> ExecuteAsync(CommandContext context, FirewallCleanupSettings settings, CancellationToken cancellationToken)
    {
        _output.SetFormat(settings.Format);

        if (!_manager.IsAvailable())
        {
            _output.WritePrivilegeError();
            return Task.FromResult(5);
        }

        var rules = _manager.ListRules();
        // The unfiltered list stays in rules, because its count is reported in the JSON payloads
        // below.
        var inactiveRules = rules.Where(r => !r.Enabled).ToList();

        if (inactiveRules.Count == 0)
        {
            if (_output.IsJson)
            {
                _output.WriteSuccess("No inactive rules found.", new
                {
                    activeCount = rules.Count,
                    inactiveCount = 0,
                    removed = 0
                });
            }
            else
            {
                Console.WriteLine($"All {rules.Count} PelreTo firewall rules are active. Nothing to clean up.");
            }
            return Task.FromResult(0);
        }

        // The listing and prompt go to stderr in JSON mode, so JSON output stays the only text on
        // stdout.
        var console = _output.IsJson ? Console.Error : Console.Out;
        console.WriteLine($"Found {inactiveRules.Count} inactive PelreTo firewall rule(s):");
        console.WriteLine();
        for (int i = 0; i < inactiveRules.Count; i++)
        {
            var rule = inactiveRules[i];
            // The index is 1-based, the name is left-aligned in 40 columns and the port in 6. For
            // example, a first rule on tcp port 80 prints "[1]", the padded name, then "tcp/80"
            // followed by four spaces before "Inactive".
            console.WriteLine($"  [{i + 1}] {rule.Name,-40} {rule.Protocol}/{rule.Port,-6} Inactive");
        }

        // With --force or -y the prompt is skipped and removal starts at once.
        if (!settings.Force)
        {
            console.WriteLine();
            console.Write("Remove all inactive rules? (y/N): ");
            // ReadLine returns null at end of input, which falls into the cancel branch like any
            // answer other than "y" or "yes" after trimming and lowercasing. The prompt reads
            // stdin in JSON mode too.
            var confirm = Console.ReadLine()?.Trim().ToLowerInvariant();
            if (confirm != "y" && confirm != "yes")
            {
                if (_output.IsJson)
                {
                    _output.WriteSuccess("Cleanup cancelled by user.", new
                    {
                        inactiveCount = inactiveRules.Count,
                        removed = 0
                    });
                }
                else
                {
                    Console.WriteLine("Cleanup cancelled.");
                }
                // Declining is not treated as an error: nothing is removed and the exit code is 0.
                return Task.FromResult(0);
            }
        }

        // Remove all inactive rules
        int removed = 0;
        var failed = new List<string>();
        // A false result from RemoveRule does not stop the loop, so the remaining rules are still
        // attempted.
        foreach (var rule in inactiveRules)
        {
            if (_manager.RemoveRule(rule.Name))
            {
                removed++;
            }
            else
            {
                failed.Add(rule.Name);
            }
        }

        if (_output.IsJson)
        {
            _output.WriteSuccess("Cleanup complete.", new
            {
                activeCount = rules.Count,
                inactiveCount = inactiveRules.Count,
                removed,
                failed = failed.Count,
                failedRules = failed
            });
        }
        else
        {
            Console.WriteLine();
            // Example: with 3 inactive rules and one failed removal this prints "Removed 2 of 3
            // inactive rule(s)." followed by the failed rule's name.
            Console.WriteLine($"Removed {removed} of {inactiveRules.Count} inactive rule(s).");
            if (failed.Count > 0)
            {
                Console.WriteLine($"Failed to remove: {string.Join(", ", failed)}");
            }
        }

        // Exit code 1 on partial failure, in both modes; in JSON mode failures also show in
        // failedRules.
        return Task.FromResult(failed.Count > 0 ? 1 : 0);
    }
}

/// <summary>
/// Settings for firewall cleanup command — Spectre.Console.Cli.
/// </summary>
public class FirewallCleanupSettings : PelreToSettings
{
    /// <summary>
    /// Skip the confirmation prompt.
    /// </summary>
    [CommandOption("--force|-y")]
    [Description("Skip confirmation prompt")]
    [DefaultValue(false)]
    public bool Force { get; set; }
}
