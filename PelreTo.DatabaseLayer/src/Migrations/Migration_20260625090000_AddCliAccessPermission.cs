using System;
using PelreTo.DatabaseLayer.Migrations;

namespace PelreTo.DatabaseLayer.Migrations;

/// <summary>
/// Add optional CliAccess permission key to user_permissions.
///
/// The key is inserted for every existing user account, including Admin.
/// </summary>
public class Migration_20260625090000_AddCliAccessPermission : BaseMigration
{
    /// <summary>
    /// Feature release version because this adds a new permission capability.
    /// </summary>
    public override Version Version => new Version(2, 0, 0);

    /// <summary>
    /// Human-readable description stored in migration logs.
    /// </summary>
    public override string Description =>
        "Add optional CliAccess permission to all existing users including Admin";

    /// <summary>
    /// Adds CliAccess to the standard all-user seed path and explicitly includes
    /// Admin.
    /// </summary>
    public override void Up()
    {
        // Admin is also granted CliAccess directly below, so it gets the key whatever the helper
        // does.
        AddPermissionToAllUsers("CliAccess");
        GrantCliAccessToAdmin();
    }

    /// <summary>
    /// Inserts the optional CliAccess row for the Admin account when it exists.
    /// INSERT OR IGNORE keeps this idempotent.
    /// </summary>
    private void GrantCliAccessToAdmin()
    {
        var adminId = ExecuteScalar<int?>(
            "SELECT [ID] FROM [users] WHERE [user_name] = 'Admin'"
        );

        // Without an Admin row there is no one to grant to, so this returns quietly.
        if (adminId == null)
        {
            return;
        }

        ExecuteSql(
            "INSERT OR IGNORE INTO [user_permissions] ([user_id], [permission]) VALUES (@UserID, @Permission)",
            new
            {
                UserID = adminId.Value,
                Permission = "CliAccess"
            }
        );
    }
}
