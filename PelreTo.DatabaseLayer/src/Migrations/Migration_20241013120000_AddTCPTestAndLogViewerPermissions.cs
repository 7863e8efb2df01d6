using System;using PelreTo.DatabaseLayer.Migrations;

namespace PelreTo.DatabaseLayer.Migrations;

/// <summary>
/// Gives every existing user TCPTest and LogViewer; duplicate handling is left to
/// AddPermissionToAllUsers.
/// </summary>
public class Migration_20241013120000_AddTCPTestAndLogViewerPermissions : BaseMigration
{
    public override Version Version => new Version(1, 5, 0);

    public override string Description =>
        "Add TCPTest and LogViewer permissions to all existing users for system tools functionality";

    public override void Up()
    {
        // Add TCPTest permission to all users  
        AddPermissionToAllUsers("TCPTest");

        // Add LogViewer permission to all users
        AddPermissionToAllUsers("LogViewer");
    }
}
