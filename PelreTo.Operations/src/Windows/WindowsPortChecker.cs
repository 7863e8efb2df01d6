using PelreTo.Services;

namespace PelreTo.Operations.Windows;

/// <summary>
/// Windows implementation of port checking: the listeners with their owning process from the
/// core's netstat reader, falling back to the base implementation.
/// </summary>
public sealed class WindowsPortChecker : PortCheckerBase
{
    protected override List<(int Port, int ProcessId)> GetAllListeningConnections()
    {
        try
        {
            var listeners = FirewallService.GetActiveTcpListenersDetailed();
            if (listeners.Count > 0)
                return listeners.Select(l => (l.Port, l.ProcessId)).ToList();
        }
        catch
        {
        }
        return GetListeningConnectionsFallback();
    }
}
