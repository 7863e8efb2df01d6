/*
 * Lists five states a TCP test connection can be in.
 */
using PelreTo.DatabaseLayer.Models;
using Microsoft.AspNetCore.SignalR;

namespace PelreTo.Services.TcpTest;

public enum TcpConnectionState
{
    Idle,
    Listening,
    Connecting,
    Connected,
    Error
}
