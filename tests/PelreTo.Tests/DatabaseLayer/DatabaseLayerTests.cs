/*
 * Checks the database layer on fresh data directories. A new database is created and migrated,
 * with its seeded user, permissions and settings. Passwords are checked against the stored hash, a
 * setting makes a round trip, and a licence record is stored and read back.
 */
using Dapper;
using PelreTo.DatabaseLayer.Helpers;
using PelreTo.DatabaseLayer.Models;
using PelreTo.DatabaseLayer.Services;

namespace PelreTo.Tests.DatabaseLayer;

public class DatabaseLayerTests
{
    [Fact]
    public void NewDatabasesAreCreatedAndMigrated()
    {
        var dir = TestEnv.FreshDataDir();
        // CheckMigration reports NEW before any migration and NONE once both the main and log
        // runners have run.
        Assert.Equal("NEW", Migration.CheckMigration(TestEnv.AppVersion));

        Migration.DoMigrations(TestEnv.AppVersion);
        var logs = LogMigrationRunner.RunMigrations(TestEnv.AppVersion);

        Assert.True(logs.Success, logs.Message);
        // The log runner executes nine migrations on a new database, and the migrations table then
        // holds 28 rows.
        Assert.Equal(9, logs.ExecutedMigrations.Count);
        Assert.Equal("NONE", Migration.CheckMigration(TestEnv.AppVersion));
        Assert.True(File.Exists(Path.Combine(dir, "PelreTo", "database.db")));
        using var conn = Database.GetSqLiteConnection();
        conn.Open();
        Assert.Equal(28, conn.ExecuteScalar<int>("SELECT COUNT(*) FROM migrations"));
        // The seeded account "user" is active and holds the CliAccess permission.
        var user = User.GetUserByUserName("user");
        Assert.True(user.Active);
        Assert.Contains(UserPermission.GetPermissionByUserID(user.ID), p => p.Permission == "CliAccess");
        Assert.Equal("Local", Setting.GetSettingsByName("LisTestSearchMode").Value);
    }

    [Fact]
    public void UserLoginChecksThePasswordHash()
    {
        TestEnv.FreshDatabase();
        var user = User.GetUserByUserName("user");

        // CheckUserLogin takes the plain password and the stored hash.
        Assert.True(User.CheckUserLogin("123456", user.Password));
        Assert.False(User.CheckUserLogin("654321", user.Password));
    }

    [Fact]
    public void SettingsAndLicenceRecordRoundTrip()
    {
        var dir = TestEnv.FreshDatabase();
        // On a fresh database, a setting fetched by a new name can be filled in and saved.
        var setting = Setting.GetSettingsByName("TestRoundTrip");
        setting.Value = "42";
        Setting.SaveSettings(setting);
        Assert.Equal("42", Setting.GetSettingsByName("TestRoundTrip").Value);

        Assert.Equal(LicenseProblemType.NoLicense, License.CheckLicense().ProblemType);

        License.SaveLicenseInfo(new License
        {
            ServerID = "server-1",
            LicenseKey = "KEY-123",
            ExpirationDate = new DateOnly(2030, 1, 1),
        });

        // The stored setting must not contain the key as plain text, and license.key must appear
        // in the data directory. GetLicenseInfo still returns the key and the expiry date.
        var stored = Setting.GetSettingsByName("LicenseInfo").Value;
        Assert.DoesNotContain("KEY-123", stored);
        Assert.True(File.Exists(Path.Combine(dir, "PelreTo", "license.key")));
        var read = License.GetLicenseInfo();
        Assert.Equal("KEY-123", read!.LicenseKey);
        Assert.Equal(new DateOnly(2030, 1, 1), read.ExpirationDate);
        // The record is bound to another machine, so the check still refuses.
        Assert.Equal(LicenseProblemType.ServerKeyMismatch, License.CheckLicense().ProblemType);
    }
}
