/*
 * Seeds six log-health alert thresholds into the settings table, which must already exist because
 * no table is created here. INSERT OR IGNORE keeps any value already stored under one of these
 * names, and Down deletes the same six names. The byte limits are binary megabytes: 524288000 is
 * 500 × 1048576 and 1073741824 is 1024 × 1048576.
 */
namespace PelreTo.DatabaseLayer.Migrations.LogMigrations
{
    /// <summary>
    /// Add log-health alert threshold settings.
    /// Defaults: log size warning at 500 MB, critical at 1024 MB. Disk free
    /// thresholds at 15% (warning) and 5% (critical). Log-rate thresholds
    /// at 10 (warning) and 100 (critical) log rows per minute.
    /// </summary>
    public class Migration_20260627090000_AddHealthAlertThresholds : BaseLogMigration
    {
        public override System.Version Version => new System.Version(1, 6, 2);
        public override string Description => "Add health alert threshold settings";

        public override void Up()
        {
            ExecuteSql(@"
                INSERT OR IGNORE INTO settings (setting_name, setting_value)
                VALUES ('LogSizeWarningBytes', '524288000')
            ");

            ExecuteSql(@"
                INSERT OR IGNORE INTO settings (setting_name, setting_value)
                VALUES ('LogSizeCriticalBytes', '1073741824')
            ");

            ExecuteSql(@"
                INSERT OR IGNORE INTO settings (setting_name, setting_value)
                VALUES ('DiskFreeWarningPct', '15')
            ");

            // Percentages are whole numbers stored as text, so '5' means 5 percent, not a
            // fraction.
            ExecuteSql(@"
                INSERT OR IGNORE INTO settings (setting_name, setting_value)
                VALUES ('DiskFreeCriticalPct', '5')
            ");

            ExecuteSql(@"
                INSERT OR IGNORE INTO settings (setting_name, setting_value)
                VALUES ('LogRateWarningPerMin', '10')
            ");

            // Because of OR IGNORE, rerunning Up does not undo a later UPDATE to this value.
            ExecuteSql(@"
                INSERT OR IGNORE INTO settings (setting_name, setting_value)
                VALUES ('LogRateCriticalPerMin', '100')
            ");
        }

        /// <summary>
        /// Rows are deleted whatever their current value, so thresholds edited after seeding are
        /// lost as well.
        /// </summary>
        public override void Down()
        {
            ExecuteSql("DELETE FROM settings WHERE setting_name = 'LogSizeWarningBytes'");
            ExecuteSql("DELETE FROM settings WHERE setting_name = 'LogSizeCriticalBytes'");
            ExecuteSql("DELETE FROM settings WHERE setting_name = 'DiskFreeWarningPct'");
            ExecuteSql("DELETE FROM settings WHERE setting_name = 'DiskFreeCriticalPct'");
            ExecuteSql("DELETE FROM settings WHERE setting_name = 'LogRateWarningPerMin'");
            ExecuteSql("DELETE FROM settings WHERE setting_name = 'LogRateCriticalPerMin'");
        }
    }
}
