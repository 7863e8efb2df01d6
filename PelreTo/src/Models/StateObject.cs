using System.Net.Sockets;
using System.Text;

namespace PelreTo.Models
{
    /// <summary>
    /// Per-connection receive state. The fixed 2048-byte buffer takes each read, and sb accumulates
    /// text across reads.
    /// </summary>
    public class StateObject
    {
        // Client socket.  
        public Socket? workSocket = null;
        // Size of receive buffer.  
        public const int BufferSize = 2048;
        // Receive buffer.  
        public byte[] buffer = new byte[BufferSize];
        // Received data string.  
        public StringBuilder sb = new StringBuilder();
    }
}//end namespace
