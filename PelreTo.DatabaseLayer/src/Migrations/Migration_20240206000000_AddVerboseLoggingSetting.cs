namespace PelreTo.DatabaseLayer.Migrations;

/// <summary>
/// Migration to add EnableVerboseLogging setting
/// This setting enables comprehensive logging of device workflow steps from analysis entry to LIS sending
/// </summary>
public class Migration_20240206000000_AddVerboseLoggingSetting : BaseMigration
{
    public override Version Version => new Version(1, 5, 0);
    public override string Description => "Add EnableVerboseLogging setting for detailed device workflow debugging";

    public override void Up()
    {
        // Add EnableVerboseLogging setting (default: false)
        ExecuteSql(@"
            INSERT OR IGNORE INTO settings (setting_name, setting_value)
            VALUES ('EnableVerboseLogging', 'false')
        ");
    }
}
