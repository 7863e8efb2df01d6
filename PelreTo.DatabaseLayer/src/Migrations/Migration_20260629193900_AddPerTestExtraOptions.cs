using System;

namespace PelreTo.DatabaseLayer.Migrations;

/// <summary>
/// Add per-test extra options JSON storage to tests_data.
/// </summary>
public class Migration_20260629193900_AddPerTestExtraOptions : BaseMigration
{
    /// <summary>
    /// Feature release version: adds new mapping capability.
    /// </summary>
    public override Version Version => new Version(2, 0, 0);

    /// <summary>
    /// Human-readable description stored in the migrations table.
    /// </summary>
    public override string Description =>
        "Add per-test extra options JSON column on tests_data";

    /// <summary>
    /// Adds extra_options to tests_data. Existing rows get NULL.
    /// </summary>
    public override void Up()
    {
        if (!ColumnExists("tests_data", "extra_options"))
        {
            // Nullable with no DEFAULT, so existing tests read NULL meaning no extra options.
            ExecuteSql("ALTER TABLE tests_data ADD COLUMN extra_options TEXT");
        }

        // This migration marks itself complete, while the others shown leave that to the runner.
        RecordMigrationCompleted();
    }

    /// <summary>
    /// SQLite cannot drop a column without a table rebuild; keep unsupported.
    /// </summary>
    public override void Down()
    {
        throw new NotSupportedException(
            "Migration 20260629193900 does not support rollback - feature column");
    }
}
