using System.Diagnostics;
using System.ServiceProcess;
using PelreTo.Services;

namespace PelreTo.Operations.Windows;

/// <summary>
/// Windows implementation of IServiceController: the Service Control Manager through
/// System.ServiceProcess, and sc.exe to create, delete and configure services.
/// </summary>
public sealed class WindowsServiceController : IServiceController
{
    private const string DefaultServiceName = "PelreTo";
    private static readonly TimeSpan WaitTimeout = TimeSpan.FromSeconds(30);

    public bool Start(string? serviceName = null) => Control(serviceName, sc =>
    {
        if (sc.Status == ServiceControllerStatus.Running) return;
        sc.Start();
        sc.WaitForStatus(ServiceControllerStatus.Running, WaitTimeout);
    });

    public bool Stop(string? serviceName = null) => Control(serviceName, sc =>
    {
        if (sc.Status == ServiceControllerStatus.Stopped) return;
        sc.Stop();
        sc.WaitForStatus(ServiceControllerStatus.Stopped, WaitTimeout);
    });

    public bool Restart(string? serviceName = null) => Stop(serviceName) && Start(serviceName);

    /// <summary>
    /// Status is the ServiceControllerStatus name ("Running", "Stopped", ...) or "NotFound" when
    /// no such service exists.
    /// </summary>
    public ServiceStatusInfo GetStatus(string? serviceName = null)
    {
        var name = serviceName ?? DefaultServiceName;
        string status;
        try
        {
            using var sc = new ServiceController(name);
            status = sc.Status.ToString();
        }
        catch (InvalidOperationException)
        {
            return new ServiceStatusInfo(name, "NotFound", 0, "");
        }
        catch
        {
            return new ServiceStatusInfo(name, "Error", 0, "");
        }

        // "sc queryex" prints the process id as "PID                : 1234".
        var pid = 0;
        var (_, output, _) = RunSc("queryex", name);
        foreach (var line in output.Split('\n'))
        {
            var parts = line.Split(':', 2);
            if (parts.Length == 2 && parts[0].Trim() == "PID" && int.TryParse(parts[1].Trim(), out var p))
                pid = p;
        }

        var startTime = "";
        if (pid > 0)
        {
            try { startTime = Process.GetProcessById(pid).StartTime.ToString("yyyy-MM-dd HH:mm:ss"); }
            catch { }
        }
        return new ServiceStatusInfo(name, status, pid, startTime);
    }

    public bool CreateService(string exePath, string serviceName, string displayName, string startType) =>
        RunSc("create", serviceName, "binPath=", $"\"{exePath}\"", "DisplayName=", displayName, "start=", startType).ExitCode == 0;

    public bool DeleteService(string serviceName)
    {
        Stop(serviceName);
        var (exitCode, _, _) = RunSc("delete", serviceName);
        // 1060: the service does not exist, so there is nothing left to delete.
        return exitCode is 0 or 1060;
    }

    /// <summary>
    /// Restarts the service after 1 minute on each of its first three failures; the failure
    /// count resets after a day.
    /// </summary>
    public bool ConfigureFailureRecovery(string serviceName) =>
        RunSc("failure", serviceName, "reset=", "86400", "actions=", "restart/60000/restart/60000/restart/60000").ExitCode == 0;

    private static bool Control(string? serviceName, Action<ServiceController> action)
    {
        try
        {
            using var sc = new ServiceController(serviceName ?? DefaultServiceName);
            action(sc);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static (int ExitCode, string Output, string Error) RunSc(params string[] args) => SystemCommand.Run("sc.exe", args);
}
