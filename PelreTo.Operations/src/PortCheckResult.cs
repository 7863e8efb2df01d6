/*
 * Port availability status, with an optional owning process id.
 */
namespace PelreTo.Operations;

public record PortCheckResult(PortAvailability Status, int? OwnerProcessId = null);
