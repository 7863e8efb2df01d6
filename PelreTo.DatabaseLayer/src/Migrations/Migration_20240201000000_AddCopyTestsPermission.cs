namespace PelreTo.DatabaseLayer.Migrations;

/// <summary>
/// Migration to add SettingsCopyTests permission to all existing users
/// This allows users to use the copy tests feature from other analyzers
/// </summary>
public class Migration_20240201000000_AddCopyTestsPermission : BaseMigration
{
    /// <summary>
    /// Several migrations share version 1.5.0, so this version alone does not distinguish or order
    /// them.
    /// </summary>
    public override Version Version => new Version(1, 5, 0);
    public override string Description => "Add SettingsCopyTests permission to all existing users";

    public override void Up()
    {
        // Existing users keep their other permissions; only the missing row is added.
        AddPermissionToAllUsers("SettingsCopyTests");
    }
}
