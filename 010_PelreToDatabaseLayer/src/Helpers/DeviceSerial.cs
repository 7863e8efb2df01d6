using DeviceId;
using System;
using System.Diagnostics;

namespace PelreTo.DatabaseLayer.Helpers
{
    public class DeviceSerial
    {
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
                if (process == null)
                    return null;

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
