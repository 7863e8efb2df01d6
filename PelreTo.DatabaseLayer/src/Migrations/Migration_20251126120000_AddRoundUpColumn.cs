using System;

namespace PelreTo.DatabaseLayer.Migrations;

/// <summary>
/// Add RoundUp column to tests_data and sub_tests tables
/// </summary>
public class Migration_20251126120000_AddRoundUpColumn : BaseMigration
{
    /// <summary>
    /// Adds round_up to both tables independently, so one missing column is added even if the other
    /// exists.
    /// </summary>
    public override Version Version => new Version(1, 5, 2); // Feature - PATCH for new feature column

    public override string Description => "Add RoundUp column to tests_data and sub_tests tables for rounding direction control";

    public override void Up()
    {
        // Add round_up column to tests_data table if it doesn't exist
        if (!ColumnExists("tests_data", "round_up"))
        {
            // Nullable with DEFAULT 0, so existing rows read 0 and later inserts can still write
            // NULL.
            ExecuteSql("ALTER TABLE tests_data ADD COLUMN round_up INTEGER DEFAULT 0");
        }

        // Add round_up column to sub_tests table if it doesn't exist
        if (!ColumnExists("sub_tests", "round_up"))
        {
            ExecuteSql("ALTER TABLE sub_tests ADD COLUMN round_up INTEGER DEFAULT 0");
        }
    }

    /// <summary>
    /// No rollback - feature columns
    /// </summary>
    public override void Down()
    {
        // Rollback is refused rather than leaving the columns in place silently.
        throw new NotSupportedException("Migration 20251126120000 does not support rollback - feature column");
    }
}
