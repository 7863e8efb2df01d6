/*
 * Classifies TCP ports as free or in use, based on a list of listening (port, process ID) pairs
 * that each platform subclass supplies. Every public check takes a fresh snapshot through
 * GetAllListeningConnections, so two calls can disagree if ports open or close in between. The
 * static fallback builds that snapshot from .NET's active TCP listeners and sets every process ID
 * to 0.
 */
using System.Net.NetworkInformation;

namespace PelreTo.Operations;

/// <summary>
/// Abstract base class for platform-specific port checkers.
/// </summary>
public abstract class PortCheckerBase : IPortChecker
{
	/// <summary>
	/// Gets all currently listening ports on the system.
	/// </summary>
	/// <returns>List of tuples containing port number and process ID.</returns>
	protected abstract List<(int Port, int ProcessId)> GetAllListeningConnections();

	/// <inheritdoc />
	public PortCheckResult CheckPortAvailability(int port, int? serviceProcessId = null)
	{
		var listeningConnections = GetAllListeningConnections();
		var connection = listeningConnections.FirstOrDefault(c => c.Port == port);

		// FirstOrDefault yields the tuple (0, 0) when no listener matches, so equality with
		// default means nothing listens on the port.
		if (connection == default)
		{
			return new(PortAvailability.Available, null);
		}

		if (serviceProcessId.HasValue && connection.ProcessId == serviceProcessId.Value)
		{
			return new(PortAvailability.OwnedByUs, connection.ProcessId);
		}

		return new(PortAvailability.OwnedByOther, connection.ProcessId);
	}

	/// <inheritdoc />
	public bool IsPortAvailable(int port)
	{
		var result = CheckPortAvailability(port);
		return result.Status == PortAvailability.Available;
	}

	/// <inheritdoc />
	public bool IsPortAvailableForService(int port, int serviceProcessId)
	{
		var result = CheckPortAvailability(port, serviceProcessId);
		return result.Status is PortAvailability.Available or PortAvailability.OwnedByUs;
	}

	/// <inheritdoc />
	public Dictionary<int, bool> ScanPortRange(int startPort, int endPort)
	{
		var result = new Dictionary<int, bool>();
		var listeningConnections = GetAllListeningConnections();
		var listeningPorts = new HashSet<int>(listeningConnections.Select(c => c.Port));

		// Each port in the inclusive range maps to true when nothing listens on it; the map stays
		// empty when startPort exceeds endPort.
		for (int port = startPort; port <= endPort; port++)
		{
			result[port] = !listeningPorts.Contains(port);
		}

		return result;
	}

	/// <inheritdoc />
	public int FindFreePort(int preferredPort = 0)
	{
		var listeningConnections = GetAllListeningConnections();
		var listeningPorts = new HashSet<int>(listeningConnections.Select(c => c.Port));

		// A free preferred port is returned at once; otherwise the search runs upward from it, or
		// from 49152 when none is given, and 0 means every port up to 65535 is taken.
		if (preferredPort > 0 && !listeningPorts.Contains(preferredPort))
		{
			return preferredPort;
		}

		int startPort = preferredPort > 0 ? preferredPort : 49152;
		for (int port = startPort; port <= 65535; port++)
		{
			if (!listeningPorts.Contains(port))
			{
				return port;
			}
		}

		return 0;
	}

	/// <summary>
	/// Gets listening connections using cross-platform .NET APIs.
	/// </summary>
	protected static List<(int Port, int ProcessId)> GetListeningConnectionsFallback()
	{
		var result = new List<(int Port, int ProcessId)>();
		var properties = IPGlobalProperties.GetIPGlobalProperties();
		var listeners = properties.GetActiveTcpListeners();

		foreach (var endpoint in listeners)
		{
			result.Add((endpoint.Port, 0));
		}

		return result;
	}
}
