namespace PelreTo.DatabaseLayer.Migrations;

/// <summary>
/// Migration to add LISTest permission to all existing users
/// This allows users to test LIS connection from Connection Settings
/// </summary>
public class Migration_20240202000000_AddLISTestPermission : BaseMigration
{
    /// <summary>
    /// Shares version 1.5.0 with other migrations, so the version alone does not identify this
    /// step.
    /// </summary>
    public override Version Version => new Version(1, 5, 0);
    public override string Description => "Add LISTest permission to all existing users for LIS testing functionality";

    public override void Up()
    {
        // Users already holding LISTest are skipped, so rerunning is harmless.
        AddPermissionToAllUsers("LISTest");
    }
}
