namespace PelreTo.DatabaseLayer.Migrations.LogMigrations
{
    /// <summary>
    /// Corrects the persisted LogRate threshold settings to the defaults
    /// warning=10, critical=30.
    /// </summary>
    public class Migration_20260628074600_FixLogRateThresholdValues : BaseLogMigration
    {
        /// <summary>
        /// Version 1.6.4 sets the rate thresholds to warning=10 and critical=30.
        /// </summary>
        public override System.Version Version => new System.Version(1, 6, 4);
        public override string Description => "Fix stale LogRate threshold settings (correct defaults warning=10, critical=30)";

        /// <summary>
        /// The UPDATE overwrites any value, including ones an operator changed, but does nothing if
        /// a row is missing because it never inserts.
        /// </summary>
        public override void Up()
        {
            ExecuteSql(@"
                UPDATE settings SET setting_value = '10' WHERE setting_name = 'LogRateWarningPerMin'
            ");
            ExecuteSql(@"
                UPDATE settings SET setting_value = '30' WHERE setting_name = 'LogRateCriticalPerMin'
            ");
        }

        /// <summary>
        /// Rollback keeps the corrected values.
        /// </summary>
        public override void Down()
        {
            // No down migration: the corrected values are kept.
        }
    }
}
