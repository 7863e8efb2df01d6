/*
 * Whether system sleep is prevented, plus optional detail text.
 */
namespace PelreTo.Operations;

public record PowerStatusInfo(bool SleepPrevented, string? Details);
