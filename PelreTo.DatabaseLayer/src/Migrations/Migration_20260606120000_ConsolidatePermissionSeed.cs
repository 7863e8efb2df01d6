using System;
using PelreTo.DatabaseLayer.Migrations;

namespace PelreTo.DatabaseLayer.Migrations;

/// <summary>
/// Consolidated permission seed migration.
///
/// Up() does three things in order:
///   1. Delete every deprecated permission key.
///   2. Insert every canonical key for every non-Admin user that is missing it.
///   3. Insert every canonical key for the Admin user that is missing it.
///
/// Down() throws NotSupportedException because rolling back this migration
/// would orphan the permission system.
/// </summary>
public class Migration_20260606120000_ConsolidatePermissionSeed : BaseMigration
{
    /// <summary>
    /// Migration version stamped into the migrations table.
    /// </summary>
    public override Version Version => new Version(2, 0, 0);

    /// <summary>
    /// Human-readable description written to logs and stored in the
    /// migrations table for diagnostic purposes.
    /// </summary>
    public override string Description =>
        "Consolidate permission seed: delete deprecated keys, insert 17 canonical keys for every user including Admin (BC4 + BC10 option (b))";

    /// <summary>
    /// Removes deprecated keys, then seeds the canonical set for all non-Admin
    /// users and for Admin.
    /// </summary>
    public override void Up()
    {
        // The order matters: deletes come first, so the two seed steps only ever add canonical
        // keys.
        DeleteDeprecatedKeys();
        InsertCanonicalKeysForNonAdminUsers();
        // Grants the keys directly by ID, so Admin is covered whether or not the helper includes
        // it.
        InsertCanonicalKeysForAdminUser();
    }

    /// <summary>
    /// Always throws. Rolling this migration back would leave the DB without
    /// the canonical permission set.
    /// </summary>
    public override void Down()
    {
        // Up also deleted deprecated rows, which cannot be restored, so rollback is refused.
        throw new NotSupportedException(
            "Consolidating permission-seed migrations are not reversible: " +
            "removing the canonical keys would brick every user's UI.");
    }

    /// <summary>
    /// Step 1 - delete every permission key that the application no longer
    /// recognises. Idempotent: DELETE with no matching rows is a no-op.
    /// </summary>
    private void DeleteDeprecatedKeys()
    {
        foreach (var key in DeprecatedPermissionKeys)
        {
            ExecuteSql(
                "DELETE FROM [user_permissions] WHERE [permission] = @Permission",
                new { Permission = key }
            );
        }
    }

    /// <summary>
    /// Step 2 - insert the 17 canonical permission keys for every user
    /// through the AddPermissionToAllUsers helper.
    /// </summary>
    private void InsertCanonicalKeysForNonAdminUsers()
    {
        foreach (var key in CanonicalPermissionKeys)
        {
            // One helper call per key, so 17 passes over the user set.
            AddPermissionToAllUsers(key);
        }
    }

    /// <summary>
    /// Step 3 - insert the 17 canonical permission keys for the Admin user.
    /// If the Admin row does not exist, this is a silent no-op.
    /// </summary>
    private void InsertCanonicalKeysForAdminUser()
    {
        // Looks up Admin by exact user_name; if several rows match, ExecuteScalar takes only the
        // first.
        var adminIdNullable = ExecuteScalar<int?>(
            "SELECT [ID] FROM [users] WHERE [user_name] = 'Admin'"
        );

        // With no Admin account nothing is inserted and the migration still succeeds.
        if (adminIdNullable == null)
        {
            return;
        }

        var adminId = adminIdNullable.Value;

        foreach (var key in CanonicalPermissionKeys)
        {
            // INSERT OR IGNORE skips keys Admin already has, assuming a uniqueness rule on user_id
            // and permission.
            ExecuteSql(
                "INSERT OR IGNORE INTO [user_permissions] ([user_id], [permission]) VALUES (@UserID, @Permission)",
                new { UserID = adminId, Permission = key }
            );
        }
    }

    /// <summary>
    /// The 17 canonical permission keys, in alphabetical order.
    /// </summary>
    private static readonly string[] CanonicalPermissionKeys =
    {
        "BackupManager",
        "Dashboard",
        "ExtraOptions",
        "FirewallDiagnostics",
        "LISTest",
        "LogViewer",
        "MonitorDevices",
        "NameTranslation",
        "SecurityUserPermissions",
        "SecurityUsers",
        "SettingsAnalyzers",
        "SettingsConnectionLis",
        "SettingsCopyTests",
        "SettingsDeviceTestLists",
        "SettingsTestsData",
        "TCPTest",
        "UpdateLicense",
    };

    /// <summary>
    /// Every permission key that the application no longer recognises.
    /// </summary>
    private static readonly string[] DeprecatedPermissionKeys =
    {
        "BackupDatabase",
        "FileExit",
        "FileLogout",
        "OpenLog",
        "RestoreDatabase",
        "SettingsConnectionsResult",
    };
}
