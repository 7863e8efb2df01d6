/*
 * Adds a VerboseLoggingToFile row with the text value 'false' to the settings table when this
 * migration's Up runs.
 */
using System;using PelreTo.DatabaseLayer.Migrations;

namespace PelreTo.DatabaseLayer.Migrations;

public class Migration_20240207000000_AddVerboseToFileSetting : BaseMigration
{
    public override Version Version => new Version(1, 5, 0);

    public override string Description =>
        "Add VerboseLoggingToFile setting for saving verbose messages to log file";

    /// <summary>
    /// If the insert would break a constraint on settings, INSERT OR IGNORE skips it instead of
    /// failing, so any row already stored stays unchanged.
    /// </summary>
    public override void Up()
    {
        // Add the VerboseLoggingToFile setting (disabled by default)
        ExecuteSql( @"
                INSERT OR IGNORE INTO settings (setting_name, setting_value)
                VALUES ('VerboseLoggingToFile', 'false')
            ");
    }
}
