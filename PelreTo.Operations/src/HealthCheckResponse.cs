using System;
using System.Text.Json.Serialization;
using PelreTo.Operations;

namespace PelreTo.Operations;

/// <summary>
/// Standardized health check response of a service.
/// </summary>
public record HealthCheckResponse(
    string Service,
    string Version,
    int Port,
    int Pid,
    string Status,
    long LastAlive,
    int DeviceCount,
    DateTime Uptime,
    HealthCheckComponents Components = null
);
