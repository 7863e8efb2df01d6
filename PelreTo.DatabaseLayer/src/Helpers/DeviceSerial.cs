/*
 * Builds a machine fingerprint with the DeviceId library from the machine name plus an OS-specific
 * identifier, a PowerShell-reported system UUID on Windows or the machine-id file contents
 * elsewhere, and caches the result for the rest of the process.
 */
using DeviceId;
using DeviceId.Components;
using System;
using System.Diagnostics;

namespace PelreTo.DatabaseLayer.Helpers
{
    public class DeviceSerial
    {
        private static string? _deviceSerial;

        /// <summary>
        /// The machine fingerprint the licence is bound to. It uses no user-specific component, so
        /// the CLI (root) and the service (its own user) get the same value.
        /// </summary>
        public static string? GetDeviceSerial()
        {
            // Only a successful result is stored; after a failure null is returned without
            // caching, so the next call tries again.
            if (_deviceSerial != null)
                return _deviceSerial;

            try
            {
                var builder = new DeviceIdBuilder().AddMachineName();
                if (OperatingSystem.IsWindows())
                {
                    var uuid = GetUuidWithPowerShell();
                    // An empty or missing UUID is left out rather than added, so on Windows the
                    // fingerprint then rests on the machine name alone.
                    if (!string.IsNullOrEmpty(uuid))
                        builder.AddComponent("SystemUUID", new DeviceIdComponent(uuid));
                }
                else
                {
                    builder.AddComponent("MachineID", new FileContentsDeviceIdComponent(
                        new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" }, true));
                }

                _deviceSerial = builder.ToString();
                return _deviceSerial;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error getting device serial: {0}", ex.Message);
                return null;
            }
        }

        public static string? GetUuidWithPowerShell()
        {
            // Only available on Windows
            if (!OperatingSystem.IsWindows())
                return null;

            try
            {
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = "-Command (Get-CimInstance Win32_ComputerSystemProduct).UUID",
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    UseShellExecute = false
                };

                using Process? process = Process.Start(psi);
                // Process.Start can return null when no new process is started; that case yields
                // null like a failure.
                if (process == null)
                    return null;

                // ReadToEnd blocks until PowerShell closes its output; Trim drops the trailing
                // newline so the same UUID gives the same fingerprint each time.
                string uuid = process.StandardOutput.ReadToEnd().Trim();
                return uuid;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error getting UUID with PowerShell: {0}", ex.Message);
                return null;
            }
        }
    }
}
