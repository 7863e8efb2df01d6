namespace PelreTo.DatabaseLayer.Migrations;

/// <summary>
/// Migration to fix user active status for existing users
/// Sets Active=1 for the default users (Admin and user) whose Active value is 0 or missing
/// </summary>
public class Migration_20240205000000_FixUserActiveStatus : BaseMigration
{
    public override Version Version => new Version(1, 5, 0);
    public override string Description => "Set Active=1 for default users (Admin and user)";

    /// <summary>
    /// This applies only to the default accounts, so other accounts that were deliberately
    /// deactivated stay inactive.
    /// </summary>
    public override void Up()
    {
        // Update the default users to have Active=1 (they should be active by default)
        ExecuteSql(@"
            UPDATE users
            SET active = 1
            WHERE (active = 0 OR active IS NULL) AND user_name IN @UserNames
        ", new { UserNames = new[] { "Admin", "user" } });
    }
}
