/*
 * Rebuilds the three log tables: device_logs and raw_logs trade their sender/receiver columns for
 * a direction plus the name of the other party, and system_logs renames message_parts to
 * message_content_json. Up handles device_logs, raw_logs and system_logs in that order, each with
 * the same steps: clear any leftover *_new table, skip the rebuild when the marker column already
 * exists, otherwise create the new table, copy rows with their IDs, drop the old table and rename
 * the new one. Index creation follows each table on both branches and uses IF NOT EXISTS, so
 * rerunning Up on a migrated database leaves the data as it is. Down rebuilds each table the same
 * way through *_old tables, mapping direction back to sender and receiver around the fixed
 * 'PelreTo' party. All SQL runs through ExecuteSql and ColumnExists from BaseLogMigration.
 */
using System;

namespace PelreTo.DatabaseLayer.Migrations.LogMigrations
{
    /// <summary>
    /// Refactor log schema to direction-based model with participant/entity context
    /// Removes message_sender/message_receiver, adds direction + participant_name/entity_name
    /// </summary>
    public class Migration_20251030000000_RefactorLogSchemaV151 : BaseLogMigration
    {
        public override Version Version => new Version(1, 5, 1);
        public override string Description => "Refactor log schema to direction-based model with participant/entity context";

        /// <summary>
        /// The three steps do not depend on each other. A database where only some tables carry the
        /// new columns gets just the missing rebuilds, and each table gets its indexes either way.
        /// </summary>
        public override void Up()
        {
            // Migrate device_logs
            MigrateDeviceLogs();

            // Migrate raw_logs
            MigrateRawLogs();

            // Migrate system_logs
            MigrateSystemLogs();
        }

        /// <summary>
        /// Rebuilds device_logs by creating device_logs_new, copying every row with its ID, and
        /// swapping the tables, because the sender and receiver columns are replaced rather than
        /// added to. A sender of 'PelreTo' marks a row as outgoing, and the other party becomes
        /// participant_name. So sender 'PelreTo' to receiver 'Analyzer' copies as 'out'/'Analyzer',
        /// and sender 'Analyzer' to 'PelreTo' copies as 'in'/'Analyzer'. COALESCE turns a NULL
        /// session_type into 'RESULT', because the new column is NOT NULL and the column default is
        /// not applied to an explicit NULL from the SELECT.
        /// </summary>
        private void MigrateDeviceLogs()
        {
            // Clears any table named device_logs_new so the CREATE TABLE below cannot fail on a
            // taken name. When direction already exists, nothing is rebuilt and this only removes
            // the stray table.
            ExecuteSql("DROP TABLE IF EXISTS device_logs_new;");

            // Check if columns already exist (partial migration or new installation)
            if (!ColumnExists("device_logs", "direction"))
            {
                // Create new table with updated schema
                ExecuteSql(@"
                    CREATE TABLE device_logs_new (
                        ID INTEGER PRIMARY KEY AUTOINCREMENT,
                        timestamp DATETIME NOT NULL,
                        device_name TEXT NOT NULL COLLATE NOCASE,
                        sample_id TEXT NOT NULL DEFAULT '' COLLATE NOCASE,
                        session_id TEXT NOT NULL COLLATE NOCASE,
                        direction TEXT NOT NULL COLLATE NOCASE,
                        participant_name TEXT NOT NULL COLLATE NOCASE,
                        message_content_json TEXT NOT NULL,
                        log_level TEXT NOT NULL DEFAULT 'INFO' COLLATE NOCASE,
                        session_type TEXT NOT NULL DEFAULT 'RESULT' COLLATE NOCASE
                    );
                ");

                // Migrate data: infer direction from message_sender/message_receiver
                ExecuteSql(@"
                    INSERT INTO device_logs_new (
                        ID, timestamp, device_name, sample_id, session_id,
                        direction, participant_name, message_content_json,
                        log_level, session_type
                    )
                    SELECT
                        ID,
                        timestamp,
                        device_name,
                        sample_id,
                        session_id,
                        CASE WHEN message_sender = 'PelreTo' THEN 'out' ELSE 'in' END as direction,
                        CASE WHEN message_sender != 'PelreTo' THEN message_sender ELSE message_receiver END as participant_name,
                        message_parts as message_content_json,
                        log_level,
                        COALESCE(session_type, 'RESULT') as session_type
                    FROM device_logs;
                ");

                // Drop old table and rename new table
                ExecuteSql("DROP TABLE device_logs;");
                // Dropping the old table also drops the indexes attached to it, which frees names
                // such as device_logs_timestamp. The IF NOT EXISTS statements below then build
                // those indexes on the renamed table rather than skipping them.
                ExecuteSql("ALTER TABLE device_logs_new RENAME TO device_logs;");
            }

            // Create indexes (IF NOT EXISTS makes these idempotent)
            ExecuteSql("CREATE INDEX IF NOT EXISTS device_logs_timestamp ON device_logs(timestamp DESC);");
            // Composite index with device_name first, so it also serves queries that filter on
            // device_name alone.
            ExecuteSql("CREATE INDEX IF NOT EXISTS device_logs_device_sample ON device_logs(device_name, sample_id);");
            ExecuteSql("CREATE INDEX IF NOT EXISTS device_logs_session ON device_logs(session_id);");
            ExecuteSql("CREATE INDEX IF NOT EXISTS device_logs_level ON device_logs(log_level);");
            // The direction and participant_name indexes cover the two columns introduced here. On
            // a database that already had direction, they are added if missing and otherwise left
            // alone.
            ExecuteSql("CREATE INDEX IF NOT EXISTS device_logs_direction ON device_logs(direction);");
            ExecuteSql("CREATE INDEX IF NOT EXISTS device_logs_participant ON device_logs(participant_name);");
            ExecuteSql("CREATE INDEX IF NOT EXISTS device_logs_session_type ON device_logs(session_type);");
        }

        /// <summary>
        /// Same rebuild as device_logs, with the other party stored in entity_name and no level or
        /// session columns. Any column of the old raw_logs that the SELECT does not name is not
        /// carried over, so Down has no protocol_type to restore and writes 'UNKNOWN' into every
        /// row.
        /// </summary>
        private void MigrateRawLogs()
        {
            // Clears a stray raw_logs_new so the CREATE TABLE below can use the name.
            ExecuteSql("DROP TABLE IF EXISTS raw_logs_new;");

            // Check if columns already exist (partial migration or new installation)
            if (!ColumnExists("raw_logs", "direction"))
            {
                // Create new table with updated schema
                ExecuteSql(@"
                    CREATE TABLE raw_logs_new (
                        ID INTEGER PRIMARY KEY AUTOINCREMENT,
                        timestamp DATETIME NOT NULL,
                        device_name TEXT NOT NULL COLLATE NOCASE,
                        connection_id TEXT NOT NULL COLLATE NOCASE,
                        direction TEXT NOT NULL COLLATE NOCASE,
                        entity_name TEXT NOT NULL COLLATE NOCASE,
                        message_content_json TEXT NOT NULL
                    );
                ");

                // Migrate data
                ExecuteSql(@"
                    INSERT INTO raw_logs_new (
                        ID, timestamp, device_name, connection_id,
                        direction, entity_name, message_content_json
                    )
                    SELECT
                        ID,
                        timestamp,
                        device_name,
                        connection_id,
                        CASE WHEN message_sender = 'PelreTo' THEN 'out' ELSE 'in' END as direction,
                        CASE WHEN message_sender != 'PelreTo' THEN message_sender ELSE message_receiver END as entity_name,
                        message_parts as message_content_json
                    FROM raw_logs;
                ");

                // Drop old table and rename new table
                ExecuteSql("DROP TABLE raw_logs;");
                // Dropping raw_logs releases its index names for the IF NOT EXISTS statements that
                // follow.
                ExecuteSql("ALTER TABLE raw_logs_new RENAME TO raw_logs;");
            }

            // Create indexes (IF NOT EXISTS makes these idempotent)
            ExecuteSql("CREATE INDEX IF NOT EXISTS raw_logs_timestamp ON raw_logs(timestamp DESC);");
            // Composite index led by device_name, so lookups by device alone can use it too.
            ExecuteSql("CREATE INDEX IF NOT EXISTS raw_logs_device_connection ON raw_logs(device_name, connection_id);");
            ExecuteSql("CREATE INDEX IF NOT EXISTS raw_logs_direction ON raw_logs(direction);");
            ExecuteSql("CREATE INDEX IF NOT EXISTS raw_logs_entity ON raw_logs(entity_name);");
        }

        /// <summary>
        /// System rows have no sender or receiver, so the rebuild only renames message_parts to
        /// message_content_json and copies the other columns as they are. The marker column is
        /// therefore message_content_json rather than direction. If it already exists, the table is
        /// kept and only the indexes are ensured.
        /// </summary>
        private void MigrateSystemLogs()
        {
            // Clears a stray system_logs_new before the CREATE TABLE below.
            ExecuteSql("DROP TABLE IF EXISTS system_logs_new;");

            // Check if columns already exist (partial migration or new installation)
            if (!ColumnExists("system_logs", "message_content_json"))
            {
                // Create new table with updated schema
                ExecuteSql(@"
                    CREATE TABLE system_logs_new (
                        ID INTEGER PRIMARY KEY AUTOINCREMENT,
                        timestamp DATETIME NOT NULL,
                        session_id TEXT NOT NULL DEFAULT '' COLLATE NOCASE,
                        component TEXT NOT NULL COLLATE NOCASE,
                        message_content_json TEXT NOT NULL,
                        log_level TEXT NOT NULL DEFAULT 'INFO' COLLATE NOCASE,
                        exception_details TEXT NOT NULL DEFAULT ''
                    );
                ");

                // Migrate data (rename message_parts to message_content_json)
                ExecuteSql(@"
                    INSERT INTO system_logs_new (
                        ID, timestamp, session_id, component,
                        message_content_json, log_level, exception_details
                    )
                    SELECT
                        ID,
                        timestamp,
                        session_id,
                        component,
                        message_parts as message_content_json,
                        log_level,
                        exception_details
                    FROM system_logs;
                ");

                // Drop old table and rename new table
                ExecuteSql("DROP TABLE system_logs;");
                // Dropping system_logs first lets the following index statements build fresh
                // indexes on the renamed table.
                ExecuteSql("ALTER TABLE system_logs_new RENAME TO system_logs;");
            }

            // Create indexes (IF NOT EXISTS makes these idempotent)
            ExecuteSql("CREATE INDEX IF NOT EXISTS system_logs_timestamp ON system_logs(timestamp DESC);");
            ExecuteSql("CREATE INDEX IF NOT EXISTS system_logs_component ON system_logs(component);");
            ExecuteSql("CREATE INDEX IF NOT EXISTS system_logs_level ON system_logs(log_level);");
            ExecuteSql("CREATE INDEX IF NOT EXISTS system_logs_session ON system_logs(session_id);");
        }

        /// <summary>
        /// Restores sender/receiver columns by mapping direction back around the fixed 'PelreTo'
        /// party. The plain CREATE INDEX statements here fail if the names already exist, so this
        /// expects the Up layout.
        /// </summary>
        public override void Down()
        {
            // Roll back device_logs to old schema
            ExecuteSql(@"
                CREATE TABLE device_logs_old (
                    ID INTEGER PRIMARY KEY AUTOINCREMENT,
                    timestamp DATETIME NOT NULL,
                    device_name TEXT NOT NULL COLLATE NOCASE,
                    sample_id TEXT NOT NULL DEFAULT '' COLLATE NOCASE,
                    session_id TEXT NOT NULL COLLATE NOCASE,
                    message_sender TEXT NOT NULL COLLATE NOCASE,
                    message_receiver TEXT NOT NULL COLLATE NOCASE,
                    message_parts TEXT NOT NULL,
                    log_level TEXT NOT NULL DEFAULT 'INFO' COLLATE NOCASE,
                    session_type TEXT NOT NULL DEFAULT 'RESULT' COLLATE NOCASE,
                    created_date DATETIME DEFAULT CURRENT_TIMESTAMP
                );
            ");

            // A row with direction 'out' becomes sender 'PelreTo' and receiver participant_name;
            // any other direction becomes the reverse. So 'out'/'Analyzer' restores as 'PelreTo'
            // to 'Analyzer'. created_date falls back to the time of rollback.
            ExecuteSql(@"
                INSERT INTO device_logs_old (
                    ID, timestamp, device_name, sample_id, session_id,
                    message_sender, message_receiver, message_parts,
                    log_level, session_type
                )
                SELECT
                    ID,
                    timestamp,
                    device_name,
                    sample_id,
                    session_id,
                    CASE WHEN direction = 'out' THEN 'PelreTo' ELSE participant_name END as message_sender,
                    CASE WHEN direction = 'out' THEN participant_name ELSE 'PelreTo' END as message_receiver,
                    message_content_json as message_parts,
                    log_level,
                    session_type
                FROM device_logs;
            ");

            // Dropping the Up-layout table also removes its direction and participant indexes, so
            // the old index names below are free and the plain CREATE INDEX statements succeed.
            ExecuteSql("DROP TABLE device_logs;");
            ExecuteSql("ALTER TABLE device_logs_old RENAME TO device_logs;");
            ExecuteSql("CREATE INDEX device_logs_timestamp ON device_logs(timestamp DESC);");
            ExecuteSql("CREATE INDEX device_logs_device_sample ON device_logs(device_name, sample_id);");
            ExecuteSql("CREATE INDEX device_logs_session ON device_logs(session_id);");
            ExecuteSql("CREATE INDEX device_logs_level ON device_logs(log_level);");
            // The composite sender/receiver index takes the place of the direction and
            // participant_name indexes of the Up layout.
            ExecuteSql("CREATE INDEX device_logs_sender_receiver ON device_logs(message_sender, message_receiver);");
            ExecuteSql("CREATE INDEX device_logs_session_type ON device_logs(session_type);");

            // Roll back raw_logs to old schema
            ExecuteSql(@"
                CREATE TABLE raw_logs_old (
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

            // Same mapping as device_logs, with entity_name as the other party: direction 'in'
            // with entity_name 'Analyzer' restores as sender 'Analyzer', receiver 'PelreTo'.
            // direction is COLLATE NOCASE in the Up layout, so a stored 'OUT' also counts as
            // outgoing here. protocol_type has no source column and is written as 'UNKNOWN' for
            // each row.
            ExecuteSql(@"
                INSERT INTO raw_logs_old (
                    ID, timestamp, device_name, connection_id,
                    message_sender, message_receiver, message_parts, protocol_type
                )
                SELECT
                    ID,
                    timestamp,
                    device_name,
                    connection_id,
                    CASE WHEN direction = 'out' THEN 'PelreTo' ELSE entity_name END as message_sender,
                    CASE WHEN direction = 'out' THEN entity_name ELSE 'PelreTo' END as message_receiver,
                    message_content_json as message_parts,
                    'UNKNOWN' as protocol_type
                FROM raw_logs;
            ");

            // Replacing raw_logs drops its direction and entity indexes, leaving the old names
            // free for the statements below.
            ExecuteSql("DROP TABLE raw_logs;");
            ExecuteSql("ALTER TABLE raw_logs_old RENAME TO raw_logs;");
            ExecuteSql("CREATE INDEX raw_logs_timestamp ON raw_logs(timestamp DESC);");
            ExecuteSql("CREATE INDEX raw_logs_device_connection ON raw_logs(device_name, connection_id);");
            ExecuteSql("CREATE INDEX raw_logs_protocol ON raw_logs(protocol_type);");
            ExecuteSql("CREATE INDEX raw_logs_sender_receiver ON raw_logs(message_sender, message_receiver);");

            // Roll back system_logs to old schema
            ExecuteSql(@"
                CREATE TABLE system_logs_old (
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

            // system_logs needs only message_content_json renamed back. created_date, which the
            // insert leaves out, gets the rollback time from its default.
            ExecuteSql(@"
                INSERT INTO system_logs_old (
                    ID, timestamp, session_id, component,
                    message_parts, log_level, exception_details
                )
                SELECT
                    ID,
                    timestamp,
                    session_id,
                    component,
                    message_content_json as message_parts,
                    log_level,
                    exception_details
                FROM system_logs;
            ");

            // As with the other tables, the drop frees the index names so the plain CREATE INDEX
            // statements do not collide.
            ExecuteSql("DROP TABLE system_logs;");
            ExecuteSql("ALTER TABLE system_logs_old RENAME TO system_logs;");
            ExecuteSql("CREATE INDEX system_logs_timestamp ON system_logs(timestamp DESC);");
            ExecuteSql("CREATE INDEX system_logs_component ON system_logs(component);");
            ExecuteSql("CREATE INDEX system_logs_level ON system_logs(log_level);");
            ExecuteSql("CREATE INDEX system_logs_session ON system_logs(session_id);");
        }
    }
}
