/*
 * Inserts sample rows into device_logs, raw_logs and system_logs, but only when
 * ASPNETCORE_ENVIRONMENT equals 'Staging' in any letter case; otherwise Up returns before touching
 * the database. Every insert is an INSERT ... SELECT guarded by WHERE NOT EXISTS on a few
 * identifying columns, so running Up again adds no duplicates. The rows use the direction,
 * participant_name, entity_name and message_content_json columns, so they need the direction-based
 * log layout to be in place. Device, raw and system rows are written in that order, and each
 * statement stands alone.
 */
using System;

namespace PelreTo.DatabaseLayer.Migrations.LogMigrations
{
    /// <summary>
    /// Injects test log data into the staging environment databases.
    /// Only runs when ASPNETCORE_ENVIRONMENT=Staging.
    /// </summary>
    public class Migration_20260705210001_SeedStagingEnvironmentLogs : BaseLogMigration
    {
        public override Version Version => new Version(2, 0, 0);

        public override string Description => "Seed test log data for staging environment";

        public override void Up()
        {
            // GetEnvironmentVariable returns null when the variable is not set, and string.Equals
            // with a null argument returns false, so an unset variable skips the seeding.
            var env = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");

            // OrdinalIgnoreCase makes 'staging' and 'STAGING' match as well, while values such as
            // 'Staging2' or ' Staging' do not.
            if (!string.Equals(env, "Staging", StringComparison.OrdinalIgnoreCase))
            {
                // Nothing has been written yet, so returning here leaves every table as it was.
                return;
            }

            // device_logs
            ExecuteSql(@"INSERT INTO device_logs (timestamp, device_name, sample_id, session_id, direction, participant_name, message_content_json, log_level, session_type)
SELECT '2026-06-04 09:15:22', 'Lab Hematology Analyzer', 'S001234', 'sess-20260604-001', 'in', 'Analyzer', 'H|@1234|||', 'INFO', 'RESULT'
WHERE NOT EXISTS (SELECT 1 FROM device_logs WHERE timestamp = '2026-06-04 09:15:22' AND device_name = 'Lab Hematology Analyzer' AND sample_id = 'S001234')");
            // Device rows count as duplicates only when timestamp, device_name and sample_id all
            // match. This row shares device and sample S001234 with the previous one but has a
            // later timestamp, so both are inserted.
            ExecuteSql(@"INSERT INTO device_logs (timestamp, device_name, sample_id, session_id, direction, participant_name, message_content_json, log_level, session_type)
SELECT '2026-06-04 09:16:01', 'Lab Hematology Analyzer', 'S001234', 'sess-20260604-001', 'out', 'Analyzer', 'Q|1|^SAMPLE', 'INFO', 'RESULT'
WHERE NOT EXISTS (SELECT 1 FROM device_logs WHERE timestamp = '2026-06-04 09:16:01' AND device_name = 'Lab Hematology Analyzer' AND sample_id = 'S001234')");
            ExecuteSql(@"INSERT INTO device_logs (timestamp, device_name, sample_id, session_id, direction, participant_name, message_content_json, log_level, session_type)
SELECT '2026-06-04 09:17:48', 'Chemistry Workstation', 'S001235', 'sess-20260604-002', 'in', 'Analyzer', 'R|1|^SAMPLE|GLU^180^mg/dL', 'INFO', 'RESULT'
WHERE NOT EXISTS (SELECT 1 FROM device_logs WHERE timestamp = '2026-06-04 09:17:48' AND device_name = 'Chemistry Workstation' AND sample_id = 'S001235')");
            // Each sample id belongs to one session id in these rows, so sample S001236 groups
            // this row and the next under one session.
            ExecuteSql(@"INSERT INTO device_logs (timestamp, device_name, sample_id, session_id, direction, participant_name, message_content_json, log_level, session_type)
SELECT '2026-06-04 09:21:33', 'Chemistry Workstation', 'S001236', 'sess-20260604-003', 'in', 'Analyzer', 'R|1|^SAMPLE|ALT^45^U/L', 'INFO', 'RESULT'
WHERE NOT EXISTS (SELECT 1 FROM device_logs WHERE timestamp = '2026-06-04 09:21:33' AND device_name = 'Chemistry Workstation' AND sample_id = 'S001236')");
            // An outgoing row whose participant_name is 'PelreTo' itself, at level WARN. The
            // duplicate check still tells it apart from the 09:21:33 row by timestamp.
            ExecuteSql(@"INSERT INTO device_logs (timestamp, device_name, sample_id, session_id, direction, participant_name, message_content_json, log_level, session_type)
SELECT '2026-06-04 09:22:10', 'Chemistry Workstation', 'S001236', 'sess-20260604-003', 'out', 'PelreTo', 'ENQ|Retry=2|Delay=5000', 'WARN', 'RESULT'
WHERE NOT EXISTS (SELECT 1 FROM device_logs WHERE timestamp = '2026-06-04 09:22:10' AND device_name = 'Chemistry Workstation' AND sample_id = 'S001236')");
            // session_type is given explicitly as 'ERROR' instead of the column default 'RESULT',
            // and the level is 'ERROR' too.
            ExecuteSql(@"INSERT INTO device_logs (timestamp, device_name, sample_id, session_id, direction, participant_name, message_content_json, log_level, session_type)
SELECT '2026-06-04 09:23:45', 'Lab Hematology Analyzer', 'S001237', 'sess-20260604-004', 'in', 'Analyzer', 'NAK|Connection timed out after 30000ms', 'ERROR', 'ERROR'
WHERE NOT EXISTS (SELECT 1 FROM device_logs WHERE timestamp = '2026-06-04 09:23:45' AND device_name = 'Lab Hematology Analyzer' AND sample_id = 'S001237')");
            ExecuteSql(@"INSERT INTO device_logs (timestamp, device_name, sample_id, session_id, direction, participant_name, message_content_json, log_level, session_type)
SELECT '2026-06-04 09:25:12', 'Chemistry Workstation', 'S001238', 'sess-20260604-005', 'in', 'Analyzer', 'R|1|^SAMPLE|CRE^0.9^mg/dL|BUN^18^mg/dL', 'INFO', 'RESULT'
WHERE NOT EXISTS (SELECT 1 FROM device_logs WHERE timestamp = '2026-06-04 09:25:12' AND device_name = 'Chemistry Workstation' AND sample_id = 'S001238')");

            // raw_logs
            ExecuteSql(@"INSERT INTO raw_logs (timestamp, device_name, connection_id, direction, entity_name, message_content_json)
SELECT '2026-06-04 09:15:22', 'Lab Hematology Analyzer', 'conn-tcp-001', 'in', 'Analyzer', '5C 01 48 7C ...'
WHERE NOT EXISTS (SELECT 1 FROM raw_logs WHERE timestamp = '2026-06-04 09:15:22' AND connection_id = 'conn-tcp-001')");
            // Raw rows are matched only on timestamp and connection_id, so two frames on one
            // connection need different timestamps for both to be kept. This one is one second
            // after the 09:15:22 frame.
            ExecuteSql(@"INSERT INTO raw_logs (timestamp, device_name, connection_id, direction, entity_name, message_content_json)
SELECT '2026-06-04 09:15:23', 'Lab Hematology Analyzer', 'conn-tcp-001', 'out', 'Analyzer', '06 02 51 31 ...'
WHERE NOT EXISTS (SELECT 1 FROM raw_logs WHERE timestamp = '2026-06-04 09:15:23' AND connection_id = 'conn-tcp-001')");
            ExecuteSql(@"INSERT INTO raw_logs (timestamp, device_name, connection_id, direction, entity_name, message_content_json)
SELECT '2026-06-04 09:17:48', 'Chemistry Workstation', 'conn-serial-001', 'in', 'Analyzer', '1H|@1234|||'
WHERE NOT EXISTS (SELECT 1 FROM raw_logs WHERE timestamp = '2026-06-04 09:17:48' AND connection_id = 'conn-serial-001')");
            // Shares connection_id with the 09:17:48 row, so its timestamp alone separates the two
            // in the duplicate check.
            ExecuteSql(@"INSERT INTO raw_logs (timestamp, device_name, connection_id, direction, entity_name, message_content_json)
SELECT '2026-06-04 09:30:00', 'Chemistry Workstation', 'conn-serial-001', 'in', 'Analyzer', '0B 4D 53 48 7C 7E 5E ... 1C 0D'
WHERE NOT EXISTS (SELECT 1 FROM raw_logs WHERE timestamp = '2026-06-04 09:30:00' AND connection_id = 'conn-serial-001')");
            // The payload text is stored as given; nothing here parses it or checks that it is a
            // real frame.
            ExecuteSql(@"INSERT INTO raw_logs (timestamp, device_name, connection_id, direction, entity_name, message_content_json)
SELECT '2026-06-04 09:33:22', 'Lab Hematology Analyzer', 'conn-tcp-001', 'in', 'Analyzer', 'INVALID FRAME: 5C 01 48 XX XX (checksum mismatch)'
WHERE NOT EXISTS (SELECT 1 FROM raw_logs WHERE timestamp = '2026-06-04 09:33:22' AND connection_id = 'conn-tcp-001')");

            // system_logs
            ExecuteSql(@"INSERT INTO system_logs (timestamp, session_id, component, message_content_json, log_level, exception_details)
SELECT '2026-06-04 09:00:00', 'startup', 'WebApi', 'Application started on http://localhost:2020', 'INFO', ''
WHERE NOT EXISTS (SELECT 1 FROM system_logs WHERE timestamp = '2026-06-04 09:00:00' AND component = 'WebApi')");
            // System rows are matched on timestamp and component, so two entries from one
            // component in the same second would count as one.
            ExecuteSql(@"INSERT INTO system_logs (timestamp, session_id, component, message_content_json, log_level, exception_details)
SELECT '2026-06-04 09:00:02', 'startup', 'DeviceRuntime', 'Loaded 3 analyzer(s) from database', 'INFO', ''
WHERE NOT EXISTS (SELECT 1 FROM system_logs WHERE timestamp = '2026-06-04 09:00:02' AND component = 'DeviceRuntime')");
            ExecuteSql(@"INSERT INTO system_logs (timestamp, session_id, component, message_content_json, log_level, exception_details)
SELECT '2026-06-04 09:00:05', 'startup', 'LIS', 'LIS driver initialized: Http', 'INFO', ''
WHERE NOT EXISTS (SELECT 1 FROM system_logs WHERE timestamp = '2026-06-04 09:00:05' AND component = 'LIS')");
            // Its session_id equals that of the first device_logs row, so a query on session_id
            // finds entries in both tables.
            ExecuteSql(@"INSERT INTO system_logs (timestamp, session_id, component, message_content_json, log_level, exception_details)
SELECT '2026-06-04 09:14:55', 'sess-20260604-001', 'DeviceRuntime', 'Established TCP connection to 192.168.1.10:5000', 'INFO', ''
WHERE NOT EXISTS (SELECT 1 FROM system_logs WHERE timestamp = '2026-06-04 09:14:55' AND component = 'DeviceRuntime')");
            // session_id is written as '', the column default, because the column list names it
            // and so a value must be supplied.
            ExecuteSql(@"INSERT INTO system_logs (timestamp, session_id, component, message_content_json, log_level, exception_details)
SELECT '2026-06-04 10:00:00', '', 'WebApi', 'Available disk space on logs partition is below 500 MB (current: 312 MB)', 'WARN', ''
WHERE NOT EXISTS (SELECT 1 FROM system_logs WHERE timestamp = '2026-06-04 10:00:00' AND component = 'WebApi')");
            // The exception text spans several lines. The verbatim C# string and the SQL literal
            // both keep the line breaks, so they are stored in exception_details.
            ExecuteSql(@"INSERT INTO system_logs (timestamp, session_id, component, message_content_json, log_level, exception_details)
SELECT '2026-06-04 10:05:30', 'sess-20260604-006', 'DeviceRuntime', 'Failed to initialize device session for Lab Hematology Analyzer', 'ERROR',
       'System.IO.IOException: Unable to connect to 192.168.1.10:5000
at PelreTo.ApplicationServices.DeviceSession.EstablishConnection(String host, Int32 port) in /src/Services/DeviceSession.cs:42
at PelreTo.ApplicationServices.DeviceRuntimeService.StartSessionAsync(String deviceName) in /src/Services/DeviceRuntimeService.cs:158'
WHERE NOT EXISTS (SELECT 1 FROM system_logs WHERE timestamp = '2026-06-04 10:05:30' AND component = 'DeviceRuntime')");
        }
    }
}
