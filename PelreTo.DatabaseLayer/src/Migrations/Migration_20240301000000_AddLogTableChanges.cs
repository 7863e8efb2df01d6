using System;using PelreTo.DatabaseLayer;
using PelreTo.DatabaseLayer.Migrations;

namespace PelreTo.DatabaseLayer.Migrations;

/// <summary>
/// Replaces BackupDatabase and RestoreDatabase with one BackupManager permission and grants
/// LogViewer to FileExit holders.
/// </summary>
public class Migration_20240301000000_AddLogTableChanges : BaseMigration
{
    public override Version Version => new Version(1, 5, 0);

    public override string Description =>
        "Update backup permissions and add LogViewer permission";

    public override void Up()
    {
        // Migration: Update backup permissions for users having BackupDatabase or RestoreDatabase
        // This migration:
        // 1. Adds BackupManager permission to users who had BackupDatabase or RestoreDatabase
        // 2. Adds LogViewer permission to users who had FileExit (to give log viewer access)
        // 3. Removes old BackupDatabase and RestoreDatabase permissions

        try
        {
            // Step 1: Add BackupManager to users who had BackupDatabase or RestoreDatabase
            var sql = @"
                    INSERT INTO [user_permissions] ([user_id], [permission])
                    SELECT DISTINCT [user_id], 'BackupManager'
                    FROM [user_permissions]
                    WHERE [permission] IN ('BackupDatabase', 'RestoreDatabase')
                    AND [user_id] NOT IN (
                        SELECT [user_id] FROM [user_permissions] WHERE [permission] = 'BackupManager'
                    )";
            // DISTINCT and the NOT IN guard give a user who held both old keys exactly one
            // BackupManager row, including on reruns.
            ExecuteSql(sql);

            // Step 2: Add LogViewer to users who have FileExit permission (they can open log viewer)
            sql = @"
                    INSERT INTO [user_permissions] ([user_id], [permission])
                    SELECT [user_id], 'LogViewer'
                    FROM [user_permissions]
                    WHERE [permission] = 'FileExit'
                    AND [user_id] NOT IN (
                        SELECT [user_id] FROM [user_permissions] WHERE [permission] = 'LogViewer'
                    )";
            // No DISTINCT here, so a user with duplicate FileExit rows gets duplicate LogViewer
            // rows unless the table rejects them.
            ExecuteSql(sql);

            // Step 3: Remove old backup permissions
            sql = @"DELETE FROM [user_permissions] WHERE [permission] IN ('BackupDatabase', 'RestoreDatabase')";
            // Must run after Step 1, which reads these rows to find who gets BackupManager.
            ExecuteSql(sql);
        }
        catch (Exception ex)
        {
            // Wraps the failure with the migration version so the log shows which step set failed.
            throw new InvalidOperationException($"Migration {Version} failed during permission updates", ex);
        }
    }

    /// <summary>
    /// Gives every BackupManager holder both old keys, so users who had only one of them end up
    /// with both after rollback.
    /// </summary>
    public override void Down()
    {
        // Rollback: Restore old permissions and remove new ones
        try
        {
            // Step 1: Restore BackupDatabase to users who had BackupManager
            var sql = @"
                    INSERT INTO [user_permissions] ([user_id], [permission])
                    SELECT [user_id], 'BackupDatabase'
                    FROM [user_permissions]
                    WHERE [permission] = 'BackupManager'
                    AND [user_id] NOT IN (
                        SELECT [user_id] FROM [user_permissions] WHERE [permission] = 'BackupDatabase'
                    )";
            // The NOT IN guard keeps a rerun of the rollback from adding a second BackupDatabase
            // row.
            ExecuteSql(sql);

            // Restore RestoreDatabase to users who had BackupManager
            sql = @"
                    INSERT INTO [user_permissions] ([user_id], [permission])
                    SELECT [user_id], 'RestoreDatabase'
                    FROM [user_permissions]
                    WHERE [permission] = 'BackupManager'
                    AND [user_id] NOT IN (
                        SELECT [user_id] FROM [user_permissions] WHERE [permission] = 'RestoreDatabase'
                    )";
            ExecuteSql(sql);

            // Step 2: Remove BackupManager and LogViewer permissions
            sql = @"DELETE FROM [user_permissions] WHERE [permission] IN ('BackupManager', 'LogViewer')";
            // Must come after both inserts, which read BackupManager rows; this also removes
            // LogViewer rows that existed before Up.
            ExecuteSql(sql);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Migration {Version} rollback failed", ex);
        }
    }
}
