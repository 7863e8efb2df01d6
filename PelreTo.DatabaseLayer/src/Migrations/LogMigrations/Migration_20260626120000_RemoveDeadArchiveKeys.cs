namespace PelreTo.DatabaseLayer.Migrations.LogMigrations
{
    /// <summary>
    /// Phase 1 archiving was removed; deletes the Archive* settings keys
    /// that remained in the settings table.
    /// </summary>
    public class Migration_20260626120000_RemoveDeadArchiveKeys : BaseLogMigration
    {
        public override System.Version Version => new System.Version(1, 6, 1);
        public override string Description => "Remove dead Archive* settings keys after Phase 1 archiving removal";

        /// <summary>
        /// These are the six LogArchive* keys seeded by 1.6.0.
        /// </summary>
        private static readonly string[] DeadKeys =
        {
            "LogArchiveEnabled",
            "LogArchiveRetentionDays",
            "LogArchivePath",
            "LogArchiveDeviceBatch",
            "LogArchiveRawBatch",
            "LogArchiveSystemBatch",
        };

        /// <summary>
        /// Deleting a key that is already missing affects no rows, so a rerun is harmless. The keys
        /// are fixed literals, which is why they are interpolated directly into the SQL.
        /// </summary>
        public override void Up()
        {
            foreach (var key in DeadKeys)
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
