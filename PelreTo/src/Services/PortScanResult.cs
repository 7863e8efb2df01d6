/*
 * Carries the outcome of checking one port: the port, whether something listens and where, and
 * optional process details.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using PelreTo.Helpers;
using PelreTo.Helpers.Logging;

namespace PelreTo.Services;

public class PortScanResult
{
    public int Port { get; set; }
    public string ListeningIP { get; set; } = "";
    public bool IsListening { get; set; }
    public bool IsInUse { get; set; }
    public int ProcessId { get; set; }
    public string ProcessName { get; set; } = "";
}
