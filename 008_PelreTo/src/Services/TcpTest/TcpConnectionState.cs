using PelreTo.Crypto;
using PelreTo.DatabaseLayer.DBCommunication;
using PelreTo.DatabaseLayer.Infrastructure;
using PelreTo.DatabaseLayer.Models;
using PelreTo.Operations.Services;
using PelreTo.Operations.TCP;
using Microsoft.AspNetCore.SignalR;

namespace PelreTo.Services.TcpTest;

/// <summary>
/// Reported state of the device communication test, from Idle through Connected, or Error.
/// </summary>
public enum TcpConnectionState
{
    Idle,
    Listening,
    Connecting,
    Connected,
    Error
}
