using System;using PelreTo.DatabaseLayer.Migrations;

namespace PelreTo.DatabaseLayer.Migrations;

/// <summary>
/// Removes raw_logs, system_logs, device_logs tables from main database
/// These tables are now in separate logs.db database
/// </summary>
public class Migration_20251013110000_RemoveLogTablesFromMainDatabase : BaseMigration
{
    public override Version Version => new Version(1, 5, 0);

    public override string Description =>
        "Remove log tables from main database (moved to separate logs.db)";

    public override void Up()
    {
        // Drop log tables from main database
        // These tables are being moved to separate log.db file
        ExecuteSql(@"DROP TABLE IF EXISTS device_logs;");
        // IF EXISTS lets reruns and fresh databases without these tables pass without error.
        ExecuteSql(@"DROP TABLE IF EXISTS raw_logs;");
        ExecuteSql(@"DROP TABLE IF EXISTS system_logs;");

        // Remove the device-centric migration record (it referenced raw_logs which no longer exists)
        // This prevents migration conflicts and stale records
        ExecuteSql(@"DELETE FROM migrations WHERE class_name = 'Migration_20251013093718_RefactorRawLogsToDeviceCentric';");
    }

    /// <summary>
    /// Dropped log data is not recreated, so rollback is refused.
    /// </summary>
    public override void Down()
    {
        // Cannot rollback - log tables are now in separate database
        throw new NotSupportedException("Cannot rollback: Log tables have been moved to separate logs.db database");
    }
}
