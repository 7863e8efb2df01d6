using System;
using PelreTo.DatabaseLayer.Migrations;

namespace PelreTo.DatabaseLayer.Migrations;

/// <summary>
/// Add per-device verbose logging flag to analyzers table
/// Numeric suffix: 20260415153000 - AddVerboseLoggingToAnalyzers
/// </summary>
public class Migration_20260415153000_AddVerboseLoggingToAnalyzers : BaseMigration
{
    public override Version Version => new Version(1, 5, 4); // Feature - new backward-compatible capability

    public override string Description => "Add VerboseLogging column to analyzers table for per-device verbose control";

    public override void Up()
    {
        if (!ColumnExists("analyzers", "VerboseLogging"))
        {
            // NOT NULL DEFAULT 0 turns verbose logging off for every existing analyzer.
            ExecuteSql("ALTER TABLE [analyzers] ADD COLUMN [VerboseLogging] INTEGER NOT NULL DEFAULT 0");
        }
    }
}
