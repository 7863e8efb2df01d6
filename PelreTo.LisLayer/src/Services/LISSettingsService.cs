/*
 * Reads and writes LIS settings as JSON text held in named Setting records: the live connection, a
 * separate test connection, and the lab data structure. Typed HTTP or SQL settings are serialized
 * into LISDriverSettings.Connection, and the whole object is then serialized again, so Connection
 * is JSON text nested inside JSON. Failed reads fall back to defaults for the live connection and
 * to null for the test connection, while failed saves are wrapped in LISConfigurationException.
 */
using PelreTo.DatabaseLayer.Models;
using PelreTo.LisLayer.Exceptions;
using PelreTo.LisLayer.Models;
using PelreTo.LisLayer.Models.LabDataStructure;
using PelreTo.LisLayer.Models.Settings;
using Newtonsoft.Json;

namespace PelreTo.LisLayer.Services;

public class LISSettingsService
{
    #region Driver Type Settings

    public static LISDriverSettings GetDriverTypeSettings()
    {
        try
        {
            var setting = Setting.GetSettingsByName("LISConnectionSettings");

            // Any failure here, such as a missing record or bad JSON, returns defaults: Type HTTP
            // and an empty Connection.
            return JsonConvert.DeserializeObject<LISDriverSettings>(setting.Value) ?? new LISDriverSettings();
        }
        catch (Exception)
        {
            return new LISDriverSettings();
        }
    }

    public static void SaveDriverTypeSettings(LISDriverSettings settings)
    {
        try
        {
            var driverSettings = Setting.GetSettingsByName("LISConnectionSettings");

            // Replaces the whole stored value with indented JSON.
            driverSettings.Value = JsonConvert.SerializeObject(settings, Formatting.Indented);

            Setting.SaveSettings(driverSettings);
        }
        catch (Exception ex)
        {
            throw new LISConfigurationException("Can't save LIS connection settings", ex);
        }
    }


    public static void SaveDriverTypeSettings(HttpConnectionSettings settings)
    {
        // Read-modify-write: only Connection and Type change, and a failed read starts from
        // default settings.
        var driverSettings = GetDriverTypeSettings();
        driverSettings.Connection = JsonConvert.SerializeObject(settings, Formatting.Indented);
        driverSettings.Type = LISDriverType.HTTP;

        SaveDriverTypeSettings(driverSettings);
    }

    public static void SaveDriverTypeSettings(SqlServerConnectionSettings settings)
    {
        var driverSettings = GetDriverTypeSettings();
        driverSettings.Connection = JsonConvert.SerializeObject(settings, Formatting.Indented);
        driverSettings.Type = LISDriverType.SQLServer;

        SaveDriverTypeSettings(driverSettings);
    }

    /// <summary>
    /// Nothing is caught here, so lookup or JSON errors reach the caller. An empty value yields a
    /// structure with every section null, which BuildRequestStructure rejects.
    /// </summary>
    public static LabDataStructure GetLabDataStructureSettings()
    {
        var setting = Setting.GetSettingsByName("LabDataStructure");
        if (string.IsNullOrEmpty(setting.Value))
        {
            return new LabDataStructure();
        }
        return JsonConvert.DeserializeObject<LabDataStructure>(setting.Value) ?? new LabDataStructure();
    }

    #endregion Driver Type Settings

    #region Test Mode Settings

    /// <summary>
    /// Returns null rather than defaults when no test connection is stored or it can't be read.
    /// </summary>
    public static LISDriverSettings? GetTestDriverTypeSettings()
    {
        try
        {
            var setting = Setting.GetSettingsByName("LISConnectionSettings_Test");
            if (string.IsNullOrEmpty(setting.Value))
            {
                return null;
            }

            // A stored JSON null also results in null here.
            return JsonConvert.DeserializeObject<LISDriverSettings>(setting.Value);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static void SaveTestDriverTypeSettings(LISDriverSettings settings)
    {
        try
        {
            var driverSettings = Setting.GetSettingsByName("LISConnectionSettings_Test");

            driverSettings.Value = JsonConvert.SerializeObject(settings, Formatting.Indented);

            Setting.SaveSettings(driverSettings);
        }
        catch (Exception ex)
        {
            throw new LISConfigurationException("Can't save LIS test connection settings", ex);
        }
    }

    #endregion Test Mode Settings
}
