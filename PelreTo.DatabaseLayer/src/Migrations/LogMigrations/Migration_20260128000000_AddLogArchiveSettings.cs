/*
 * Seeds the settings table with default log archiving, cleanup-interval, record-limit and
 * batch-size values, creating the table and its name index first if they are missing. Each default
 * goes in with INSERT OR IGNORE against the UNIQUE setting_name, so a value already stored is left
 * as it is and the migration can run again without error. Down deletes the same eleven names and
 * drops the table only when no rows remain.
 */
namespace PelreTo.DatabaseLayer.Migrations.LogMigrations
{
    /// <summary>
    /// Add log archiving and cleanup settings
    /// </summary>
    public class Migration_20260128000000_AddLogArchiveSettings : BaseLogMigration
    {
        public override System.Version Version => new System.Version(1, 6, 0);
        public override string Description => "Add log archiving and cleanup settings";

        public override void Up()
        {
            // Create settings table if it doesn't exist
            ExecuteSql(@"
                CREATE TABLE IF NOT EXISTS settings (
                    ID INTEGER PRIMARY KEY AUTOINCREMENT,
                    setting_name TEXT NOT NULL UNIQUE COLLATE NOCASE,
                    setting_value TEXT NOT NULL DEFAULT '',
                    created_date DATETIME DEFAULT CURRENT_TIMESTAMP,
                    modified_date DATETIME DEFAULT CURRENT_TIMESTAMP
                );
            ");

            // IF NOT EXISTS keeps this from failing when a settings table from before this
            // migration already carries the index.
            ExecuteSql("CREATE INDEX IF NOT EXISTS settings_name ON settings(setting_name);");

            // Insert default archive settings
            ExecuteSql(@"
                INSERT OR IGNORE INTO settings (setting_name, setting_value)
                VALUES ('LogArchiveEnabled', '0')
            ");

            // When this migration created the table, setting_name compares without regard to case.
            // An existing row spelled in any letter case therefore also makes this insert a no-op
            // and keeps its value.
            ExecuteSql(@"
                INSERT OR IGNORE INTO settings (setting_name, setting_value)
                VALUES ('LogArchiveRetentionDays', '180')
            ");

            ExecuteSql(@"
                INSERT OR IGNORE INTO settings (setting_name, setting_value)
                VALUES ('LogCleanupIntervalHours', '12')
            ");

            // The path is seeded as an empty string, which satisfies NOT NULL on setting_value.
            ExecuteSql(@"
                INSERT OR IGNORE INTO settings (setting_name, setting_value)
                VALUES ('LogArchivePath', '')
            ");

            // Insert default thresholds
            ExecuteSql(@"
                INSERT OR IGNORE INTO settings (setting_name, setting_value)
                VALUES ('LogMaxDeviceRecords', '50000')
            ");

            // Values are stored as text like every setting, so '200000' reaches readers as a
            // string to be parsed.
            ExecuteSql(@"
                INSERT OR IGNORE INTO settings (setting_name, setting_value)
                VALUES ('LogMaxRawRecords', '200000')
            ");

            ExecuteSql(@"
                INSERT OR IGNORE INTO settings (setting_name, setting_value)
                VALUES ('LogMaxSystemRecords', '100000')
            ");

            ExecuteSql(@"
                INSERT OR IGNORE INTO settings (setting_name, setting_value)
                VALUES ('LogArchiveDeviceBatch', '25000')
            ");

            ExecuteSql(@"
                INSERT OR IGNORE INTO settings (setting_name, setting_value)
                VALUES ('LogArchiveRawBatch', '100000')
            ");

            ExecuteSql(@"
                INSERT OR IGNORE INTO settings (setting_name, setting_value)
                VALUES ('LogArchiveSystemBatch', '50000')
            ");

            // This retention period in days is a separate key from LogArchiveRetentionDays and has
            // its own default of 90.
            ExecuteSql(@"
                INSERT OR IGNORE INTO settings (setting_name, setting_value)
                VALUES ('LogTimeRetentionDays', '90')
            ");
        }

        /// <summary>
        /// The table is dropped only when no rows are left, so rows that other migrations or an
        /// earlier settings table added, such as the health thresholds, stay.
        /// </summary>
        public override void Down()
        {
            // Remove settings
            ExecuteSql("DELETE FROM settings WHERE setting_name = 'LogArchiveEnabled'");
            // A DELETE for a name that is already gone removes nothing, so Down still completes
            // when some of these keys were removed earlier.
            ExecuteSql("DELETE FROM settings WHERE setting_name = 'LogArchiveRetentionDays'");
            ExecuteSql("DELETE FROM settings WHERE setting_name = 'LogCleanupIntervalHours'");
            ExecuteSql("DELETE FROM settings WHERE setting_name = 'LogArchivePath'");
            ExecuteSql("DELETE FROM settings WHERE setting_name = 'LogMaxDeviceRecords'");
            ExecuteSql("DELETE FROM settings WHERE setting_name = 'LogMaxRawRecords'");
            ExecuteSql("DELETE FROM settings WHERE setting_name = 'LogMaxSystemRecords'");
            ExecuteSql("DELETE FROM settings WHERE setting_name = 'LogArchiveDeviceBatch'");
            ExecuteSql("DELETE FROM settings WHERE setting_name = 'LogArchiveRawBatch'");
            ExecuteSql("DELETE FROM settings WHERE setting_name = 'LogArchiveSystemBatch'");
            ExecuteSql("DELETE FROM settings WHERE setting_name = 'LogTimeRetentionDays'");

            // Drop settings table
            if (ExecuteScalar<long>("SELECT COUNT(*) FROM settings") == 0)
            {
                // IF EXISTS keeps the index drop harmless when no index by this name was ever
                // created.
                ExecuteSql("DROP INDEX IF EXISTS settings_name;");
                ExecuteSql("DROP TABLE IF EXISTS settings;");
            }
        }
    }
}
