namespace PelreTo.DatabaseLayer.Migrations.LogMigrations
{
    /// <summary>
    /// Remove obsolete log retention setting keys left over from the old count-based
    /// retention feature.
    /// </summary>
    public class Migration_20260627180000_RemoveRetentionSettingKeys : BaseLogMigration
    {
        /// <summary>
        /// Version 1.6.3 removes the four count-based keys from 1.6.0 and leaves
        /// LogTimeRetentionDays in place.
        /// </summary>
        public override System.Version Version => new System.Version(1, 6, 3);
        public override string Description => "Remove obsolete log retention setting keys (CleanupIntervalHours, Max*Records)";

        private static readonly string[] RetentionKeys =
        {
            "LogCleanupIntervalHours",
            "LogMaxDeviceRecords",
            "LogMaxRawRecords",
            "LogMaxSystemRecords",
        };

        /// <summary>
        /// The delete is idempotent, since keys that are already absent match no rows.
        /// </summary>
        public override void Up()
        {
            foreach (var key in RetentionKeys)
            {
                ExecuteSql($"DELETE FROM settings WHERE setting_name = '{key}'");
            }
        }

        /// <summary>
        /// Rollback leaves the keys deleted.
        /// </summary>
        public override void Down()
        {
            // No down migration: the removed keys are not restored.
        }
    }
}
