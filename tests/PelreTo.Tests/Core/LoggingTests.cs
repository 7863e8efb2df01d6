/*
 * Checks the logging facade and the log maintenance classes against a fresh database.
 * PreparedLogging rebuilds the database and readies the facade, and Flush drains the two
 * background writers. Each test therefore writes, flushes, then reads back through the filtered
 * and paged queries. The tests cover the minimum-level filter, collapsing of repeated connection
 * errors, device and raw logs with session summaries, and age-based cleanup run under a
 * non-Gregorian culture.
 */
using System.Globalization;
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.Facades.Implementations;
using PelreTo.Models;
using PelreTo.Models.Extensions;
using PelreTo.Models.Logging;
using PelreTo.Services;
using PelreTo.Utilities;

namespace PelreTo.Tests.Core;

public class LoggingTests
{
    private static LoggingFacade PreparedLogging()
    {
        TestEnv.FreshDatabase();
        var logging = new LoggingFacade();
        // The first test relies on the level loaded here keeping WARN and dropping INFO.
        logging.PrepareLogging();
        logging.ReloadMinimumLogLevel();
        return logging;
    }

    private static void Flush()
    {
        // Writes are queued, so queries only see them after both writers report flushed within ten
        // seconds; a false return fails the test.
        Assert.True(AuxLogWriter.Flush(TimeSpan.FromSeconds(10)));
        Assert.True(RawLogWriter.Flush(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public void SystemMessagesAtTheMinimumLevelAreStoredAsReadableText()
    {
        using var logging = PreparedLogging();

        logging.LogSystem(LogComponent.BACKUP, "Disk almost full", "S-1", LogLevel.WARN);
        logging.LogSystem(LogComponent.BACKUP, "Routine check", "S-1", LogLevel.INFO);
        Flush();

        // Only the WARN entry of session S-1 is stored, because the INFO entry is below the
        // minimum level.
        var log = Assert.Single(logging.GetSystemLogs(new LogFilter { SessionId = "S-1" }));
        Assert.Equal("BACKUP", log.Component);
        Assert.Equal("WARN", log.LogLevel);
        Assert.Equal("Disk almost full", log.GetFormattedMessage(FormatStyle.Plain));
        Assert.Equal("Disk almost full", log.GetTextContent());
    }

    [Fact]
    public void RepeatedConnectionErrorsAreWrittenOnce()
    {
        using var logging = PreparedLogging();

        // Three identical errors in one session must leave a single stored row.
        for (var i = 0; i < 3; i++)
            logging.LogSystem(LogComponent.CONNECTION, "Connection refused by 127.0.0.1:1", "S-conn", LogLevel.ERROR);
        Flush();

        Assert.Equal(1, logging.GetSystemLogsCount(new LogFilter { SessionId = "S-conn" }));
    }

    [Fact]
    public void DeviceAndRawMessagesAreFoundByThePagedQueriesAndGroupedBySession()
    {
        using var logging = PreparedLogging();
        // The parts come from LogMessage.FromProtocol on an ASTM text and are passed to the log
        // service as JSON.
        var parts = System.Text.Json.JsonSerializer.Serialize(LogMessage.FromProtocol("ASTM", "\x02" + "1H|\\^&\r").Parts);

        DatabaseLogService.LogDeviceMessage("Analyzer-1", "SAMPLE-7", "SESSION-7", "in", "Analyzer-1", parts, sessionType: "ORDER");
        DatabaseLogService.LogDeviceMessage("Analyzer-1", "SAMPLE-7", "SESSION-7", "out", "LIS", parts);
        DatabaseLogService.LogRawMessage("Analyzer-1", "CONN-7", "in", "Analyzer-1", parts);
        Flush();

        var filter = new LogFilter { DeviceName = "Analyzer-1" };
        // Two device rows match Analyzer-1. A page size of 1 at page 2 returns one row, and the
        // count query counts both.
        var deviceLogs = logging.GetDeviceLogs(filter, pageSize: 1, pageNumber: 2);
        Assert.Single(deviceLogs);
        Assert.Equal(2, logging.GetDeviceLogsCount(filter));
        // The second row was logged without a sessionType, yet both rows read back ORDER; they
        // share SESSION-7.
        Assert.All(logging.GetDeviceLogs(filter), l => Assert.Equal("ORDER", l.SessionType));
        // In Plain style, control characters are shown by name and the text ends with a newline.
        Assert.Equal("<STX>1H|\\^&<CR>\n", deviceLogs[0].GetFormattedMessage(FormatStyle.Plain));

        // Raw messages have their own query, which returns the single raw row with its connection
        // ID.
        var raw = Assert.Single(logging.GetRawLogs(filter));
        Assert.Equal("CONN-7", raw.ConnectionId);

        // Both device rows share SESSION-7, so they group into one summary.
        var summary = Assert.Single(logging.GetDeviceLogSessionSummaries(filter));
        Assert.Equal("SESSION-7", summary.SessionId);
        Assert.Equal("ORDER", summary.SessionType);
        Assert.Equal(1, logging.GetDeviceLogSessionSummariesCount(filter));
    }

    [Fact]
    public void CleanupDeletesOnlyRowsOlderThanTheKeptHoursAndReportsTheRun()
    {
        using var logging = PreparedLogging();
        // The rows are 48, 30 and 1 hours old. Keeping 24 hours, the 48- and 30-hour rows are due
        // for deletion.
        DeviceLog Row(int hoursAgo) => new()
        {
            Timestamp = DateTime.Now.AddHours(-hoursAgo), DeviceName = "Analyzer-2", SampleId = "", SessionId = $"S{hoursAgo}",
            Direction = "in", ParticipantName = "Analyzer-2", MessageContentJson = "[]", LogLevel = "INFO", SessionType = "RESULT"
        };
        DeviceLog.SaveDeviceLogsBatch([Row(48), Row(30), Row(1)]);

        // A host whose calendar is not the Gregorian one counts the same hours.
        var culture = CultureInfo.CurrentCulture;
        // th-TH uses the Thai Buddhist calendar by default, so its years differ from Gregorian
        // ones; the preview must still count 2.
        CultureInfo.CurrentCulture = new CultureInfo("th-TH");
        try
        {
            var preview = LogDatabaseCleaner.PreviewManualCleanup(24, ["device"]);
            Assert.Equal(2, preview.Device);
            Assert.Equal(0, preview.Raw);

            // TryStart returns true when the cleanup starts in the background. The test then waits
            // up to 30 s for IsRunning to clear.
            Assert.True(LogMaintenanceRunner.TryStart("manual-cleanup", () => LogDatabaseCleaner.RunManualCleanup(24, ["device"])));
            Assert.True(SpinWait.SpinUntil(() => !LogMaintenanceRunner.IsRunning, TimeSpan.FromSeconds(30)));
        }
        finally
        {
            // Restored in finally so a failed assertion does not leave the culture changed on this
            // thread.
            CultureInfo.CurrentCulture = culture;
        }

        Assert.Null(LogMaintenanceRunner.LastError);
        Assert.Equal("manual-cleanup", LogMaintenanceRunner.LastKind);
        Assert.Equal(2, LogMaintenanceRunner.LastResult.DeviceDeleted);
        Assert.Equal("S1", Assert.Single(logging.GetDeviceLogs(new LogFilter { DeviceName = "Analyzer-2" })).SessionId);

        // A forced cleanup afterwards finds nothing more to delete. The maintenance info then
        // shows a last run, with a next run after it.
        var cleaned = new LogCleaner().ForceCleanup();
        Assert.Equal(0, cleaned.TotalDeleted);
        var info = LogCleaner.GetMaintenanceInfo();
        Assert.NotNull(info.LastRunAt);
        Assert.True(info.NextRunAt > info.LastRunAt);
    }
}
