/*
 * Adds default rows for LisTestSearchMode (LisSide) and LisTestsCacheTtlSeconds (300, stored as
 * text). INSERT OR IGNORE leaves an existing row untouched only when setting_name is unique. Down
 * deletes both rows by name, including rows that existed before Up.
 */
using Dapper;

namespace PelreTo.DatabaseLayer.Migrations;

public class Migration_20260914090000_AddLisTestSearchSettings : BaseMigration
{
    public override Version Version => new Version(2, 0, 1);
    public override string Description => "Add LisTestSearchMode and LisTestsCacheTtlSeconds settings";

    public override void Up()
    {
        ExecuteSql(@"
                INSERT OR IGNORE INTO settings (setting_name, setting_value)
                VALUES ('LisTestSearchMode', 'LisSide')
            ");

        ExecuteSql(@"
                INSERT OR IGNORE INTO settings (setting_name, setting_value)
                VALUES ('LisTestsCacheTtlSeconds', '300')
            ");
    }

    public override void Down()
    {
        ExecuteSql("DELETE FROM settings WHERE setting_name = 'LisTestSearchMode'");
        ExecuteSql("DELETE FROM settings WHERE setting_name = 'LisTestsCacheTtlSeconds'");
    }
}
