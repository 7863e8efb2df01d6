/*
 * Keeps every destination config as one JSON array in a single setting row. Secret values are
 * decrypted on Load and encrypted on Save through SecretProtector. Find, AddOrUpdate and Remove
 * each reload the full list, and when they change it they write the whole list back. The lock
 * covers each Load or Save on its own, not the read-modify-write sequence around them. The secret
 * keys for each config come from the registry's list for its type, plus EncryptionPassword.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using PelreTo.BackupLayer.Security;
using PelreTo.DatabaseLayer.Models;

namespace PelreTo.BackupLayer;

/// <summary>
/// Persists destination configs in the Setting table (single row "BackupDestinations").
/// Secret keys are stored protected so the database file doesn't leak plaintext passwords.
/// </summary>
public sealed class DestinationSettingsStore
{
    public static DestinationSettingsStore Instance { get; } = new();

    private const string SettingName = "BackupDestinations";
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    private readonly object _lock = new();

    public List<DestinationConfig> Load()
    {
        lock (_lock)
        {
            var setting = Setting.GetSettingsByName(SettingName);
            var raw = setting.Value;
            // An empty or whitespace value means no destinations have been saved yet.
            if (string.IsNullOrWhiteSpace(raw)) return new List<DestinationConfig>();
            try
            {
                // JSON text "null" deserialises to null and becomes an empty list.
                var list = JsonSerializer.Deserialize<List<DestinationConfig>>(raw, JsonOptions) ?? new();
                foreach (var c in list)
                    foreach (var key in SecretKeys(c))
                        if (c.Settings.TryGetValue(key, out var val) && val != null)
                            c.Settings[key] = SecretProtector.Unprotect(val);
                return list;
            }
            catch
            {
                // Any failure, whether in parsing or in Unprotect, discards the whole list and
                // returns it empty instead of throwing.
                return new List<DestinationConfig>();
            }
        }
    }

    public void Save(List<DestinationConfig> configs)
    {
        lock (_lock)
        {
            // Protect overwrites values in the caller's own config objects, so after Save those
            // objects hold protected values rather than plaintext.
            foreach (var c in configs)
                foreach (var key in SecretKeys(c))
                    if (c.Settings.TryGetValue(key, out var val) && !string.IsNullOrEmpty(val))
                        c.Settings[key] = SecretProtector.Protect(val);

            var setting = Setting.GetSettingsByName(SettingName);
            setting.Value = JsonSerializer.Serialize(configs, JsonOptions);
            Setting.SaveSettings(setting);
        }
    }

    private static IEnumerable<string> SecretKeys(DestinationConfig config)
        => DestinationRegistry.SecretKeysFor(config.Type).Append("EncryptionPassword");

    /// <summary>
    /// Loads and decrypts every config to return at most one match.
    /// </summary>
    public DestinationConfig? Find(string id) => Load().FirstOrDefault(c => c.Id == id);

    public void AddOrUpdate(DestinationConfig config)
    {
        var all = Load();
        var existing = all.FirstOrDefault(c => c.Id == config.Id);
        // An update removes the old entry and appends the new one, so the updated config moves to
        // the end of the saved list.
        if (existing == null) all.Add(config);
        else { all.Remove(existing); all.Add(config); }
        Save(all);
    }

    public bool Remove(string id)
    {
        var all = Load();
        var removed = all.RemoveAll(c => c.Id == id);
        // The setting is written back only when at least one entry was removed.
        if (removed > 0) Save(all);
        return removed > 0;
    }
}
