using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace PelreTo.Models.Extensions;

/// <summary>
/// Helpers for liveness checks and keep-alive tuning on raw sockets.
/// </summary>
public static class SocketExtensions
{
    /// <summary>
    /// Checks if a socket is still connected by examining the Connected property and probing the connection.
    /// This provides more reliable detection than just checking Connected, which can be stale.
    /// </summary>
    public static bool IsConnected(this Socket socket)
    {
        // A disposed socket or a failed probe reads as disconnected and does not throw.
        try
        {
            // Basic check: Connected property
            if (!socket.Connected)
                return false;

            // Additional check: Poll the socket to verify it's actually connected
            // Poll returns true if the socket is in an error state or has pending data
            // Poll returns false if the socket is still connected
            if (socket.Poll(1, SelectMode.SelectRead) && socket.Available == 0)
            {
                // Socket is in error state or connection is closed
                return false;
            }

            // A readable socket that still has bytes waiting counts as connected, because unread
            // data is not a closed peer.
            return true;
        }
        catch (SocketException)
        {
            // If we can't poll the socket, it's likely disconnected
            return false;
        }
        catch (ObjectDisposedException)
        {
            // Socket has been disposed
            return false;
        }
    }

    /// <summary>
    /// Sets TCP keep-alive parameters on the socket. Works on both Windows and Linux.
    /// </summary>
    /// <param name="socket">The socket to configure</param>
    /// <param name="time">Time in milliseconds before first keep-alive probe (0 disables keep-alive)</param>
    /// <param name="interval">Interval in milliseconds between keep-alive probes (0 disables keep-alive)</param>
    /// <returns>True if keep-alive was successfully configured, false otherwise</returns>
    public static bool SetKeepAlive(this Socket socket, uint time, uint interval)
    {
        try
        {
            // Zero for either value turns keep-alive off completely, and no platform-specific
            // tuning is applied.
            if (time == 0 || interval == 0)
            {
                // Disable keep-alive
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, false);
                return true;
            }

            // Enable keep-alive at socket level first (works on all platforms)
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Windows: Use IOControl for detailed keep-alive settings
                // Structure: uint onOff, uint keepaliveTime, uint keepaliveInterval
                byte[] keepAliveValues = new byte[12];
                // The 12-byte layout is three consecutive uints: on/off at offset 0, time at 4 and
                // interval at 8, all in machine byte order from BitConverter.
                BitConverter.GetBytes(1U).CopyTo(keepAliveValues, 0); // onOff = 1 (enable)
                BitConverter.GetBytes(time).CopyTo(keepAliveValues, 4); // keepaliveTime in milliseconds
                BitConverter.GetBytes(interval).CopyTo(keepAliveValues, 8); // keepaliveInterval in milliseconds
                // On Windows this call applies both the time and the interval in milliseconds in
                // one step.
                socket.IOControl(IOControlCode.KeepAliveValues, keepAliveValues, null);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                // Linux: Use SetSocketOption for detailed settings
                // Convert milliseconds to seconds for Linux socket options
                int timeSeconds = (int)Math.Max(1, time / 1000);
                // Linux options take whole seconds. Integer division truncates and the result is
                // clamped to at least 1, so 1500 ms becomes 1 s and 400 ms also becomes 1 s.
                int intervalSeconds = (int)Math.Max(1, interval / 1000);

                // Set keep-alive time (TCP_KEEPIDLE) - time before first probe
                socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, timeSeconds);

                // Set keep-alive interval (TCP_KEEPINTVL) - interval between probes
                // Note: TCP_KEEPCNT (number of failed probes) remains at system default
                socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.BlockSource, intervalSeconds);
            }

            // Platforms other than Windows and Linux only get the plain KeepAlive flag with the
            // system timings, and this still returns true.
            return true;
        }
        catch (SocketException)
        {
            // If we can't set keep-alive, it's not fatal - just continue without it
            // The socket will still work, just may take longer to detect dead connections
            return false;
        }
    }
}
