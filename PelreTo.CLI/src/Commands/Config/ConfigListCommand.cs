/*
 * Prints every configuration key-value pair returned by the provider's List, either as one JSON
 * success payload or as one "key = value" line per entry. Format and config path override are
 * applied before the provider is used. A missing file or a file with no entries returns exit code
 * 4; otherwise it returns 0.
 */
using PelreTo.CLI.Output;
using PelreTo.Operations;
using Spectre.Console.Cli;

namespace PelreTo.CLI.Commands.Config;

/// <summary>
/// List all configuration key-value pairs.
/// </summary>
public class ConfigListCommand : AsyncCommand<ConfigListSettings>
{
    private readonly IConfigProvider _provider;
    private readonly PelreTo.CLI.Output.IOutputFormatter _output;

    public ConfigListCommand(IConfigProvider provider, PelreTo.CLI.Output.IOutputFormatter output)
    {
        _provider = provider;
        _output = output;
    }

    protected override Task<int> ExecuteAsync(CommandContext context, ConfigListSettings settings, CancellationToken cancellationToken)
    {
        _output.SetFormat(settings.Format);
        _provider.SetConfigPathOverride(settings.ConfigPath);

        if (!_provider.ConfigFileExists())
        {
            _output.WriteError("config_not_found", $"Configuration file not found: {_provider.GetConfigFilePath()}");
            return Task.FromResult(4);
        }

        var all = _provider.List();
        // An existing file with zero entries is reported as an error rather than as an empty
        // listing, so scripts get exit code 4 in both failure cases.
        if (all.Count == 0)
        {
            _output.WriteError("config_empty", "Configuration file is empty");
            return Task.FromResult(4);
        }

        if (_output.IsJson)
        {
            // The whole collection is the data payload, with an empty message.
            _output.WriteSuccess("", all);
        }
        else
        {
            foreach (var kv in all)
            {
                Console.WriteLine($"{kv.Key} = {kv.Value}");
            }
        }
        return Task.FromResult(0);
    }
}
