/*
 * Sets LisTestSearchMode to Local: the insert creates the row if it is missing, and the update
 * overwrites any existing value, such as LisSide from the earlier migration. Down writes LisSide
 * back but keeps any row that Up inserted.
 */
namespace PelreTo.DatabaseLayer.Migrations;

public class Migration_20260914110000_DefaultLisTestSearchToLocal : BaseMigration
{
    public override Version Version => new Version(2, 0, 1);
    public override string Description => "Set LisTestSearchMode default to Local";

    public override void Up()
    {
        ExecuteSql(@"
                INSERT OR IGNORE INTO settings (setting_name, setting_value)
                VALUES ('LisTestSearchMode', 'Local')
            ");
        ExecuteSql(@"
                UPDATE settings SET setting_value = 'Local'
                WHERE setting_name = 'LisTestSearchMode'
            ");
    }

    public override void Down()
    {
        ExecuteSql(@"
                UPDATE settings SET setting_value = 'LisSide'
                WHERE setting_name = 'LisTestSearchMode'
            ");
    }
}
