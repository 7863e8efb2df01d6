using System;using PelreTo.DatabaseLayer.Migrations;

namespace PelreTo.DatabaseLayer.Migrations;

/// <summary>
/// Migration to update LogCleanTime default value from 6 months to 3 months
/// </summary>
public class Migration_20251103182843_UpdateLogCleanTimeDefaultTo3Months : BaseMigration
{
    /// <summary>
    /// The class name says 6 months but the code matches '4'; only a row still holding '4' changes,
    /// so user-edited values stay as they are.
    /// </summary>
    public override Version Version => new Version(1, 5, 1); // Bugfix

    public override string Description => "Update LogCleanTime default from 6 months to 3 months";

    public override void Up()
    {
        // Update existing LogCleanTime setting to new default (only if it's still at old default)
        ExecuteSql(@"
                UPDATE settings
                SET setting_value = '3'
                WHERE setting_name = 'LogCleanTime'
                AND setting_value = '4'
            ", null);
    }
}
