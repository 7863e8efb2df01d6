namespace PelreTo.DatabaseLayer.Migrations;

/// <summary>
/// Migration to add BackupManager permission to all existing users
/// This allows users to access the comprehensive backup management system
/// </summary>
public class Migration_20240203000000_AddBackupManagerPermission : BaseMigration
{
    /// <summary>
    /// Shares version 1.5.0; the default accounts already receive BackupManager at initial setup,
    /// and for them this step does nothing.
    /// </summary>
    public override Version Version => new Version(1, 5, 0);
    public override string Description => "Add BackupManager permission to all users for comprehensive backup management functionality";

    public override void Up()
    {
        // Adds the permission only where it is missing.
        AddPermissionToAllUsers("BackupManager");
    }
}
