/*
 * Service name, status text, process id and start time.
 */
namespace PelreTo.Operations;

public record ServiceStatusInfo(string ServiceName, string Status, int ProcessId, string StartTime);
