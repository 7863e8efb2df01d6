using System.Globalization;
using System.Runtime.InteropServices;

namespace PelreTo.Services;

/// <summary>
/// Sleep settings of the machine the service runs on: Windows through powercfg (standby and
/// hibernate timeouts of the active scheme), Linux through systemd (masking the sleep targets).
/// </summary>
public static class PowerManagementService
{
    private static readonly string[] SleepTargets = ["sleep.target", "suspend.target", "hibernate.target", "hybrid-sleep.target"];

    /// <summary>
    /// Typical timeouts restored by EnableSleep on Windows, in minutes.
    /// </summary>
    private const int TypicalStandbyAcMinutes = 30;
    private const int TypicalStandbyDcMinutes = 15;
    private const int TypicalHibernateMinutes = 180;

    public sealed class PowerManagementInfo
    {
        public string Platform { get; set; } = "";
        /// <summary>True when the OS tool answered, so the values below are real.</summary>
        public bool Supported { get; set; }
        public bool SleepDisabled { get; set; }
        public int? StandbyAcMinutes { get; set; }
        public int? StandbyDcMinutes { get; set; }
        public int? HibernateAcMinutes { get; set; }
        public int? HibernateDcMinutes { get; set; }
        public string Details { get; set; } = "";
    }

    public static PowerManagementInfo GetPowerSettings()
    {
        if (OperatingSystem.IsWindows())
        {
            var (standbyAc, standbyDc) = QueryPowerCfg("STANDBYIDLE");
            var (hibernateAc, hibernateDc) = QueryPowerCfg("HIBERNATEIDLE");
            var supported = standbyAc.HasValue && hibernateAc.HasValue;
            return new PowerManagementInfo
            {
                Platform = "Windows",
                Supported = supported,
                SleepDisabled = supported && standbyAc == 0 && standbyDc == 0 && hibernateAc == 0 && hibernateDc == 0,
                StandbyAcMinutes = standbyAc,
                StandbyDcMinutes = standbyDc,
                HibernateAcMinutes = hibernateAc,
                HibernateDcMinutes = hibernateDc,
                Details = supported ? "powercfg, active power scheme (0 = never)." : "powercfg did not answer.",
            };
        }

        if (OperatingSystem.IsLinux())
        {
            // is-enabled prints one state per target (e.g. "static", "masked"), whatever its exit code.
            var (exitCode, output, error) = SystemCommand.Run("systemctl", ["is-enabled", .. SleepTargets]);
            var states = output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var supported = exitCode >= 0 && states.Length == SleepTargets.Length;
            return new PowerManagementInfo
            {
                Platform = "Linux",
                Supported = supported,
                SleepDisabled = supported && states.All(s => s == "masked"),
                Details = supported
                    ? string.Join(", ", SleepTargets.Zip(states, (target, state) => $"{target}: {state}"))
                    : $"systemctl did not answer: {error.Trim()}",
            };
        }

        return new PowerManagementInfo { Platform = RuntimeInformation.OSDescription, Details = "Not supported on this platform." };
    }

    /// <summary>Returns true only when the OS tool reports success for every change.</summary>
    public static bool DisableSleep()
    {
        if (OperatingSystem.IsWindows())
        {
            return SetPowerCfg("standby-timeout-ac", 0) & SetPowerCfg("standby-timeout-dc", 0)
                & SetPowerCfg("hibernate-timeout-ac", 0) & SetPowerCfg("hibernate-timeout-dc", 0);
        }

        return OperatingSystem.IsLinux() && SystemCommand.Run("systemctl", ["mask", .. SleepTargets]).ExitCode == 0;
    }

    public static bool EnableSleep()
    {
        if (OperatingSystem.IsWindows())
        {
            return SetPowerCfg("standby-timeout-ac", TypicalStandbyAcMinutes) & SetPowerCfg("standby-timeout-dc", TypicalStandbyDcMinutes)
                & SetPowerCfg("hibernate-timeout-ac", TypicalHibernateMinutes) & SetPowerCfg("hibernate-timeout-dc", TypicalHibernateMinutes);
        }

        return OperatingSystem.IsLinux() && SystemCommand.Run("systemctl", ["unmask", .. SleepTargets]).ExitCode == 0;
    }

    private static bool SetPowerCfg(string setting, int minutes) =>
        SystemCommand.Run("powercfg", "/change", setting, minutes.ToString(CultureInfo.InvariantCulture)).ExitCode == 0;

    /// <summary>
    /// The last two hexadecimal values of "powercfg /query" for a setting are its current AC and DC
    /// indexes, in seconds (the labels before them are localised, the values are not).
    /// </summary>
    private static (int? Ac, int? Dc) QueryPowerCfg(string setting)
    {
        var (exitCode, output, _) = SystemCommand.Run("powercfg", "/query", "SCHEME_CURRENT", "SUB_SLEEP", setting);
        var values = output.Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.Contains(": 0x", StringComparison.Ordinal))
            .Select(line => int.Parse(line[(line.LastIndexOf("0x", StringComparison.Ordinal) + 2)..], NumberStyles.HexNumber))
            .ToList();
        return exitCode != 0 || values.Count < 2 ? (null, null) : (values[^2] / 60, values[^1] / 60);
    }
}
