/*
 * Rebuilds the three log tables from scratch. Up drops device_logs, raw_logs and system_logs, then
 * creates each table followed by its indexes, and Down drops the same three tables. Any log rows
 * present before Up are lost, since no data is copied across. Every TEXT column except
 * message_parts and exception_details uses COLLATE NOCASE, so equality tests and the indexes on
 * those columns ignore letter case; for example, 'info' matches 'INFO'.
 */
namespace PelreTo.DatabaseLayer.Migrations.LogMigrations
{
    /// <summary>
    /// Create unified log database schema
    /// Drops existing device_logs, raw_logs and system_logs tables and recreates them with new schema
    /// Adds session_id, sender/receiver to device_logs
    /// Adds message_sender/receiver to raw_logs
    /// Creates new system_logs table
    /// </summary>
    public class Migration_20251013100000_CreateLogDatabaseV150 : BaseLogMigration
    {
        /// <summary>
        /// Both this migration and the one adding session_type report 1.5.0, so the version number
        /// alone does not tell them apart.
        /// </summary>
        public override Version Version => new Version(1, 5, 0);

        public override string Description =>
            "Create unified log database v1.5.0 (device_logs, raw_logs, system_logs)";

        /// <summary>
        /// Dropping first lets the plain CREATE TABLE and CREATE INDEX statements, which have no IF
        /// NOT EXISTS, succeed on a database that already has these tables. SQLite drops a table's
        /// indexes with it, so the index names are free again.
        /// </summary>
        public override void Up()
        {
            // Drop existing tables (they will be recreated with new schema)
            ExecuteSql("DROP TABLE IF EXISTS device_logs;");
            ExecuteSql("DROP TABLE IF EXISTS raw_logs;");
            ExecuteSql("DROP TABLE IF EXISTS system_logs;");

            // Create device_logs table with enhanced schema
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

            // Create indexes for device_logs
            ExecuteSql("CREATE INDEX device_logs_timestamp ON device_logs(timestamp DESC);");
            // Column order matters: this index serves filters on device_name alone or on
            // device_name plus sample_id, but not on sample_id alone.
            ExecuteSql("CREATE INDEX device_logs_device_sample ON device_logs(device_name, sample_id);");
            ExecuteSql("CREATE INDEX device_logs_session ON device_logs(session_id);");
            ExecuteSql("CREATE INDEX device_logs_level ON device_logs(log_level);");
            // Serves lookups by sender, or by sender and receiver together, in that order.
            ExecuteSql("CREATE INDEX device_logs_sender_receiver ON device_logs(message_sender, message_receiver);");

            // Create raw_logs table with enhanced schema
            ExecuteSql(@"
                CREATE TABLE raw_logs (
                    ID INTEGER PRIMARY KEY AUTOINCREMENT,
                    timestamp DATETIME NOT NULL,
                    device_name TEXT NOT NULL COLLATE NOCASE,
                    connection_id TEXT NOT NULL COLLATE NOCASE,
                    message_sender TEXT NOT NULL COLLATE NOCASE,
                    message_receiver TEXT NOT NULL COLLATE NOCASE,
                    message_parts TEXT NOT NULL,
                    protocol_type TEXT NOT NULL DEFAULT 'UNKNOWN' COLLATE NOCASE,
                    created_date DATETIME DEFAULT CURRENT_TIMESTAMP
                );
            ");

            // Create indexes for raw_logs
            ExecuteSql("CREATE INDEX raw_logs_timestamp ON raw_logs(timestamp DESC);");
            // Same leftmost-column rule as the device_logs composite index: device_name first,
            // then connection_id.
            ExecuteSql("CREATE INDEX raw_logs_device_connection ON raw_logs(device_name, connection_id);");
            ExecuteSql("CREATE INDEX raw_logs_protocol ON raw_logs(protocol_type);");
            ExecuteSql("CREATE INDEX raw_logs_sender_receiver ON raw_logs(message_sender, message_receiver);");

            // Create system_logs table
            ExecuteSql(@"
                CREATE TABLE system_logs (
                    ID INTEGER PRIMARY KEY AUTOINCREMENT,
                    timestamp DATETIME NOT NULL,
                    session_id TEXT NOT NULL DEFAULT '' COLLATE NOCASE,
                    component TEXT NOT NULL COLLATE NOCASE,
                    message_parts TEXT NOT NULL,
                    log_level TEXT NOT NULL DEFAULT 'INFO' COLLATE NOCASE,
                    exception_details TEXT NOT NULL DEFAULT '',
                    created_date DATETIME DEFAULT CURRENT_TIMESTAMP
                );
            ");

            // Create indexes for system_logs
            ExecuteSql("CREATE INDEX system_logs_timestamp ON system_logs(timestamp DESC);");
            // component has no default, so every insert must supply it, whereas session_id falls
            // back to an empty string.
            ExecuteSql("CREATE INDEX system_logs_component ON system_logs(component);");
            ExecuteSql("CREATE INDEX system_logs_level ON system_logs(log_level);");
            ExecuteSql("CREATE INDEX system_logs_session ON system_logs(session_id);");
        }

        /// <summary>
        /// Removes all three tables and their rows without recreating any earlier schema, leaving
        /// no log tables behind.
        /// </summary>
        public override void Down()
        {
            ExecuteSql("DROP TABLE IF EXISTS device_logs;");
            ExecuteSql("DROP TABLE IF EXISTS raw_logs;");
            ExecuteSql("DROP TABLE IF EXISTS system_logs;");
        }
    }
}
