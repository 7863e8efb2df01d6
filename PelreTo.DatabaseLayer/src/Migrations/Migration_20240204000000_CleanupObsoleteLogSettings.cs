namespace PelreTo.DatabaseLayer.Migrations;

/// <summary>
/// Migration to clean up obsolete log settings
/// - Removes LogDeviceErrors, LogLIS, and LogRawMessages
/// - Sets CleanLog default to 3 months if not already set
/// </summary>
public class Migration_20240204000000_CleanupObsoleteLogSettings : BaseMigration
{
    public override Version Version => new Version(1, 5, 0);
    public override string Description => "Remove obsolete log settings (LogDeviceErrors, LogLIS, LogRawMessages) and set Clean Log default to 3 months";

    public override void Up()
    {
        // Remove obsolete settings that are no longer used
        ExecuteSql("DELETE FROM settings WHERE setting_name = 'LogDeviceErrors'");
        ExecuteSql("DELETE FROM settings WHERE setting_name = 'LogLIS'");
        ExecuteSql("DELETE FROM settings WHERE setting_name = 'LogRawMessages'");

        // Set default for CleanLog if not already set
        ExecuteSql(@"
            INSERT OR IGNORE INTO settings (setting_name, setting_value)
            VALUES ('LogCleanTime', '3')
        ");

        // Update CleanLog to 3 months if currently empty or set to 0
        ExecuteSql(@"
            UPDATE settings
            SET setting_value = '3'
            WHERE setting_name = 'LogCleanTime'
            AND (setting_value IS NULL OR setting_value = '0')
        ");
    }
}
