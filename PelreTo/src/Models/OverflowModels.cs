/*
 * Immutable records carrying a device's allowed maximum and current count, plus a request listing
 * analyzer ids to delete for one device and a reply reporting success or an error.
 */
using System.Collections.Generic;

namespace PelreTo.Models;

public record OverflowDeviceInfo
{
    public int SupportedDeviceId { get; init; }
    public string DeviceName { get; init; } = "";
    public int MaxAllowed { get; init; }
    public int CurrentCount { get; init; }
}

public record ResolveOverflowRequest
{
    public int SupportedDeviceId { get; init; }
    /// <summary>
    /// Starts as an empty list, not null, when no ids are set.
    /// </summary>
    public List<int> DeleteAnalyzerIds { get; init; } = new();
}

public record ResolveOverflowResponse
{
    public bool Success { get; init; }
    public string? Error { get; init; }
}
