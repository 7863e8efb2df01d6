using PelreTo.Facades;
using PelreTo.Facades.Implementations;

namespace PelreTo.Tests.SystemTools;

public class PowerTests
{
    /// <summary>
    /// On Linux, sleep is disabled by masking the systemd sleep targets. systemctl changes the unit
    /// files even with no systemd running as PID 1; where systemctl is missing, every call reports
    /// failure. The host's setting is put back at the end.
    /// </summary>
    [Fact]
    public void SleepSettingsFollowWhatTheOsToolReports()
    {
        ISystemToolsFacade tools = new SystemToolsFacade();
        var before = tools.GetPowerSettings();
        Assert.Equal("Linux", before.Platform);
        try
        {
            var disabled = tools.DisableSleep();
            Assert.Equal(before.Supported, disabled);
            Assert.Equal(disabled, tools.GetPowerSettings().SleepDisabled);

            Assert.Equal(disabled, tools.EnableSleep());
            var after = tools.GetPowerSettings();
            Assert.False(after.SleepDisabled);
            Assert.Equal(before.Supported, after.Details.Contains("sleep.target: "));
        }
        finally
        {
            if (before.SleepDisabled) tools.DisableSleep();
        }
    }
}
