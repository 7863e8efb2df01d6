using System;
using PelreTo.DatabaseLayer.Migrations;

namespace PelreTo.DatabaseLayer.Migrations;

/// <summary>
/// Add per-analyzer LIS environment flag (use_test_environment) to analyzers table.
/// </summary>
public class Migration_20260416083000_AddUseTestEnvironmentToAnalyzers : BaseMigration
{
    public override Version Version => new Version(1, 5, 4); // Feature - new backward-compatible capability

    public override string Description => "Add UseTestEnvironment column to analyzers table for per-device LIS environment switching";

    public override void Up()
    {
        if (!ColumnExists("analyzers", "use_test_environment"))
        {
            // Existing analyzers get 0, so their environment setting stays as before until
            // changed.
            ExecuteSql("ALTER TABLE [analyzers] ADD COLUMN [use_test_environment] INTEGER NOT NULL DEFAULT 0");
        }
    }
}
