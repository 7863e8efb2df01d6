/*
 * Resolves logs.db in the same application data folder as the data database and hands out plain
 * SqliteConnection objects on it, so log writes go through no change-tracking command and never
 * arm the backup flag.
 */
using System;
using System.Data;
using System.IO;
using Dapper;
using PelreTo.DatabaseLayer.Models;
using Microsoft.Data.Sqlite;

namespace PelreTo.DatabaseLayer.Helpers
{
    public class LogDatabase
    {
        private static bool TypeHelperRuns = false;

        // AppName should be set by each application at startup before any database operations
        public static string AppName { get; set; } = "";

        public static string GetLogDatabaseFileName()
        {
            string fullPath = Path.Combine(Database.GetAppDataFolder(), "logs.db");

            // Set proper permissions on Linux
            if (OperatingSystem.IsLinux() && File.Exists(fullPath))
            {
                Database.SetLinuxFilePermissions(fullPath);
            }

            return fullPath;
        }

        public static IDbConnection GetSqLiteConnection()
        {
            // Dapper's type maps are process-wide, so they are registered once, on the first
            // connection, for the three log models.
            if (TypeHelperRuns == false)
            {

                DefaultTypeMap.MatchNamesWithUnderscores = true;
                SqlMapper.SetTypeMap(typeof(DeviceLog), new ColumnAttributeTypeMapper<DeviceLog>());
                SqlMapper.SetTypeMap(typeof(RawLog), new ColumnAttributeTypeMapper<RawLog>());
                SqlMapper.SetTypeMap(typeof(SystemLog), new ColumnAttributeTypeMapper<SystemLog>());
                TypeHelperRuns = true;
            }
            // The connection is returned unopened; Default Timeout=5 sets a five-second default
            // command timeout.
            return new SqliteConnection($"Data Source={GetLogDatabaseFileName()}; Default Timeout=5; Foreign Keys=True;Pooling=False;");
        }
    }
}
