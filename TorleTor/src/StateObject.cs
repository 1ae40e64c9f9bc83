using System.Net.Sockets;
using System.Text;

namespace TorleTor
{
    /// <summary>
    /// Holds per-connection receive state; each read fills at most BufferSize bytes and text
    /// accumulates in sb across reads.
    /// </summary>
    public class StateObject
    {
        // Size of receive buffer.
        public const int BufferSize = 512;

        // Client socket.
        public Socket workSocket = null;

        // Receive buffer.
        public byte[] buffer = new byte[BufferSize];

        // Received data string.
        public StringBuilder sb = new StringBuilder();
    }
}
