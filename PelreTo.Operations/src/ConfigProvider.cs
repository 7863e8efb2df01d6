using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace PelreTo.Operations;

/// <summary>
/// Configuration provider that manages the settings.json file.
/// Reads/writes values using dot-notation keys (e.g. "Https.Ip", "WebApi.BaseUrl") or ':' keys.
/// </summary>
public class ConfigProvider : IConfigProvider
{
    private readonly string _defaultConfigPath;
    private string? _overrideConfigPath;

    /// <summary>
    /// Obsolete config keys that are removed from the config file on startup.
    /// </summary>
    private static readonly string[] ObsoleteKeys = ["WebApi.Enabled", "WebUi", "Https"];

    public ConfigProvider(string defaultConfigPath)
    {
        _defaultConfigPath = defaultConfigPath;
    }

    public void SetConfigPathOverride(string path)
    {
        _overrideConfigPath = path;
    }

    public string GetConfigFilePath()
    {
        // An override that is empty or whitespace falls back to the default path.
        if (!string.IsNullOrWhiteSpace(_overrideConfigPath))
            return _overrideConfigPath;
        return _defaultConfigPath;
    }

    public bool ConfigFileExists()
    {
        return File.Exists(GetConfigFilePath());
    }

    public void EnsureConfigFile()
    {
        string configPath = GetConfigFilePath();
        if (!File.Exists(configPath))
        {
            string? directory = Path.GetDirectoryName(configPath);
            // Permissions are set only when this call creates the directory. An existing directory
            // keeps its mode.
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
                // Mode 2770: owner and group rwx plus SetGID, no access for others
                if (OperatingSystem.IsLinux())
                {
                    try
                    {
                        var dirInfo = new DirectoryInfo(directory);
                        // SetGroup makes files created inside inherit the directory's group, so
                        // the group shares access to the config.
                        dirInfo.UnixFileMode = UnixFileMode.GroupExecute
                            | UnixFileMode.GroupWrite | UnixFileMode.GroupRead
                            | UnixFileMode.UserExecute | UnixFileMode.UserWrite
                            | UnixFileMode.UserRead
                            | UnixFileMode.SetGroup;
                    }
                    catch { }
                }
            }

            var jsonObject = new JsonObject
            {
                ["WebApi"] = new JsonObject
                {
                    ["Url"] = $"http://0.0.0.0:{PelreToDefaults.DefaultPort}"
                },
                ["Logging"] = new JsonObject
                {
                    ["LogLevel"] = new JsonObject
                    {
                        ["Default"] = "Information",
                        ["Microsoft.AspNetCore"] = "Warning"
                    }
                }
            };

            // Mode 660: owner and group read/write, no access for others.
            File.WriteAllText(configPath, jsonObject.ToJsonString(_jsonOptions));
            // The mode is applied after the file is written, so it briefly has the process's
            // default permissions.
            if (OperatingSystem.IsLinux())
            {
                try
                {
                    var fileInfo = new FileInfo(configPath);
                    if (fileInfo.Exists)
                    {
                        fileInfo.UnixFileMode = UnixFileMode.GroupWrite
                            | UnixFileMode.GroupRead
                            | UnixFileMode.UserWrite | UnixFileMode.UserRead;
                    }
                }
                catch { }
            }
        }
        // Always clean up obsolete keys on every startup (even if config already exists)
        CleanupObsoleteKeys();
    }

    /// <summary>
    /// Removes obsolete config keys that are no longer used.
    /// E.g. "WebApi.Enabled" — WebApi always runs, it's not optional.
    /// Supports nested keys (e.g. "WebApi.Enabled" removes only the child of "WebApi").
    /// </summary>
    private void CleanupObsoleteKeys()
    {
        var root = ReadConfigFile();
        if (root == null) return;

        bool changed = false;
        foreach (string key in ObsoleteKeys)
        {
            // Only two levels are supported: parts beyond the second are ignored. Top-level keys
            // such as "Https" drop the whole section.
            if (key.Contains('.'))
            {
                // Nested key: remove only the child property from its parent object
                string[] parts = key.Split('.');
                if (root.TryGetPropertyValue(parts[0], out var parent) && parent is JsonObject childObj)
                {
                    if (childObj.ContainsKey(parts[1]))
                    {
                        childObj.Remove(parts[1]);
                        changed = true;
                    }
                }
            }
            else if (root.ContainsKey(key))
            {
                root.Remove(key);
                changed = true;
            }
        }

        if (changed)
            WriteConfigFile(root);
    }

    public string? Get(string key)
    {
        var root = ReadConfigFile();
        if (root == null) return null;

        var node = Navigate(root, SplitKey(key));
        return node?.ToString();
    }

    public bool Set(string key, string value)
    {
        // If the file is missing, only a top-level key can be set. A dotted key then finds no
        // parent and returns false without writing.
        var root = ReadConfigFile() ?? new JsonObject();

        // Navigate to the existing parent object
        string[] parts = SplitKey(key);
        string leafKey = parts[^1];

        JsonObject parent;
        if (parts.Length > 1)
        {
            // Parents are never created. Setting "A.B" needs an existing object "A".
            var parentNode = Navigate(root, parts[..^1]);
            if (parentNode is not JsonObject parentObj)
                return false;
            parent = parentObj;
        }
        else
        {
            parent = root;
        }

        // Try to parse the value into a natural JSON type
        JsonValue jsonValue;
        // Bool is tried first, then int, then double, so "true" is stored as a boolean and "2021"
        // as an integer, not a string. With AllowThousands, "1,000" becomes the double 1000.
        // Anything else is stored as a string.
        if (bool.TryParse(value, out bool boolVal))
        {
            jsonValue = JsonValue.Create(boolVal)!;
        }
        else if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int intVal))
        {
            jsonValue = JsonValue.Create(intVal)!;
        }
        else if (double.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double dblVal))
        {
            jsonValue = JsonValue.Create(dblVal)!;
        }
        else
        {
            jsonValue = JsonValue.Create(value)!;
        }

        // The whole file is read, changed and rewritten on each call.
        parent[leafKey] = jsonValue;
        WriteConfigFile(root);
        return true;
    }

    public Dictionary<string, string> List()
    {
        var result = new Dictionary<string, string>();
        var root = ReadConfigFile();
        if (root == null) return result;

        FlattenNode(root, "", result);
        return result;
    }

    /// <summary>
    /// Splits a key into property names: on ':' when it holds one (the IConfiguration form, e.g.
    /// "Logging:LogLevel:Microsoft.AspNetCore"), else on '.' (e.g. "Https.Ip"). In dot form,
    /// names that contain dots cannot be reached.
    /// </summary>
    private static string[] SplitKey(string key) => key.Split(key.Contains(':') ? ':' : '.');

    /// <summary>
    /// Navigates a JsonNode along property names (e.g. ["Https", "Ip"] → node["Https"]["Ip"]).
    /// </summary>
    private static JsonNode? Navigate(JsonNode node, string[] parts)
    {
        JsonNode? current = node;

        foreach (string part in parts)
        {
            if (current is JsonObject obj && obj.TryGetPropertyValue(part, out var child))
            {
                current = child;
            }
            else
            {
                return null;
            }
        }

        return current;
    }

    /// <summary>
    /// Flattens a nested JsonNode into dot-notation key-value pairs.
    /// E.g. {"Https": {"Ip": "0.0.0.0"}} → {"Https.Ip": "0.0.0.0"}
    /// </summary>
    private static void FlattenNode(JsonNode node, string prefix, Dictionary<string, string?> result)
    {
        if (node is JsonObject obj)
        {
            foreach (var kvp in obj)
            {
                // The flattened keys join names with dots as they are. Names that contain dots do
                // not round-trip through Get.
                string childKey = string.IsNullOrEmpty(prefix) ? kvp.Key : $"{prefix}.{kvp.Key}";

                if (kvp.Value is JsonObject or JsonArray)
                {
                    FlattenNode(kvp.Value!, childKey, result);
                }
                else
                {
                    result[childKey] = kvp.Value?.ToString();
                }
            }
        }
        else if (node is JsonArray arr)
        {
            for (int i = 0; i < arr.Count; i++)
            {
                // Array items get an index suffix, e.g. "Items[0]" or "Items[0].Name".
                string childKey = $"{prefix}[{i}]";
                if (arr[i] is JsonObject or JsonArray)
                {
                    FlattenNode(arr[i]!, childKey, result);
                }
                else
                {
                    result[childKey] = arr[i]?.ToString();
                }
            }
        }
    }

    private JsonObject? ReadConfigFile()
    {
        string configPath = GetConfigFilePath();
        if (!File.Exists(configPath))
            return null;

        var json = File.ReadAllText(configPath);
        // Returns null if the root is not a JSON object. Malformed JSON throws from Parse.
        return JsonNode.Parse(json) as JsonObject;
    }

    private void WriteConfigFile(JsonObject node)
    {
        // Mode 660: owner and group read/write — same as EnsureConfigFile.
        string configPath = GetConfigFilePath();
        // The mode is reapplied on every write, because WriteAllText may have created the file.
        File.WriteAllText(configPath, node.ToJsonString(_jsonOptions));
        if (OperatingSystem.IsLinux())
        {
            try
            {
                var fileInfo = new FileInfo(configPath);
                if (fileInfo.Exists)
                {
                    fileInfo.UnixFileMode = UnixFileMode.GroupWrite
                        | UnixFileMode.GroupRead
                        | UnixFileMode.UserWrite | UnixFileMode.UserRead;
                }
            }
            catch { }
        }
    }

    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true
    };
}
