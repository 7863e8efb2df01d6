/*
 * Reads one configuration value by key and prints it, either as a JSON success object or as a
 * plain "key = value" line. The output format and config path override are applied first, then the
 * file and the key are checked. A missing file and a missing key both end with exit code 4;
 * success returns 0.
 */
using PelreTo.CLI.Output;
using PelreTo.Operations;
using Spectre.Console.Cli;

namespace PelreTo.CLI.Commands.Config;

/// <summary>
/// Get a configuration value.
/// </summary>
public class ConfigGetCommand : AsyncCommand<ConfigGetSettings>
{
    private readonly IConfigProvider _provider;
    private readonly PelreTo.CLI.Output.IOutputFormatter _output;

    public ConfigGetCommand(IConfigProvider provider, PelreTo.CLI.Output.IOutputFormatter output)
    {
        _provider = provider;
        _output = output;
    }

    protected override Task<int> ExecuteAsync(CommandContext context, ConfigGetSettings settings, CancellationToken cancellationToken)
    {
        _output.SetFormat(settings.Format);
        // The override is set before ConfigFileExists, GetConfigFilePath and Get, so all three use
        // the path from settings.ConfigPath.
        _provider.SetConfigPathOverride(settings.ConfigPath);

        if (!_provider.ConfigFileExists())
        {
            _output.WriteError("config_not_found", $"Configuration file not found: {_provider.GetConfigFilePath()}");
            return Task.FromResult(4);
        }

        var value = _provider.Get(settings.Key);
        // Only null counts as an absent key; an empty string is not null and is printed as a
        // value.
        if (value == null)
        {
            _output.WriteError("key_not_found", $"Configuration key '{settings.Key}' not found");
            return Task.FromResult(4);
        }

        if (_output.IsJson)
        {
            _output.WriteSuccess("", new { key = settings.Key, value });
        }
        else
        {
            Console.WriteLine($"{settings.Key} = {value}");
        }
        return Task.FromResult(0);
    }
}
