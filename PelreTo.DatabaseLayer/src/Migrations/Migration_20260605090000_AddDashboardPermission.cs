using System;
using PelreTo.DatabaseLayer.Migrations;

namespace PelreTo.DatabaseLayer.Migrations;

/// <summary>
/// Add the mandatory 'Dashboard' permission key to user_permissions for every
/// existing user. Idempotency guaranteed by the AddPermissionToAllUsers helper.
/// </summary>
public class Migration_20260605090000_AddDashboardPermission : BaseMigration
{
    public override Version Version => new Version(2, 0, 0);

    public override string Description =>
        "Add mandatory Dashboard permission to all existing users";

    public override void Up()
    {
        // Every existing user gets Dashboard; users added later need it from another source.
        AddPermissionToAllUsers("Dashboard");
    }
}
