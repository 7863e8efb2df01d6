using System;

namespace PelreTo.DatabaseLayer.Migrations.LogMigrations
{
    /// <summary>
    /// Add session_type column to device_logs table
    /// This enables filtering logs by session type (ORDER, RESULT, or UNKNOWN)
    /// </summary>
    public class Migration_20251026100000_AddSessionTypeColumn : BaseLogMigration
    {
        /// <summary>
        /// Shares version 1.5.0 with the schema creation, so it depends on device_logs already
        /// existing from that step.
        /// </summary>
        public override Version Version => new Version(1, 5, 0);

        public override string Description =>
            "Add session_type column to device_logs for ORDER/RESULT classification";

        /// <summary>
        /// The column check, conditional ALTER and guarded index make Up re-runnable without
        /// errors.
        /// </summary>
        public override void Up()
        {
            // Step 1: Check if column already exists (safe for re-runs)
            string checkColumnExists = @"SELECT COUNT(*) FROM pragma_table_info('device_logs') WHERE name='session_type';";

            using (var connection = Helpers.LogDatabase.GetSqLiteConnection())
            {
                connection.Open();
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandText = checkColumnExists;
                    int columnCount = Convert.ToInt32(cmd.ExecuteScalar());

                    // SQLite has no ADD COLUMN IF NOT EXISTS, hence the explicit check; the NOT
                    // NULL column needs the default so existing rows can be filled.
                    if (columnCount == 0)
                    {
                        // Step 2: Add session_type column if it doesn't exist
                        ExecuteSql(@"
                    ALTER TABLE device_logs
                    ADD COLUMN session_type TEXT NOT NULL DEFAULT 'UNKNOWN' COLLATE NOCASE;
                ");
                    }

                    // Step 3: Create index on session_type for faster filtering
                    ExecuteSql("CREATE INDEX IF NOT EXISTS device_logs_session_type ON device_logs(session_type);");

                    // Step 4: Classify existing logs based on message content
                    // ORDER patterns: Contains "Order request", "Requesting order", etc.
                    // RESULT patterns: Contains "Results received", "Result", etc.
                    ExecuteSql(@"
                UPDATE device_logs
                SET session_type = CASE
                    WHEN message_parts LIKE '%Order request%'
                        OR message_parts LIKE '%Requesting order%'
                        OR message_parts LIKE '%order from LIS%'
                        OR message_parts LIKE '%Sending order%' THEN 'ORDER'
                    WHEN message_parts LIKE '%Results received%'
                        OR message_parts LIKE '%Result%'
                        OR message_parts LIKE '%Saving%result%' THEN 'RESULT'
                    ELSE 'UNKNOWN'
                END
                WHERE session_type = 'UNKNOWN';
            ");
                }
            }
        }

        /// <summary>
        /// SQLite cannot drop a column here, so the table is copied, dropped, rebuilt without
        /// session_type and refilled.
        /// </summary>
        public override void Down()
        {
            // Drop the index first
            ExecuteSql("DROP INDEX IF EXISTS device_logs_session_type;");

            // Create backup table with old schema
            ExecuteSql(@"
                CREATE TABLE device_logs_backup AS SELECT
                    ID, timestamp, device_name, sample_id, session_id,
                    message_sender, message_receiver, message_parts, log_level, created_date
                FROM device_logs;
            ");

            // Drop current table
            ExecuteSql("DROP TABLE device_logs;");

            // Recreate table without session_type column
            ExecuteSql(@"
                CREATE TABLE device_logs (
                    ID INTEGER PRIMARY KEY AUTOINCREMENT,
                    timestamp DATETIME NOT NULL,
                    device_name TEXT NOT NULL COLLATE NOCASE,
                    sample_id TEXT NOT NULL DEFAULT '' COLLATE NOCASE,
                    session_id TEXT NOT NULL COLLATE NOCASE,
                    message_sender TEXT NOT NULL COLLATE NOCASE,
                    message_receiver TEXT NOT NULL COLLATE NOCASE,
                    message_parts TEXT NOT NULL,
                    log_level TEXT NOT NULL DEFAULT 'INFO' COLLATE NOCASE,
                    created_date DATETIME DEFAULT CURRENT_TIMESTAMP
                );
            ");

            // Restore data
            ExecuteSql("INSERT INTO device_logs SELECT * FROM device_logs_backup;");

            // Drop backup table
            ExecuteSql("DROP TABLE device_logs_backup;");

            // Recreate indexes for device_logs
            ExecuteSql("CREATE INDEX device_logs_timestamp ON device_logs(timestamp DESC);");
            ExecuteSql("CREATE INDEX device_logs_device_sample ON device_logs(device_name, sample_id);");
            ExecuteSql("CREATE INDEX device_logs_session ON device_logs(session_id);");
            ExecuteSql("CREATE INDEX device_logs_level ON device_logs(log_level);");
            ExecuteSql("CREATE INDEX device_logs_sender_receiver ON device_logs(message_sender, message_receiver);");
        }
    }
}
