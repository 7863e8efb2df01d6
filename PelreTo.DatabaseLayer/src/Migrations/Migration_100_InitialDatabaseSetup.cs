/*
 * Builds the core schema of the main database: Up creates nine tables in a fixed order, each
 * through CreateTableIfNotExists, so running it against a database that already has some of them
 * only adds what is missing. Index creation follows some tables and treats any failure as an index
 * that already exists. After the user_permissions table exists, two default accounts are inserted
 * through the User model, and each gets the same list of permission names. Every SQL call opens
 * its own connection through the base class helpers, so there is no shared transaction, and a
 * failure part way leaves the tables created so far in place.
 */
using Dapper;
using PelreTo.DatabaseLayer.Models;
using PelreTo.DatabaseLayer.Helpers;

namespace PelreTo.DatabaseLayer.Migrations;

/// <summary>
/// Initial database setup migration - creates all core tables
/// Database version 1.0.0 - Initial release
/// </summary>
public class Migration_100_InitialDatabaseSetup : BaseMigration
{
    /// <summary>
    /// Version 1.0.0 marks this as the first schema level; later migrations in this folder carry
    /// higher versions.
    /// </summary>
    public override Version Version => new Version(1, 0, 0);
    public override string Description => "Initial database setup - creates all core tables (analyzers, users, permissions, etc.)";

    public override void Up()
    {
        // Tables are created before the tables they reference (analyzers before supported_devices
        // and test_lists). This works because SQLite accepts a foreign key to a table that does
        // not exist yet and only checks it when rows are written.
        CreateAnalyzersTable();
        CreateTranslationTable();
        CreateSettingsTable();
        CreateSubTestsTable();
        CreateSupportedDevicesTable();
        CreateTestsDataTable();
        CreateTestListsTable();
        CreateUsersTable();
        CreateUserPermissionsTable();
    }

    /// <summary>
    /// The analyzers table links each analyzer to a supported device and a test list; deleting
    /// either parent removes its analyzers through ON DELETE CASCADE once foreign keys are
    /// enforced.
    /// </summary>
    private void CreateAnalyzersTable()
    {
        var createSql = @"CREATE TABLE 'analyzers' (
                            'ID' INTEGER NOT NULL,
                            'supported_device_id' INTEGER NOT NULL,
                            'name' TEXT NOT NULL COLLATE NOCASE,
                            'test_list_id' INTEGER NOT NULL,
                            'connection_type' TEXT NOT NULL COLLATE NOCASE,
                            'tcp_ip_type' TEXT COLLATE NOCASE,
                            'ip_address' TEXT COLLATE NOCASE,
                            'port' TEXT NOT NULL COLLATE NOCASE,
                            'active' INTEGER NOT NULL DEFAULT 1,
                            'baud_rate' TEXT COLLATE NOCASE,
                            'parity' TEXT COLLATE NOCASE,
                            'stop_bits' TEXT COLLATE NOCASE,
                            'data_bits' TEXT COLLATE NOCASE,
                            PRIMARY KEY('ID' AUTOINCREMENT),
                            FOREIGN KEY('supported_device_id') REFERENCES 'supported_devices'('ID') ON DELETE CASCADE,
                            FOREIGN KEY('test_list_id') REFERENCES 'test_lists'('ID') ON DELETE CASCADE);";

        CreateTableIfNotExists("analyzers", createSql);

        // The TableExists check guards the index step against a CREATE that silently did nothing.
        // The catch swallows every error, not only a duplicate index.
        if (TableExists("analyzers"))
        {
            try
            {
                // The unique index uses the column's NOCASE collation, so two analyzers named
                // "Hema" and "HEMA" conflict.
                ExecuteSql("CREATE UNIQUE INDEX 'analyzers_IX_analyzers' ON 'analyzers' ('name' DESC);");
            }
            catch
            {
                // Index already exists
            }
        }
    }

    /// <summary>
    /// Holds pairs of English and Arabic names; only ArabicName is unique, so one English name may
    /// map to several Arabic names.
    /// </summary>
    private void CreateTranslationTable()
    {
        var createSql = @"CREATE TABLE 'NameTranslation' (
                            'ID' INTEGER NOT NULL,
                            'EnglishName' TEXT NOT NULL COLLATE NOCASE,
                            'ArabicName' TEXT NOT NULL COLLATE NOCASE,
                            PRIMARY KEY('ID' AUTOINCREMENT),
                            UNIQUE('ArabicName'));";

        CreateTableIfNotExists("NameTranslation", createSql);

        if (TableExists("NameTranslation"))
        {
            try
            {
                // Both index statements share one try block: if the first index already exists,
                // the exception skips the second as well.
                ExecuteSql("CREATE INDEX [translation_english_name] ON [NameTranslation] ([EnglishName] DESC)");
                ExecuteSql("CREATE INDEX [translation_arabic_name] ON [NameTranslation] ([ArabicName] DESC)");
            }
            catch
            {
                // Index already exists
            }
            // This grant runs before Up reaches the users and user_permissions tables, so it only
            // covers users that existed before this migration. The default accounts get
            // NameTranslation from SetupDefaultPermissions instead.
            AddPermissionToAllUsers("NameTranslation");
        }
    }

    /// <summary>
    /// setting_name is unique, which later migrations rely on when they use INSERT OR IGNORE to add
    /// a setting only when it is missing.
    /// </summary>
    private void CreateSettingsTable()
    {
        var createSql = @"CREATE TABLE 'settings' (
                            'ID' INTEGER NOT NULL,
                            'setting_name' TEXT NOT NULL COLLATE NOCASE,
                            'setting_value' TEXT NOT NULL COLLATE NOCASE,
                            PRIMARY KEY('ID' AUTOINCREMENT),
                            UNIQUE('setting_name'))";

        CreateTableIfNotExists("settings", createSql);
    }

    /// <summary>
    /// Sub-tests belong to a row in tests_data and are removed with it by the cascade on test_id.
    /// </summary>
    private void CreateSubTestsTable()
    {
        var createSql = @"CREATE TABLE 'sub_tests' (
                            'ID' INTEGER NOT NULL,
                            'test_id' INTEGER NOT NULL,
                            'sub_test_code' TEXT NOT NULL COLLATE NOCASE,
                            'lis_sub_test_code' TEXT NOT NULL COLLATE NOCASE,
                            'precision' TEXT COLLATE NOCASE,
                            'sbuTestName' TEXT COLLATE NOCASE,
                            FOREIGN KEY('test_id') REFERENCES 'tests_data'('ID') ON DELETE CASCADE,
                            PRIMARY KEY('ID' AUTOINCREMENT));";

        CreateTableIfNotExists("sub_tests", createSql);
    }

    /// <summary>
    /// ID here is a plain INTEGER PRIMARY KEY without AUTOINCREMENT, unlike the other tables. Both
    /// name and class must be unique.
    /// </summary>
    private void CreateSupportedDevicesTable()
    {
        var createSql = @"CREATE TABLE 'supported_devices' (
                            'ID' integer NOT NULL,
                            'name' varchar(250) NOT NULL COLLATE NOCASE,
                            'class' varchar(250) NOT NULL COLLATE NOCASE,
                            PRIMARY KEY('ID'),
                            UNIQUE('name'),
                            UNIQUE('class'));";

        CreateTableIfNotExists("supported_devices", createSql);
    }

    /// <summary>
    /// Each test row ties a device and a test list to an LIS id and code; the send and recive
    /// columns are integer flags.
    /// </summary>
    private void CreateTestsDataTable()
    {
        var createSql = @"CREATE TABLE 'tests_data' (
                            'ID' INTEGER NOT NULL,
                            'device_id' INTEGER NOT NULL,
                            'lis_test_id' TEXT NOT NULL COLLATE NOCASE,
                            'test_list_id' INTEGER NOT NULL,
                            'name' TEXT NOT NULL COLLATE NOCASE,
                            'code' TEXT NOT NULL COLLATE NOCASE,
                            'priority' TEXT NOT NULL COLLATE NOCASE,
                            'sample_type' TEXT COLLATE NOCASE,
                            'send' INTEGER NOT NULL,
                            'recive' INTEGER NOT NULL,
                            'precision' TEXT COLLATE NOCASE,
                            FOREIGN KEY('device_id') REFERENCES 'supported_devices'('ID') ON DELETE CASCADE,
                            FOREIGN KEY('test_list_id') REFERENCES 'test_lists'('ID') ON DELETE CASCADE,
                            PRIMARY KEY('ID' AUTOINCREMENT));";

        CreateTableIfNotExists("tests_data", createSql);

        // As with the translation indexes, an error on the first CREATE INDEX skips the remaining
        // ones in this block.
        if (TableExists("tests_data"))
        {
            try
            {
                ExecuteSql("CREATE INDEX [tests_data_IX_tests_data] ON [tests_data] ([device_id] DESC)");
                ExecuteSql("CREATE INDEX [tests_data_IX_tests_data_2] ON [tests_data] ([code] DESC)");
                // This composite index covers lookups that filter by device, then test list, then
                // code.
                ExecuteSql("CREATE INDEX [tests_data_IX_tests_data_3] ON [tests_data] ([device_id] DESC, [test_list_id] DESC, [code] DESC)");
            }
            catch
            {
                // Indexes already exist
            }
        }
    }

    /// <summary>
    /// Test list names are unique across all devices, not only within one device.
    /// </summary>
    private void CreateTestListsTable()
    {
        var createSql = @"CREATE TABLE 'test_lists' (
                            'ID' INTEGER NOT NULL,
                            'name' TEXT NOT NULL COLLATE NOCASE,
                            'device_id' INTEGER NOT NULL,
                            FOREIGN KEY('device_id') REFERENCES 'supported_devices'('ID') ON DELETE CASCADE,
                            UNIQUE('name'),
                            PRIMARY KEY('ID' AUTOINCREMENT));";

        CreateTableIfNotExists("test_lists", createSql);
    }

    /// <summary>
    /// Both name and user_name are unique and NOCASE, so "Admin" and "admin" cannot exist together.
    /// </summary>
    private void CreateUsersTable()
    {
        var createSql = @"CREATE TABLE 'users' (
                            'ID' INTEGER NOT NULL,
                            'name' TEXT NOT NULL COLLATE NOCASE,
                            'user_name' TEXT NOT NULL COLLATE NOCASE,
                            'password' TEXT NOT NULL COLLATE NOCASE,
                            'active' INTEGER NOT NULL,
                            PRIMARY KEY('ID' AUTOINCREMENT),
                            UNIQUE('name'),
                            UNIQUE('user_name'));";

        CreateTableIfNotExists("users", createSql);
    }

    /// <summary>
    /// The composite primary key stops a user from holding the same permission twice, so a repeated
    /// grant has to be checked first, as AddPermissionToAllUsers does.
    /// </summary>
    private void CreateUserPermissionsTable()
    {
        var createSql = @"CREATE TABLE 'user_permissions' (
                            'user_id' INTEGER NOT NULL,
                            'permission' TEXT NOT NULL COLLATE NOCASE,
                            FOREIGN KEY('user_id') REFERENCES 'users'('ID') ON DELETE CASCADE,
                            PRIMARY KEY('user_id','permission'));";

        CreateTableIfNotExists("user_permissions", createSql);

        // Insert default users and permissions
        if (TableExists("users") && TableExists("user_permissions"))
        {
            // Any exception here is swallowed. If CreateDefaultUsers fails,
            // SetupDefaultPermissions is skipped too, and the migration still counts as having
            // run.
            try
            {
                CreateDefaultUsers();
                SetupDefaultPermissions();
            }
            catch
            {
                // Users already exist
            }
        }
    }

    /// <summary>
    /// Each account is looked up by user_name before it is inserted, so a repeated run adds no
    /// duplicates. Because the column is NOCASE, an existing "admin" also counts as Admin.
    /// </summary>
    private void CreateDefaultUsers()
    {
        // Admin user
        var adminCount = ExecuteScalar<int>("SELECT COUNT(*) FROM users WHERE user_name = 'Admin'");
        if (adminCount == 0)
        {
            // The password is hashed with PasswordHash.CreateHash before SaveUser stores it, so
            // the users table never holds the plain text.
            var admin = new Models.User
            {
                Name = "PelreTo Admin",
                UserName = "Admin",
                Password = PasswordHash.CreateHash("<DEFAULT_ADMIN_PASSWORD>"),
                Active = true
            };
            Models.User.SaveUser(admin);
        }

        // Regular user
        var userCount = ExecuteScalar<int>("SELECT COUNT(*) FROM users WHERE user_name = 'user'");
        if (userCount == 0)
        {
            var user = new Models.User
            {
                Name = "PelreTo User",
                UserName = "user",
                Password = PasswordHash.CreateHash("123456"),
                Active = true
            };
            Models.User.SaveUser(user);
        }
    }

    /// <summary>
    /// Both default accounts receive the same 17 permission names. A missing account is skipped,
    /// not treated as an error.
    /// </summary>
    private static void SetupDefaultPermissions()
    {
        var adminUser = Models.User.GetUserByUserName("Admin");
        if (adminUser != null)
        {
            var adminPermissions = new List<UserPermission>
            {
                new() { UserID = adminUser.ID, Permission = "FileExit" },
                new() { UserID = adminUser.ID, Permission = "FileLogout" },
                new() { UserID = adminUser.ID, Permission = "SettingsConnectionLis" },
                new() { UserID = adminUser.ID, Permission = "SettingsConnectionsResult" },
                new() { UserID = adminUser.ID, Permission = "SettingsDeviceTestLists" },
                new() { UserID = adminUser.ID, Permission = "SettingsTestsData" },
                new() { UserID = adminUser.ID, Permission = "SettingsAnalyzers" },
                new() { UserID = adminUser.ID, Permission = "MonitorDevices" },
                new() { UserID = adminUser.ID, Permission = "SecurityUsers" },
                new() { UserID = adminUser.ID, Permission = "SecurityUserPermissions" },
                new() { UserID = adminUser.ID, Permission = "UpdateLicense" },
                new() { UserID = adminUser.ID, Permission = "ExtraOptions" },
                new() { UserID = adminUser.ID, Permission = "RestoreDatabase" },
                new() { UserID = adminUser.ID, Permission = "NameTranslation" },
                new() { UserID = adminUser.ID, Permission = "BackupDatabase" },
                new() { UserID = adminUser.ID, Permission = "BackupManager" },
                new() { UserID = adminUser.ID, Permission = "OpenLog" }
            };
            // Permissions are written through the UserPermission model rather than raw SQL, using
            // the ID that GetUserByUserName read back after the insert.
            UserPermission.UpdateUserPermissions(adminUser.ID, adminPermissions);
        }

        var regularUser = Models.User.GetUserByUserName("user");
        if (regularUser != null)
        {
            var userPermissions = new List<UserPermission>
            {
                new() { UserID = regularUser.ID, Permission = "FileExit" },
                new() { UserID = regularUser.ID, Permission = "FileLogout" },
                new() { UserID = regularUser.ID, Permission = "SettingsConnectionLis" },
                new() { UserID = regularUser.ID, Permission = "SettingsConnectionsResult" },
                new() { UserID = regularUser.ID, Permission = "SettingsDeviceTestLists" },
                new() { UserID = regularUser.ID, Permission = "SettingsTestsData" },
                new() { UserID = regularUser.ID, Permission = "SettingsAnalyzers" },
                new() { UserID = regularUser.ID, Permission = "MonitorDevices" },
                new() { UserID = regularUser.ID, Permission = "SecurityUsers" },
                new() { UserID = regularUser.ID, Permission = "SecurityUserPermissions" },
                new() { UserID = regularUser.ID, Permission = "UpdateLicense" },
                new() { UserID = regularUser.ID, Permission = "ExtraOptions" },
                new() { UserID = regularUser.ID, Permission = "RestoreDatabase" },
                new() { UserID = regularUser.ID, Permission = "NameTranslation" },
                new() { UserID = regularUser.ID, Permission = "BackupDatabase" },
                new() { UserID = regularUser.ID, Permission = "BackupManager" },
                new() { UserID = regularUser.ID, Permission = "OpenLog" }
            };
            // The regular account is handled the same way as Admin, so a change to either list has
            // to be made in both places to keep the accounts equal.
            UserPermission.UpdateUserPermissions(regularUser.ID, userPermissions);
        }
    }
}
