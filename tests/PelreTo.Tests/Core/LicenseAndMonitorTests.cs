/*
 * Checks two unrelated paths. Local licence validation on a fresh database must report the
 * no-licence case, with the same message pair that LicenseErrorMessages gives for it. The monitor
 * facade must deliver logged messages through its batch event in logging order, keeping their
 * type.
 */
using PelreTo.Enums.UI;
using PelreTo.Facades.Implementations;
using PelreTo.Helpers;
using PelreTo.Models.Monitoring;
using PelreTo.Services;

namespace PelreTo.Tests.Core;

public class LicenseAndMonitorTests
{
    [Fact]
    public void LocalValidationOnAFreshDatabaseReportsNoLicence()
    {
        TestEnv.FreshDatabase();

        var result = LicenseValidationService.PerformLocalValidation();

        Assert.False(result.Valid);
        Assert.Equal(LicenseErrorType.NoLicense, result.ErrorType);
        Assert.False(result.HasStoredKey);
        Assert.Null(result.LicenseInfo);
        var (message, messageEn) = LicenseErrorMessages.GetMessages(LicenseErrorType.NoLicense);
        Assert.Equal(message, result.Message);
        Assert.Equal(messageEn, result.MessageEn);
    }

    [Fact]
    public void MonitorMessagesArriveBatched()
    {
        using var monitor = new MonitorFacade();
        var received = new List<MonitorMessage>();
        // The handler may run on another thread, so the list is locked here and in the polling
        // below. Only Monitor-1 messages are kept.
        monitor.OnMonitorMessageBatch += (_, e) => { lock (received) received.AddRange(e.Messages.Where(m => m.DeviceName == "Monitor-1")); };

        monitor.LogInfo("Monitor-1", "connected", "S-9");
        monitor.LogError("Monitor-1", "checksum error", "S-9");
        monitor.LogLIS("Monitor-1", "order sent", "S-9");

        // Delivery is asynchronous, so the test polls for up to five seconds until all three
        // messages have arrived.
        Assert.True(SpinWait.SpinUntil(() => { lock (received) return received.Count == 3; }, TimeSpan.FromSeconds(5)));
        Assert.Equal(["connected", "checksum error", "order sent"], received.Select(m => m.Message));
        Assert.Equal(MonitorMessageType.ERROR, received[1].Type);
    }
}
