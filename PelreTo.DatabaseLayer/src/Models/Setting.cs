using System;
using Dapper;
using PelreTo.DatabaseLayer.Helpers;
using PelreTo.DatabaseLayer.Models.DatabaseEventArgs;

namespace PelreTo.DatabaseLayer.Models;

/// <summary>
/// Settings live in the [settings] table; every save and every broadcast goes out through the
/// static OnSettingsUpdated event, with a null sender.
/// </summary>
public class Setting
{
    /// <summary>
    /// The event is static, so a handler stays subscribed for the process lifetime unless it is
    /// removed explicitly.
    /// </summary>
    public static event EventHandler<SettingsUpdatedEventArgs>? OnSettingsUpdated;

    public int ID { get; set; }

    [Column("setting_name")] public string Name { get; set; }

    [Column("setting_value")] public string Value { get; set; }

    /// <summary>
    ///     Retrieve a Setting from the database by name
    /// </summary>
    /// <param name="name">Setting name to retrieve</param>
    public static Setting GetSettingsByName(string name)
    {
        var query = "SELECT ID, setting_name, setting_value FROM [settings] WHERE setting_name =@Name";
        // The name travels in an object so Dapper binds it to @Name.
        var parameters = new Setting { Name = name};
        using var connection = Database.GetSqLiteConnection();
        connection.Open();
        try
        {
            var setting = connection.QuerySingleOrDefault<Setting>(query, parameters);
            // An unknown name gives a Setting with ID 0 and a null Value, so a later SaveSettings
            // call inserts it instead of updating.
            if (setting == null)
            {
                setting = new Setting();
                setting.Name = name;
            }

            return setting;
        }
        catch (Exception)
        {
            // A query error looks the same to the caller as a missing setting.
            return new Setting() { Name = name };

        }
    }


    public static Setting? SaveSettings(Setting setting)
    {
        using var connection = Database.GetSqLiteConnection();
        connection.Open();
        // ID 0 marks a setting that has never been stored; any other ID updates that row in place.
        if (setting.ID != 0)
        {
            var query = "UPDATE [settings] SET setting_name =@Name, setting_value=@Value WHERE ID =@ID";
            connection.Execute(query, setting);
            OnSettingsUpdated?.Invoke(null, new SettingsUpdatedEventArgs { NewSetting = setting });
            return setting;
        }

        var insertQuery = "INSERT INTO [settings] (setting_name,setting_value) VALUES(@Name, @Value); SELECT last_insert_rowid();";
        // The setting takes the ID returned by the insert, so the event and the return value carry
        // the ID that was just assigned.
        setting.ID = connection.QuerySingle<int>(insertQuery, setting);
        OnSettingsUpdated?.Invoke(null, new SettingsUpdatedEventArgs { NewSetting = setting });
        return setting;
    }

    /// <summary>
    /// Raise the OnSettingsUpdated event without saving to database.
    /// Used for settings stored as JSON files (e.g., reactant settings).
    /// </summary>
    /// <param name="setting">Setting to broadcast</param>
    public static void RaiseSettingsUpdated(Setting setting)
    {
        OnSettingsUpdated?.Invoke(null, new SettingsUpdatedEventArgs { NewSetting = setting });
    }
}
