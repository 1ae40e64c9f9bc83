using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TorleTor
{
    /// <summary>
    /// A class which serves as a wrapper around a UDP socket which enables us to do quick and easy bi-directional
    /// messaging between a client-server architecture using UDP.
    /// Instances are to be initialized in coordination eg. The Server has to be initialized to support the Client functionalities.
    /// </summary>
    public class UDPSocket : IDisposable
    {
        /// <summary>
        /// Represents buffer storage for data (state) objects being transferred in the current implementation of sockets
        /// between client/server sessions.
        /// </summary>
        public class State
        {
            /// <summary>
            /// Sized by the class's bufSize constant, 8 KB; a datagram longer than this makes
            /// EndReceiveFrom throw, which ends the receive loop.
            /// </summary>
            public byte[] buffer = new byte[bufSize];
        }

        /// <summary>
        /// One buffer is shared by every receive, so each datagram is decoded before the next
        /// BeginReceiveFrom can overwrite it.
        /// </summary>
        private readonly State _state = new State();
        private EndPoint _epFrom = new IPEndPoint(IPAddress.Any, 0);
        private AsyncCallback _receiveCallback;

        private readonly Socket _socket;
        private const int bufSize = 8 * 1024;

        /// <summary>
        /// Initializes a new instance of the <see cref="UDPSocket"/> class.
        /// </summary>
        public UDPSocket() => _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp);

        public string ErrorMessage { get; set; }

        /// <summary>
        /// Where FindDeviceIpOrUseFallback sends its discovery message: the broadcast address, or one host.
        /// </summary>
        public IPAddress DiscoveryAddress { get; set; } = IPAddress.Broadcast;

        public delegate void DataReceivedEventHandler(object sender, SocketDataReceivedEventArgs e);
        public event DataReceivedEventHandler OnDataReceived_UDP;
        /// <summary>
        /// Shutdown may throw on a socket that was never connected; Close still runs in the finally
        /// block.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _socket?.Shutdown(SocketShutdown.Both);
            }
            catch
            {
                // Some socket aspects were already shut down or not connected, thus not handled.
            }
            finally
            {
                _socket?.Close();
                _socket?.Dispose();
            }
        }
        public class SocketDataReceivedEventArgs : EventArgs
        {
            public string Data { get; set; }
            public string IP { get; set; }
            public int Port { get; set; }
            public string RemoteEndPointAddress { get; set; }

        }
        private void OnDataReceivedUdp(SocketDataReceivedEventArgs e)
        {
            string extractedIP = string.Empty;
            int extractedPort = 0;
            if (!string.IsNullOrEmpty(e.RemoteEndPointAddress) && e.RemoteEndPointAddress.Contains(":"))
            {
                string[] ipAddr = e.RemoteEndPointAddress.Split(':');
                extractedIP = ipAddr[0];
                int.TryParse(ipAddr[1], out extractedPort);
            }
            e.IP = extractedIP;
            e.Port = extractedPort;
            OnDataReceived_UDP?.Invoke(this, e);
        }
        /// <summary>
        /// Prepares a server to receive messages from clients
        /// </summary>
        /// <param name="address"></param>
        /// <param name="port"></param>
        public void Server(string address, int port)
        {
            try
            {
                // Set before Bind, because the option only affects binding.
                _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                _socket.Bind(new IPEndPoint(IPAddress.Parse(address), port));
                Receive();
            }
            catch (Exception ex)
            {
                ErrorMessage = "Server() -> error: " + ex.Message;
            }
        }
        /// <summary>
        /// Connects a server to start receiving UDP messages sent by a Clock
        /// </summary>
        /// <param name="address"></param>
        /// <param name="port"></param>
        public void Client(string address, int port)
        {
            try
            {
                // Connecting a UDP socket only fixes the default peer for Send; no packet is
                // exchanged.
                _socket.Connect(IPAddress.Parse(address), port);
                Receive();
            }
            catch (Exception ex)
            {
                ErrorMessage = "Client() -> error: " + ex.Message;
            }
        }
        /// <summary>
        /// Used to send a message to a clock
        /// </summary>
        /// <param name="text"></param>
        public void Send(string text)
        {
            try
            {
                byte[] buffer = Encoding.ASCII.GetBytes(text);
                // The send completes in the background, so an error inside EndSend escapes this
                // try block.
                _socket.BeginSend(buffer, 0, buffer.Length, SocketFlags.None, ar =>
                {
                    try
                    {
                        _socket.EndSend(ar);
                    }
                    catch (Exception sendEx)
                    {
                        ErrorMessage = "Send(" + text + ") -> error : " + sendEx.Message;
                    }
                }, _state);
            }
            catch (Exception ex)
            {
                ErrorMessage = "Send(" + text + ") -> error : " + ex.Message;
            }
        }

            /// <summary>
            /// Binds this socket to the port, so Server must not have been called on the same
            /// instance.
            /// </summary>
            public string FindDeviceIpOrUseFallback(string fallbackIp, int port,string discoveryMessage, int timeoutMs = 2000)
            {
                string discoveredIp = null;
                ManualResetEvent waitHandle = new ManualResetEvent(false);

                try
                {
                    // Subscribe to incoming data.
                    OnDataReceived_UDP += (sender, e) =>
                    {
                        // Any reply containing "found" counts as the device, including this machine
                        // hearing its own broadcast.
                        if (!string.IsNullOrWhiteSpace(e.IP) && e.Data.ToLower().Contains("found"))
                        {
                            discoveredIp = e.IP;
                            waitHandle.Set();
                        }
                    };

                    // Allow address reuse (good for multiple listeners/UDP).
                    _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);

                    // Enable UDP broadcast.
                    _socket.EnableBroadcast = true;

                    // Bind socket to the desired local port.
                    _socket.Bind(new IPEndPoint(IPAddress.Any, port));

                    // Start listening for responses.
                    Receive();

                    // Send discovery broadcast to all devices (255.255.255.255 unless DiscoveryAddress names one host).
                    var broadcastEp = new IPEndPoint(DiscoveryAddress, port);
                    byte[] buffer = Encoding.ASCII.GetBytes(discoveryMessage);
                    _socket.SendTo(buffer, broadcastEp);
                // Listening starts before the broadcast so that a fast reply is not lost.
                Console.WriteLine("Broadcast sent");
                // Wait for a response or timeout.
                waitHandle.WaitOne(timeoutMs);
                }
                catch (Exception ex)
                {
                    // On any failure the fallback address is still returned below.
                    ErrorMessage = "FindDeviceIpOrUseFallback() -> error: " + ex.Message;
                }

                // Use discovered IP if available, otherwise fallback.
                return string.IsNullOrWhiteSpace(discoveredIp) ? fallbackIp : discoveredIp;
            }

        /// <summary>
        /// Initializes callback handler for incoming UDP broadcasts to client
        /// data sent to client, e.g., "ip:port" for a clock sent to client's UDP listener
        /// </summary>
        private void Receive()
        {
            try
            {
                _receiveCallback = ar =>
                {
                    try
                    {


                        // EndReceiveFrom fills _epFrom, which becomes the reply's
                        // RemoteEndPointAddress.
                        int readBytes = _socket.EndReceiveFrom(ar, ref _epFrom);
                        if (readBytes > 0)
                        {

                            string Received = Encoding.ASCII.GetString(_state.buffer, 0, readBytes);
                            OnDataReceivedUdp(new SocketDataReceivedEventArgs { Data = Received, RemoteEndPointAddress = _epFrom.ToString() });
                        }
                        // Re-armed after each datagram, so the loop stops only when a call throws
                        // with anything other than a connection reset, for example once the socket is disposed.
                        _socket.BeginReceiveFrom(_state.buffer, 0, bufSize, SocketFlags.None, ref _epFrom, _receiveCallback, null);
                    }
                    catch (Exception ex)
                    {
                        ErrorMessage = "Receive callback error: " + ex.Message;
                        if ((ex as SocketException)?.SocketErrorCode == SocketError.ConnectionReset || (ex as SocketException)?.SocketErrorCode == SocketError.ConnectionRefused)
                        {
                            try
                            {
                                _socket.BeginReceiveFrom(_state.buffer, 0, bufSize, SocketFlags.None, ref _epFrom, _receiveCallback, null);
                            }
                            catch (Exception rearmEx)
                            {
                                ErrorMessage = "Receive callback error: " + rearmEx.Message;
                            }
                        }
                    }
                };

                _socket.BeginReceiveFrom(_state.buffer, 0, bufSize, SocketFlags.None, ref _epFrom, _receiveCallback, null);
            }
            catch (Exception ex)
            {
                ErrorMessage = "Receive() -> error: " + ex.Message;
            }
        }

    }
}
