/*
 * Compares the data database's migration state with a given version through MigrationRunner and
 * reports it as a string code, and runs pending migrations, turning a failed run into an
 * exception.
 */
using System;
using System.Data;
using Dapper;
using PelreTo.DatabaseLayer.Services;

namespace PelreTo.DatabaseLayer.Helpers
{
    public class Migration
    {
        public static string CheckMigration(Version version)
        {
            // First check if migrations table exists at all
            using (IDbConnection connection = Database.GetSqLiteConnection())
            {
                connection.Open();
                // ExecuteScalar returns null when the query finds no row, which is how a missing
                // migrations table shows up here.
                int? tableExists = connection.ExecuteScalar<int?>(
                    "SELECT 1 FROM sqlite_master WHERE type='table' AND name='migrations';");

                if (tableExists == null || tableExists == 0)
                {
                    // No migrations table means this is a new database - skip migration
                    return "NEW";
                }
            }

            MigrationStatus status = MigrationRunner.GetMigrationStatus(version);

            if (status.HasError)
            {
                return "MIGRATION"; // Database doesn't exist or error
            }

            if (status.IsUpToDate)
            {
                return "NONE";
            }

            return "MIGRATION"; // Need migrations
        }

        public static void DoMigrations(Version version)
        {
            MigrationResult result = MigrationRunner.RunMigrations(version);
            if (!result.Success)
            {
                // The runner's exception, if any, becomes the inner exception, so the original
                // cause stays attached.
                throw new InvalidOperationException($"Migration failed: {result.Message}", result.Exception);
            }
        }
    }
}
