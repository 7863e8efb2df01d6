using System;using PelreTo.DatabaseLayer.Migrations;

namespace PelreTo.DatabaseLayer.Migrations;

/// <summary>
/// Migration to add SystemLogMinLevel setting for filtering system logs by level
/// </summary>
public class Migration_20251103184009_AddSystemLogMinLevelSetting : BaseMigration
{
    /// <summary>
    /// Adds the SystemLogMinLevel setting; INSERT OR IGNORE keeps any existing value on reruns.
    /// </summary>
    public override Version Version => new Version(1, 5, 1); // Bugfix

    public override string Description => "Add SystemLogMinLevel setting with default WARN level";

    public override void Up()
    {
        // Add setting for minimum log level to save to database (default: WARN)
        ExecuteSql(@"
                INSERT OR IGNORE INTO settings (setting_name, setting_value)
                VALUES ('SystemLogMinLevel', '2')
            ");
    }
}
