/*
 * Fills a staging database with linked sample data: devices, a test list per device, one analyzer
 * per connection kind (TCP/IP, serial, file monitor), per-list tests, name translations and two
 * LIS settings, then a license and an encrypted setting. Child rows find their parents by name
 * through subqueries, so the statements must run in this order. INSERT OR IGNORE skips a row only
 * if it would break a constraint on the table. The tests_data and settings inserts also check NOT
 * EXISTS, so those rows are not doubled on a second run.
 */
using Dapper;
using PelreTo.DatabaseLayer.Helpers;
using PelreTo.DatabaseLayer.Models;

namespace PelreTo.DatabaseLayer.Migrations;

public class Migration_20260705210000_SeedStagingEnvironmentData : BaseMigration
{
    public override Version Version => new Version(2, 0, 0);
    public override string Description => "Seed test data for staging environment";

    public override void Up()
    {
        // The comparison ignores case, so 'Staging' or 'STAGING' proceed. An unset variable gives
        // null, string.Equals returns false, and the method exits with nothing written.
        if (!string.Equals(Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT"), "Staging", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The raw SQL statements below run on this one connection; the model calls near the end
        // are not given it.
        using (var connection = Database.GetSqLiteConnection())
        {
            connection.Open();

            // class stores a type name in 'Namespace.Type, Assembly' form next to each display
            // name.
            connection.Execute(@"INSERT OR IGNORE INTO supported_devices (name, class) VALUES
    ('Sysmex XN-350', 'PelreTo.Evaluators.ASTM.SysmexXN350, PelreTo'),
    ('Roche Cobas 6000', 'PelreTo.Evaluators.ASTM.Cobas6000, PelreTo'),
    ('Mindray BS-600M', 'PelreTo.Evaluators.ASTM.BS600M, PelreTo')");

            // If no device has this name, the SELECT yields no row and no test list is inserted,
            // rather than one with a missing device_id.
            connection.Execute(@"INSERT OR IGNORE INTO test_lists (name, device_id)
SELECT 'Hematology Routine', ID FROM supported_devices WHERE name = 'Sysmex XN-350'");

            connection.Execute(@"INSERT OR IGNORE INTO test_lists (name, device_id)
SELECT 'Chemistry Panel', ID FROM supported_devices WHERE name = 'Roche Cobas 6000'");

            connection.Execute(@"INSERT OR IGNORE INTO test_lists (name, device_id)
SELECT 'Routine Panel', ID FROM supported_devices WHERE name = 'Mindray BS-600M'");

            // The scalar subquery for test_list_id yields NULL when the list is missing. Columns a
            // TCP/IP analyzer does not use, such as the serial settings and folders, are set to
            // empty strings rather than left NULL.
            connection.Execute(@"INSERT OR IGNORE INTO analyzers (
    supported_device_id, name, test_list_id, connection_type, tcp_ip_type,
    ip_address, port, active, baud_rate, parity, stop_bits, data_bits,
    ResultFolder, OrderFolder, QueryFolder, OrderFileName, OrderFileExtension,
    VerboseLogging, use_test_environment
)
SELECT
    sd.ID, 'Lab Hematology Analyzer',
    (SELECT ID FROM test_lists WHERE name = 'Hematology Routine'),
    'TCP/IP', 'Client', '192.168.1.10', '5000',
    1, '', '', '', '',
    '', '', '', '', '',
    0, 0
FROM supported_devices sd WHERE sd.name = 'Sysmex XN-350'");

            // For the serial analyzer the port column holds the COM port name, and baud rate,
            // parity, stop bits and data bits are filled in as text.
            connection.Execute(@"INSERT OR IGNORE INTO analyzers (
    supported_device_id, name, test_list_id, connection_type, tcp_ip_type,
    ip_address, port, active, baud_rate, parity, stop_bits, data_bits,
    ResultFolder, OrderFolder, QueryFolder, OrderFileName, OrderFileExtension,
    VerboseLogging, use_test_environment
)
SELECT
    sd.ID, 'Chemistry Workstation',
    (SELECT ID FROM test_lists WHERE name = 'Chemistry Panel'),
    'Serial', '', '', 'COM1',
    1, '9600', 'None', '1', '8',
    '', '', '', '', '',
    0, 0
FROM supported_devices sd WHERE sd.name = 'Roche Cobas 6000'");

            // The file-monitor analyzer leaves the network and serial fields empty and instead
            // sets the result, order and query folders plus the order file name and extension. The
            // verbatim string keeps the backslashes literal.
            connection.Execute(@"INSERT OR IGNORE INTO analyzers (
    supported_device_id, name, test_list_id, connection_type, tcp_ip_type,
    ip_address, port, active, baud_rate, parity, stop_bits, data_bits,
    ResultFolder, OrderFolder, QueryFolder, OrderFileName, OrderFileExtension,
    VerboseLogging, use_test_environment
)
SELECT
    sd.ID, 'Backup File Monitor',
    (SELECT ID FROM test_lists WHERE name = 'Routine Panel'),
    'FileMonitor', '', '', '',
    1, '', '', '', '',
    'C:\LabShare\Results', 'C:\LabShare\Orders', 'C:\LabShare\Query',
    'orders', 'csv',
    0, 0
FROM supported_devices sd WHERE sd.name = 'Mindray BS-600M'");

            // The CROSS JOIN with both name filters gives one row per matching device and list
            // pair, which is a single row when each name is unique. NOT EXISTS on device, list and
            // code stops a repeat run from adding a second CBC row. precision is stored as text
            // ('0') and round_up as 0.
            connection.Execute(@"INSERT INTO tests_data (device_id, lis_test_id, test_list_id, name, code, priority, sample_type, SendToDevice, ReceiveFromDevice, precision, round_up)
SELECT sd.ID, 'LIS001', tl.ID, 'Complete Blood Count', 'CBC', 'Routine', 'Whole Blood', 1, 1, '0', 0
FROM supported_devices sd CROSS JOIN test_lists tl
WHERE sd.name = 'Sysmex XN-350' AND tl.name = 'Hematology Routine'
  AND NOT EXISTS (SELECT 1 FROM tests_data td WHERE td.device_id = sd.ID AND td.test_list_id = tl.ID AND td.code = 'CBC')");

            connection.Execute(@"INSERT INTO tests_data (device_id, lis_test_id, test_list_id, name, code, priority, sample_type, SendToDevice, ReceiveFromDevice, precision, round_up)
SELECT sd.ID, 'LIS002', tl.ID, 'Hemoglobin', 'HGB', 'Routine', 'Whole Blood', 1, 1, '1', 0
FROM supported_devices sd CROSS JOIN test_lists tl
WHERE sd.name = 'Sysmex XN-350' AND tl.name = 'Hematology Routine'
  AND NOT EXISTS (SELECT 1 FROM tests_data td WHERE td.device_id = sd.ID AND td.test_list_id = tl.ID AND td.code = 'HGB')");

            connection.Execute(@"INSERT INTO tests_data (device_id, lis_test_id, test_list_id, name, code, priority, sample_type, SendToDevice, ReceiveFromDevice, precision, round_up)
SELECT sd.ID, 'LIS003', tl.ID, 'White Blood Cell Count', 'WBC', 'Routine', 'Whole Blood', 1, 1, '1', 0
FROM supported_devices sd CROSS JOIN test_lists tl
WHERE sd.name = 'Sysmex XN-350' AND tl.name = 'Hematology Routine'
  AND NOT EXISTS (SELECT 1 FROM tests_data td WHERE td.device_id = sd.ID AND td.test_list_id = tl.ID AND td.code = 'WBC')");

            connection.Execute(@"INSERT INTO tests_data (device_id, lis_test_id, test_list_id, name, code, priority, sample_type, SendToDevice, ReceiveFromDevice, precision, round_up)
SELECT sd.ID, 'LIS004', tl.ID, 'Platelet Count', 'PLT', 'Stat', 'Whole Blood', 1, 1, '0', 0
FROM supported_devices sd CROSS JOIN test_lists tl
WHERE sd.name = 'Sysmex XN-350' AND tl.name = 'Hematology Routine'
  AND NOT EXISTS (SELECT 1 FROM tests_data td WHERE td.device_id = sd.ID AND td.test_list_id = tl.ID AND td.code = 'PLT')");

            // The chemistry tests switch to the chemistry device and list, use sample type Serum,
            // and set precision '2' for glucose.
            connection.Execute(@"INSERT INTO tests_data (device_id, lis_test_id, test_list_id, name, code, priority, sample_type, SendToDevice, ReceiveFromDevice, precision, round_up)
SELECT sd.ID, 'LIS005', tl.ID, 'Glucose', 'GLU', 'Routine', 'Serum', 1, 1, '2', 0
FROM supported_devices sd CROSS JOIN test_lists tl
WHERE sd.name = 'Roche Cobas 6000' AND tl.name = 'Chemistry Panel'
  AND NOT EXISTS (SELECT 1 FROM tests_data td WHERE td.device_id = sd.ID AND td.test_list_id = tl.ID AND td.code = 'GLU')");

            connection.Execute(@"INSERT INTO tests_data (device_id, lis_test_id, test_list_id, name, code, priority, sample_type, SendToDevice, ReceiveFromDevice, precision, round_up)
SELECT sd.ID, 'LIS006', tl.ID, 'Alanine Aminotransferase', 'ALT', 'Routine', 'Serum', 1, 1, '1', 0
FROM supported_devices sd CROSS JOIN test_lists tl
WHERE sd.name = 'Roche Cobas 6000' AND tl.name = 'Chemistry Panel'
  AND NOT EXISTS (SELECT 1 FROM tests_data td WHERE td.device_id = sd.ID AND td.test_list_id = tl.ID AND td.code = 'ALT')");

            connection.Execute(@"INSERT INTO tests_data (device_id, lis_test_id, test_list_id, name, code, priority, sample_type, SendToDevice, ReceiveFromDevice, precision, round_up)
SELECT sd.ID, 'LIS007', tl.ID, 'Creatinine', 'CRE', 'Routine', 'Serum', 1, 1, '2', 0
FROM supported_devices sd CROSS JOIN test_lists tl
WHERE sd.name = 'Roche Cobas 6000' AND tl.name = 'Chemistry Panel'
  AND NOT EXISTS (SELECT 1 FROM tests_data td WHERE td.device_id = sd.ID AND td.test_list_id = tl.ID AND td.code = 'CRE')");

            connection.Execute(@"INSERT INTO tests_data (device_id, lis_test_id, test_list_id, name, code, priority, sample_type, SendToDevice, ReceiveFromDevice, precision, round_up)
SELECT sd.ID, 'LIS008', tl.ID, 'Total Bilirubin', 'BIL', 'Routine', 'Serum', 1, 1, '2', 0
FROM supported_devices sd CROSS JOIN test_lists tl
WHERE sd.name = 'Roche Cobas 6000' AND tl.name = 'Chemistry Panel'
  AND NOT EXISTS (SELECT 1 FROM tests_data td WHERE td.device_id = sd.ID AND td.test_list_id = tl.ID AND td.code = 'BIL')");

            // Each pair maps an English name to its Arabic form; duplicates are skipped only if
            // the table has a unique constraint.
            connection.Execute(@"INSERT OR IGNORE INTO NameTranslation (EnglishName, ArabicName) VALUES
    ('John', 'جون'),
    ('Ahmad', 'أحمد'),
    ('Mary', 'ماري')");

            // The NOT EXISTS guard keeps any existing LisDriver value even if setting_name has no
            // unique constraint, so a staging run never overwrites it.
            connection.Execute(@"INSERT OR IGNORE INTO settings (setting_name, setting_value)
SELECT 'LisDriver', 'Http'
WHERE NOT EXISTS (SELECT 1 FROM settings WHERE setting_name = 'LisDriver')");

            connection.Execute(@"INSERT OR IGNORE INTO settings (setting_name, setting_value)
SELECT 'LisBaseUrl', 'http://lis.local/api'
WHERE NOT EXISTS (SELECT 1 FROM settings WHERE setting_name = 'LisBaseUrl')");

            // The license is written only when a device serial is found and at least one supported
            // device exists. Otherwise this block is skipped, and the setting below is still
            // saved.
            var serial = DeviceSerial.GetDeviceSerial();
            if (!string.IsNullOrEmpty(serial))
            {
                var allDevices = SupportedDevice.GetAllDevices();
                if (allDevices.Count > 0)
                {
                    // Every device in the returned list is copied into the license with Count 10,
                    // and the expiry is set ten years from the current local time.
                    License.SaveLicenseInfo(new License
                    {
                        ServerID = serial,
                        LicenseKey = "STAGING_ENV_LICENSE",
                        ExpirationDate = DateOnly.FromDateTime(DateTime.Now.AddYears(10)),
                        MinimumAllowedVersion = "0.0.0",
                        Devices = allDevices.Select(d => new SupportedDevice
                        {
                            ID = d.ID,
                            Name = d.Name,
                            Class = d.Class,
                            Count = 10
                        }).ToList()
                    });
                    License.SaveLicenseProblemState(null);
                }
            }

            // Saved whether or not a license was written; the stored value is the output of
            // Encrypter.EncryptString, not the plain text.
            Setting.SaveSettings(new Setting
            {
                Name = "StagingEnvironment",
                Value = Encrypter.EncryptString("SECRET_KEY_HERE!", "staging")
            });
        }
    }
}
