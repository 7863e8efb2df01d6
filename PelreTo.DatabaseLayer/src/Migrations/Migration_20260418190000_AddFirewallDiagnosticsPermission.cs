using System;
using PelreTo.DatabaseLayer.Migrations;

namespace PelreTo.DatabaseLayer.Migrations;

/// <summary>
/// Add FirewallDiagnostics permission to all existing users.
/// </summary>
public class Migration_20260418190000_AddFirewallDiagnosticsPermission : BaseMigration
{
    public override Version Version => new Version(1, 5, 4); // Feature - new permission key

    public override string Description => "Add FirewallDiagnostics permission to all existing users";

    public override void Up()
    {
        // Reruns rely on AddPermissionToAllUsers not to add duplicate rows.
        AddPermissionToAllUsers("FirewallDiagnostics");
    }
}
