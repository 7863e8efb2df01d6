/*
 * Declares key-value configuration access: the config file path, reading, writing and listing
 * entries, existence and creation checks, and a path override.
 */
namespace PelreTo.Operations;

/// <summary>
/// Provides key-value configuration read/write.
/// </summary>
public interface IConfigProvider
{
    string GetConfigFilePath();
    string? Get(string key);
    bool Set(string key, string value);
    Dictionary<string, string> List();
    bool ConfigFileExists();
    void EnsureConfigFile();
    void SetConfigPathOverride(string path);
}
