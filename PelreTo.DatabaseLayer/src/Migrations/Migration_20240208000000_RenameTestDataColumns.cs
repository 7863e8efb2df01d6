using System;using PelreTo.DatabaseLayer.Migrations;

namespace PelreTo.DatabaseLayer.Migrations;

/// <summary>
/// Replaces send/recive with SendToDevice/ReceiveFromDevice by copying values and rebuilding
/// tests_data, keeping row IDs.
/// </summary>
public class Migration_20240208000000_RenameTestDataColumns : BaseMigration
{
    public override Version Version => new Version(1, 5, 0);

    public override string Description =>
        "Rename send/recive columns to SendToDevice/ReceiveFromDevice (consistent naming) in tests_data table";

    public override void Up()
    {
        // Check if the OLD columns exist (to handle existing databases)
        bool sendExists = ColumnExists("tests_data", "send");
        // Both old names are checked separately so a database holding only one of them still gets
        // that one copied.
        bool reciveExists = ColumnExists("tests_data", "recive");

        // With neither old column present there is nothing to copy, and the rebuild below would
        // select columns that may not exist.
        if (!sendExists && !reciveExists)
        {
            // New databases already have new names, skip migration
            return;
        }

        // SQLite doesn't support RENAME COLUMN directly in older versions
        // So we do the classic: add new columns → copy data → drop old columns

        // STEP 1: Check which new columns already exist (idempotent)
        bool sendToDeviceExists = ColumnExists("tests_data", "SendToDevice");
        // The new columns may already exist from an earlier partial run, so ADD COLUMN is skipped
        // for them to avoid a duplicate-column error.
        bool receiveFromDeviceExists = ColumnExists("tests_data", "ReceiveFromDevice");

        // STEP 2: Add new columns if they don't exist
        if (!sendToDeviceExists)
        {
            // NOT NULL needs a DEFAULT here, because ALTER TABLE ADD COLUMN must fill every
            // existing row.
            ExecuteSql( @"
                    ALTER TABLE tests_data
                    ADD COLUMN SendToDevice INTEGER NOT NULL DEFAULT 0
                ");
        }

        if (!receiveFromDeviceExists)
        {
            ExecuteSql( @"
                    ALTER TABLE tests_data
                    ADD COLUMN ReceiveFromDevice INTEGER NOT NULL DEFAULT 0
                ");
        }

        // STEP 3: Copy data from old columns to new columns
        if (sendExists)
        {
            // Copies every row's old flag over the default 0 written by ADD COLUMN.
            ExecuteSql( @"
                    UPDATE tests_data
                    SET SendToDevice = send
                ");
        }

        // If only one old column existed, the other new column is still added above with its
        // default, so the rebuild's SELECT of SendToDevice and ReceiveFromDevice finds both.
        if (reciveExists)
        {
            ExecuteSql( @"
                    UPDATE tests_data
                    SET ReceiveFromDevice = recive
                ");
        }

        // STEP 3 NOTES:
        // - We need to recreate the table because SQLite doesn't support DROP COLUMN in older versions
        // - The sub_tests table has a FK constraint to tests_data that will CASCADE delete
        // - We must backup sub_tests data BEFORE dropping tests_data

        ExecuteSql( @"
                -- STEP 3A: Backup sub_tests data BEFORE dropping tests_data
                CREATE TEMPORARY TABLE sub_tests_backup AS
                SELECT * FROM sub_tests;

                -- STEP 3B: Create new table without the old send/recive columns
                CREATE TABLE tests_data_new (
                    ID INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                    device_id INTEGER NOT NULL,
                    lis_test_id TEXT NOT NULL COLLATE NOCASE,
                    test_list_id INTEGER NOT NULL,
                    name TEXT NOT NULL COLLATE NOCASE,
                    code TEXT NOT NULL COLLATE NOCASE,
                    priority TEXT NOT NULL COLLATE NOCASE,
                    sample_type TEXT COLLATE NOCASE,
                    SendToDevice INTEGER NOT NULL,
                    ReceiveFromDevice INTEGER NOT NULL,
                    precision TEXT COLLATE NOCASE,
                    FOREIGN KEY(device_id) REFERENCES supported_devices(ID) ON DELETE CASCADE,
                    FOREIGN KEY(test_list_id) REFERENCES test_lists(ID) ON DELETE CASCADE
                );

                -- STEP 3C: Copy all data to new table
                INSERT INTO tests_data_new
                    (ID, device_id, lis_test_id, test_list_id, name, code, priority,
                     sample_type, SendToDevice, ReceiveFromDevice, precision)
                SELECT
                    ID, device_id, lis_test_id, test_list_id, name, code, priority,
                    sample_type, SendToDevice, ReceiveFromDevice, precision
                FROM tests_data;

                -- STEP 3D: Drop old table (this will CASCADE delete sub_tests due to FK)
                DROP TABLE tests_data;

                -- STEP 3E: Rename new table to original name
                ALTER TABLE tests_data_new RENAME TO tests_data;

                -- STEP 3F: Recreate indexes
                CREATE INDEX tests_data_IX_tests_data ON tests_data (device_id DESC);
                CREATE INDEX tests_data_IX_tests_data_2 ON tests_data (code DESC);
                CREATE INDEX tests_data_IX_tests_data_3 ON tests_data (device_id DESC, test_list_id DESC, code DESC);

                -- STEP 3G: Restore sub_tests data from backup
                INSERT INTO sub_tests (ID, test_id, sub_test_code, lis_sub_test_code, precision, sbuTestName)
                SELECT ID, test_id, sub_test_code, lis_sub_test_code, precision, sbuTestName
                FROM sub_tests_backup;

                -- STEP 3H: Clean up temporary backup table
                DROP TABLE sub_tests_backup;
            ");
    }
}
