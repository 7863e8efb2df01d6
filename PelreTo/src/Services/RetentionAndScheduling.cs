/*
 * Decides which backups to delete and when the daily backup and weekly restore test are due.
 * Nothing here reads the clock or keeps state, so callers pass in the current time and last-run
 * values. Both schedulers return a Decision with a reason.
 */
using PelreTo.Models;

namespace PelreTo.Services;

public static class BackupRetentionPolicy
{
    /// <summary>
    /// Candidates are all backups past the newest maxToKeep, minus the newest dailyFloor daily
    /// backups, matched by file name ignoring case.
    /// </summary>
    public static IList<BackupInfo> SelectForDeletion(IEnumerable<BackupInfo> backups, int maxToKeep, int dailyFloor = 3)
    {
        var ordered = backups.OrderByDescending(b => b.CreatedDate).ToList();
        if (ordered.Count <= maxToKeep)
            return new List<BackupInfo>();

        var protectedDaily = ordered.Where(b => b.BackupType == BackupType.Daily).Take(dailyFloor)
            .Select(b => b.FileName).ToHashSet(StringComparer.OrdinalIgnoreCase);

        return ordered.Skip(maxToKeep).Where(b => !protectedDaily.Contains(b.FileName)).ToList();
    }
}

public static class DailyBackupPolicy
{
    public static readonly TimeSpan DefaultTime = new(2, 0, 0);

    public static TimeSpan ParseTime(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return DefaultTime;
        // Empty entries are dropped, so "7::30" reads as 07:30, while "25:00" falls back to 02:00.
        var parts = value.Split(':', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 2 && int.TryParse(parts[0], out var h) && int.TryParse(parts[1], out var m)
            && h is >= 0 and < 24 && m is >= 0 and < 60)
            return new TimeSpan(h, m, 0);
        return DefaultTime;
    }

    public static Decision Evaluate(bool enabled, string configuredTime, DateTime now, DateTime? lastDaily, bool changeFlagArmed)
    {
        // The checks run in order, and the first failing check gives the reason.
        if (!enabled) return new Decision(false, "Daily backup disabled");
        if (!changeFlagArmed) return new Decision(false, "No database changes since the last backup");
        if (lastDaily.HasValue && lastDaily.Value.Date >= now.Date)
            return new Decision(false, "Daily backup already created today");
        if (now.TimeOfDay < ParseTime(configuredTime)) return new Decision(false, "Scheduled time not reached yet");
        return new Decision(true, "Due");
    }

    public static DateTime NextRun(DateTime now, string configuredTime)
    {
        var t = ParseTime(configuredTime);
        var today = now.Date + t;
        // At exactly the configured time, the next run is tomorrow.
        return now.TimeOfDay < t ? today : today.AddDays(1);
    }

    public sealed record Decision(bool ShouldRun, string Reason);
}

public static class WeeklyRestoreTestPolicy
{
    public const DayOfWeek DefaultDay = DayOfWeek.Sunday;

    /// <summary>
    /// Due once a week, on the configured day (an unknown day name means Sunday).
    /// </summary>
    public static DailyBackupPolicy.Decision Evaluate(bool enabled, string day, DateTime now, DateTime? lastRunAt)
    {
        if (!enabled) return new DailyBackupPolicy.Decision(false, "Weekly restore test disabled");
        // Numeric strings parse too: "3" means Wednesday, but "9" is undefined and falls back to
        // Sunday.
        var target = Enum.TryParse<DayOfWeek>(day, true, out var d) && Enum.IsDefined(d) ? d : DefaultDay;
        if (now.DayOfWeek != target) return new DailyBackupPolicy.Decision(false, $"Scheduled for {target}");
        // Calendar dates are compared, so a run on the same weekday a week earlier gives 7 and is
        // due again.
        if (lastRunAt.HasValue && (now.Date - lastRunAt.Value.Date).TotalDays < 7)
            return new DailyBackupPolicy.Decision(false, "Restore test already ran this week");
        return new DailyBackupPolicy.Decision(true, "Due");
    }
}
