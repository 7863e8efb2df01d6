using System.Runtime.CompilerServices;
using PelreTo.DatabaseLayer.Helpers;
using PelreTo.DatabaseLayer.Models;
using PelreTo.DatabaseLayer.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelreTo.Tests;

/// <summary>
/// Every test runs with PELRETO_DATA_DIR in a temporary folder and AppName "PelreTo", as both
/// programs set it at their start.
/// </summary>
public static class TestEnv
{
    public static readonly Version AppVersion = new("2.0.2");

    [ModuleInitializer]
    internal static void Init()
    {
        Database.AppName = "PelreTo";
        FreshDataDir();
    }

    /// <summary>Points the data folder at a new empty temporary folder.</summary>
    public static string FreshDataDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "pelreto-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("PELRETO_DATA_DIR", dir);
        return dir;
    }

    /// <summary>A new data folder with the main and log databases created and migrated.</summary>
    public static string FreshDatabase()
    {
        var dir = FreshDataDir();
        Migration.DoMigrations(AppVersion);
        var logs = LogMigrationRunner.RunMigrations(AppVersion);
        if (!logs.Success) throw new InvalidOperationException(logs.Message, logs.Exception);
        return dir;
    }

    public static void SetSetting(string name, string value)
    {
        var setting = Setting.GetSettingsByName(name);
        setting.Value = value;
        Setting.SaveSettings(setting);
    }
}
