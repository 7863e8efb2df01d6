using System;
using PelreTo.DatabaseLayer.Migrations;

namespace PelreTo.DatabaseLayer.Migrations;

/// <summary>
/// Remove obsolete permission keys from user_permissions.
///
/// Two permission families are removed:
///
/// 1. File menu permissions:
///      FileExit, FileLogout, OpenLog, SettingsConnectionsResult
///
/// 2. Backup / Restore permissions (BackupDatabase, RestoreDatabase).
///
/// All DELETE statements are WHERE-clause guarded so users that never had these
/// rows are unaffected and the migration is idempotent.
/// </summary>
public class Migration_20260513200000_RemoveObsoletePermissions : BaseMigration
{
    /// <summary>
    /// Reruns are no-ops because each DELETE only removes matching rows.
    /// </summary>
    public override Version Version => new Version(1, 5, 5); // Bugfix - PATCH for permission cleanup

    public override string Description =>
        "Remove obsolete File menu permissions and orphan permissions from user_permissions";

    public override void Up()
    {
        string[] keysToRemove = new[]
        {
            "FileExit",
            "FileLogout",
            "OpenLog",
            "SettingsConnectionsResult",
            "BackupDatabase",
            "RestoreDatabase"
        };

        foreach (var permission in keysToRemove)
        {
            // One parameterised DELETE per key; a key with no rows changes nothing.
            ExecuteSql(
                "DELETE FROM [user_permissions] WHERE [permission] = @Permission",
                new { Permission = permission });
        }
    }
}
