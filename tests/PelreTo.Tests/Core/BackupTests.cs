/*
 * Exercises the backup facade and the two scheduling policies against a fresh database. The first
 * test stores a setting, takes a manual backup, changes the setting, restores, and checks that the
 * old value is back. It then lowers the maximum backup count to one to check rotation, including a
 * restore made at that limit. The second test probes the daily and weekly policies either side of
 * their configured time, and after a recent previous run.
 */
using PelreTo.DatabaseLayer.Models;
using PelreTo.Facades.Implementations;
using PelreTo.Models;
using PelreTo.Services;

namespace PelreTo.Tests.Core;

public class BackupTests
{
    [Fact]
    public void ManualBackupIsListedRestoredAndRotated()
    {
        TestEnv.FreshDatabase();
        var backups = new BackupFacade();
        backups.InitializeBackupSettings();
        TestEnv.SetSetting("Marker", "before");

        var created = backups.CreateBackup(BackupType.Manual, "first");
        Assert.True(created.Success, created.ErrorMessage);
        Assert.EndsWith(".zip", created.BackupPath);
        // The archive must have a sibling file at its own path plus .meta, and the listing must
        // report the type and note that were passed to CreateBackup.
        Assert.True(File.Exists(created.BackupPath + ".meta"));
        var listed = Assert.Single(backups.GetAvailableBackups());
        Assert.True(listed.IsValid);
        Assert.Equal(BackupType.Manual, listed.BackupType);
        Assert.Equal("first", listed.Note);

        TestEnv.SetSetting("Marker", "after");
        Thread.Sleep(1100); // backup names carry the time to the second
        var restored = backups.RestoreFromBackup(created.BackupPath);
        Assert.True(restored.Success, restored.ErrorMessage);
        Assert.Equal("before", Setting.GetSettingsByName("Marker").Value);
        // A restore adds a backup of type Restore to the list, so the list holds more than the one
        // manual backup from here on.
        Assert.Contains(backups.GetAvailableBackups(), b => b.BackupType == BackupType.Restore);
        Assert.True(backups.RunRestoreTest().Success);

        // With the limit at one, creating another backup must leave only the new archive, so the
        // older manual and Restore backups are rotated away.
        TestEnv.SetSetting("BackupMaxCount", "1");
        Thread.Sleep(1100);
        var newest = backups.CreateBackup(BackupType.Manual);
        Assert.True(newest.Success, newest.ErrorMessage);
        Assert.Equal(newest.BackupPath, Assert.Single(backups.GetAvailableBackups()).FilePath);

        // The snapshot taken before a restore rotates the only backup away; the restore still runs.
        Thread.Sleep(1100);
        var restoredAtLimit = backups.RestoreFromBackup(newest.BackupPath);
        Assert.True(restoredAtLimit.Success, restoredAtLimit.ErrorMessage);
    }

    [Fact]
    public void DailyAndWeeklyPoliciesDecideOnBothSidesOfTheirTime()
    {
        var sunday = new DateTime(2026, 3, 1, 1, 59, 0);
        // The clock reads 01:59, a minute before 02:00, so there is no run. At 02:00 with no
        // previous run it runs. With a previous run at 00:59 the same day, it does not.
        Assert.False(DailyBackupPolicy.Evaluate(true, "02:00", sunday, null, true).ShouldRun);
        Assert.True(DailyBackupPolicy.Evaluate(true, "02:00", sunday.AddMinutes(1), null, true).ShouldRun);
        Assert.False(DailyBackupPolicy.Evaluate(true, "02:00", sunday.AddMinutes(1), sunday.AddHours(-1), true).ShouldRun);

        // 1 March 2026 is a Sunday, and a last run seven days earlier allows a run. Monday is the
        // wrong day. Three hours after a run on the same Sunday is refused. The lowercase "monday"
        // still matches on a Monday, and a disabled policy does not run.
        Assert.True(WeeklyRestoreTestPolicy.Evaluate(true, "Sunday", sunday, sunday.AddDays(-7)).ShouldRun);
        Assert.False(WeeklyRestoreTestPolicy.Evaluate(true, "Sunday", sunday.AddDays(1), null).ShouldRun);
        Assert.False(WeeklyRestoreTestPolicy.Evaluate(true, "Sunday", sunday.AddHours(3), sunday).ShouldRun);
        Assert.True(WeeklyRestoreTestPolicy.Evaluate(true, "monday", sunday.AddDays(1), null).ShouldRun);
        Assert.False(WeeklyRestoreTestPolicy.Evaluate(false, "Sunday", sunday, null).ShouldRun);
    }
}
