using System;
using PelreTo.DatabaseLayer.Migrations;

namespace PelreTo.DatabaseLayer.Migrations;

/// <summary>
/// Add authentication-related columns to the <c>users</c> table.
///
/// New columns:
///   1. failed_attempts (INTEGER, NOT NULL, DEFAULT 0) - number of consecutive
///      failed login attempts.
///   2. locked_until (TEXT, NULLABLE) - timestamp until which the account is
///      login-locked.
/// </summary>
public class Migration_20260608170000_AddAuthFieldsToUsers : BaseMigration
{
    /// <summary>
    /// Migration version stamped into the migrations table.
    /// </summary>
    public override Version Version => new Version(1, 7, 0);

    /// <summary>
    /// Human-readable description written to logs and stored in the
    /// migrations table for diagnostic purposes.
    /// </summary>
    public override string Description =>
        "Add failed_attempts, locked_until columns to users table (Backend Auth Phase 2)";

    /// <summary>
    /// Two-step upgrade applied once: add failed_attempts (with DEFAULT 0, so
    /// existing rows inherit 0 without a separate UPDATE), then locked_until
    /// (nullable, no DEFAULT - existing rows correctly inherit NULL, "not locked").
    ///
    /// Each ADD COLUMN is guarded by a ColumnExists check so the migration is
    /// safe to re-run on a partially-migrated database.
    /// </summary>
    public override void Up()
    {
        // failed_attempts starts at 0 for all existing users through its DEFAULT.
        if (!ColumnExists("users", "failed_attempts"))
        {
            ExecuteSql(@"ALTER TABLE [users] ADD COLUMN [failed_attempts] INTEGER NOT NULL DEFAULT 0;");
        }

        if (!ColumnExists("users", "locked_until"))
        {
            // A NULL locked_until means the account is not locked.
            ExecuteSql(@"ALTER TABLE [users] ADD COLUMN [locked_until] TEXT DEFAULT NULL;");
        }
    }
}
