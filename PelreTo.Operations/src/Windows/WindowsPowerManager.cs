using PelreTo.Services;

namespace PelreTo.Operations.Windows;

/// <summary>
/// Windows power management through the core's PowerManagementService (powercfg on the active
/// power scheme), so the setting outlasts the CLI process: sleep is prevented by setting the
/// standby and hibernate timeouts to never.
/// </summary>
public sealed class WindowsPowerManager : IPowerManager
{
    public bool PreventSleep() => PowerManagementService.DisableSleep();

    public bool AllowSleep() => PowerManagementService.EnableSleep();

    public PowerStatusInfo GetStatus()
    {
        var settings = PowerManagementService.GetPowerSettings();
        if (!settings.Supported)
            return new PowerStatusInfo(false, "Unable to check power status");
        return new PowerStatusInfo(settings.SleepDisabled, settings.SleepDisabled ? "Sleep is inhibited" : "Sleep is allowed");
    }
}
