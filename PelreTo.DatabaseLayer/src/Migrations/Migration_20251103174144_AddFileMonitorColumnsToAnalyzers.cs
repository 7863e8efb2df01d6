using System;using PelreTo.DatabaseLayer.Migrations;

namespace PelreTo.DatabaseLayer.Migrations;

/// <summary>
/// Migration to add FileMonitor-related columns to analyzers table
/// </summary>
public class Migration_20251103174144_AddFileMonitorColumnsToAnalyzers : BaseMigration
{
    /// <summary>
    /// Each column is added only if missing, so the migration can rerun safely after a partial run.
    /// </summary>
    public override Version Version => new Version(1, 5, 1); // Bugfix

    public override string Description => "Add FileMonitor columns to analyzers table";

    public override void Up()
    {
        // Add ResultFolder column if it doesn't exist
        if (!ColumnExists("analyzers", "ResultFolder"))
        {
            // Existing rows get an empty string rather than NULL; the column stays nullable.
            ExecuteSql("ALTER TABLE analyzers ADD COLUMN ResultFolder TEXT DEFAULT ''");
        }

        // Add OrderFolder column if it doesn't exist
        if (!ColumnExists("analyzers", "OrderFolder"))
        {
            ExecuteSql("ALTER TABLE analyzers ADD COLUMN OrderFolder TEXT DEFAULT ''");
        }

        // Add QueryFolder column if it doesn't exist
        if (!ColumnExists("analyzers", "QueryFolder"))
        {
            ExecuteSql("ALTER TABLE analyzers ADD COLUMN QueryFolder TEXT DEFAULT ''");
        }

        // Add OrderFileName column if it doesn't exist
        if (!ColumnExists("analyzers", "OrderFileName"))
        {
            ExecuteSql("ALTER TABLE analyzers ADD COLUMN OrderFileName TEXT DEFAULT ''");
        }

        // Add OrderFileExtension column if it doesn't exist
        if (!ColumnExists("analyzers", "OrderFileExtension"))
        {
            ExecuteSql("ALTER TABLE analyzers ADD COLUMN OrderFileExtension TEXT DEFAULT ''");
        }
    }
}
