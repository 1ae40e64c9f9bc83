/*
 * Provides a Connection that talks to a device over TCP, with one socket per host and port shared
 * by every instance that connects there. Connect looks up the host:port key in a static list,
 * reuses a live socket or opens a new one, counts the instance on that list entry and adopts the
 * entry's command locks. Disconnect removes the instance from that count and closes the socket
 * once the count reaches zero. Each new socket gets a background thread that reads incoming bytes
 * and hands them to the base class, while Write sends outgoing bytes in chunks of MaxPacketSize.
 * When NetworkModuleType is Tibbo, the baud rate is read and set through separate TibboDS sessions
 * to the same IP, and the class also carries byte and string helpers for firmware headers, dates
 * and numeric codes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TorleTor
{
    /// <summary>
    /// Connect must run before Write, because it fills _socket and the four command locks. Several
    /// instances with the same HostKey end up holding the same Socket object, the same receive
    /// thread and the same lock objects, so anything set on the socket by one instance is seen by
    /// all of them.
    /// </summary>
    public class TCPIPConnection : Connection
    {
        /// <summary>
        /// SocketsList holds one socket entry per host and port. Every instance that connects to
        /// the same host and port shares that entry and its command locks. All access goes through
        /// SocketsListLock.
        /// </summary>
        private static readonly object SocketsListLock = new object();
        private static readonly List<NewPortData> SocketsList = new List<NewPortData>();
    /// <summary>
    /// Null until Connect succeeds and set back to null by every Disconnect, even while other
    /// instances keep using the same shared socket.
    /// </summary>
    private Socket _socket;
        private string _host;
        private int _port;
        /// <summary>
        /// Cached rate for the Tibbo module type; 0 means it has not been read yet, so the BaudRate
        /// getter asks the device again.
        /// </summary>
        private int _baudRate;

        /// <summary>
        /// Changing Port or IP after Connect does not move the open socket, but it changes HostKey,
        /// so the next reconnect looks up a different shared entry.
        /// </summary>
        public new int Port
        {
            get { return _port; }
            set { _port = value; }
        }

        public string IP { get { return _host; } set { _host = value; } }
        private string HostKey { get { return _host + ":" + _port; } }
        public Socket Socket { get { return _socket; } }
        public NetworkModuleType NetworkModuleType { get; set; }
        public bool IsProtected { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }

        /// <summary>
        /// Write sends a buffer of this many bytes or more as several Send calls, pausing 20 ms
        /// between them.
        /// </summary>
        public int MaxPacketSize = 512;
        private int _retryCount = 3;
        private static String response = String.Empty;

        public TCPIPConnection()
        {
            ReadTimeout = 3000;
            ReadInCompleteTimeOut = 3000;
            WriteTimeout = 1000;
            _host = "127.0.0.1";
            _port = 1001;
        }

        /// <summary>
        /// The single read timeout is also used as ReadInCompleteTimeOut; use the five-argument
        /// constructor to set the two separately.
        /// </summary>
        public TCPIPConnection(string ip, int port, int readTimeOut, int writeTimeOut)
        {
            ReadTimeout = readTimeOut;
            ReadInCompleteTimeOut = readTimeOut;
            WriteTimeout = writeTimeOut;
            _host = ip;
            _port = port;

            Logger.Log(System.Diagnostics.TraceEventType.Verbose, "Create TCPIP connention with this properties in TCPIPConnection class constructor: " + Environment.NewLine + "Host Name: " + _host + Environment.NewLine +
                "BaudRate: " + _port.ToString() + Environment.NewLine +
                "ReadTimeout: " + ReadTimeout.ToString() + Environment.NewLine +
                "WriteTimeout: " + writeTimeOut.ToString() + Environment.NewLine
                );
        }

        /// <summary>
        /// Same as the four-argument constructor, except that the incomplete-read timeout is given
        /// separately from the read timeout.
        /// </summary>
        public TCPIPConnection(string ip, int port, int readTimeOut, int writeTimeOut, int readInCompleteTimeout)
        {
            ReadTimeout = readTimeOut;
            WriteTimeout = writeTimeOut;
            ReadInCompleteTimeOut = readInCompleteTimeout;
            _host = ip;
            _port = port;

            Logger.Log(System.Diagnostics.TraceEventType.Verbose, "Create TCPIP connention with this properties in TCPIPConnection class constructor: " + Environment.NewLine + "Host Name: " + _host + Environment.NewLine +
                "BaudRate: " + _port.ToString() + Environment.NewLine +
                "ReadTimeout: " + ReadTimeout.ToString() + Environment.NewLine +
                "WriteTimeout: " + writeTimeOut.ToString() + Environment.NewLine +
                "readInCompleteTimeout: " + ReadInCompleteTimeOut.ToString() + Environment.NewLine
                );
        }



        /// <summary>
        /// Linear search under the list lock that returns the first entry whose key matches, or
        /// null when none matches.
        /// </summary>
        private static NewPortData GetFromActiveSocketsList(string remoteHost)
        {
            lock (SocketsListLock)
            {
                NewPortData result = null;
                for (int i = 0; i < SocketsList.Count; i++)
                {
                    if (SocketsList[i].Data == remoteHost)
                    {
                        result = SocketsList[i];
                        break;
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Closes the listed socket before dropping the entry, without looking at
        /// ActiveConnectionsCount. CreateAndConnectSocket calls it only for an entry whose socket
        /// it has found dead. If no entry matches, nothing happens.
        /// </summary>
        private static void RemoveFromActiveSocketsList(string remoteHost)
        {
            lock (SocketsListLock)
            {
                for (int i = 0; i < SocketsList.Count; i++)
                {
                    if (SocketsList[i].Data == remoteHost)
                    {
                        ((Socket)SocketsList[i].Port).Close();
                        SocketsList.RemoveAt(i);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Tries the host first as a literal address and, if that fails, resolves it through DNS
        /// and takes the first address that connects. The result can still be null when the
        /// resolved address list is empty.
        /// </summary>
        private Socket ConnectSocket()
        {
            // This first socket is IPv4 only, so an IPv6 literal or a host name fails here
            // (IPAddress.Parse throws on a name) and falls through to the DNS branch.
            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
            string host = _host.Trim();
            try
            {
                s.Connect(new IPEndPoint(IPAddress.Parse(host), _port));
                if (!s.Connected)
                {
                    s = null;
                }
            }
            catch (Exception)
            {
                s = null;
            }
            if (s == null)
            {
                IPHostEntry hostEntry = System.Net.Dns.GetHostEntry(host);
                foreach (IPAddress address in hostEntry.AddressList)
                {
                    IPEndPoint ipe = new IPEndPoint(address, _port);
                    Socket tempSocket = new Socket(ipe.AddressFamily, SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);

                    // A Connect that throws here is not caught inside this method, so it ends the
                    // loop and propagates to Connect's handlers instead of trying the next
                    // address.
                    tempSocket.Connect(ipe);

                    if (tempSocket.Connected)
                    {
                        s = tempSocket;
                        break;
                    }
                }
            }
            return s;
        }

        /// <summary>
        /// Opens and configures a socket, starts its receive thread and registers it in the shared
        /// list. The list lock is held only for the Add, not while connecting.
        /// </summary>
        private NewPortData CreateNewSocket()
        {
            _socket = ConnectSocket();
            // A fixed 1000 ms receive timeout, not ReadTimeout, so the receive thread wakes at
            // least every second and simply reads again after each timeout.
            _socket.ReceiveTimeout = 1000;
            _socket.SendTimeout = WriteTimeout;
            _socket.ReceiveBufferSize = ReadBufferSize;
            _socket.SendBufferSize = WriteBufferSize;
            _socket.NoDelay = true;
            // TakeReplies runs before the receive thread starts; Write and Connect call it again
            // on every use of the socket.
            TakeReplies(_socket);
            Receive(new StateObject { workSocket = _socket });
            // Four fresh lock objects, which every instance later finding this entry under HostKey
            // adopts as its command locks.
            NewPortData newData = new NewPortData(new object(), new object(), new object(), new object(), _socket, HostKey, false);
            lock (SocketsListLock)
            {
                SocketsList.Add(newData);
            }
            return newData;
        }

        /// <summary>
        /// Takes the listed socket of this host and port while it is connected, else opens a new
        /// one. The connection then takes the entry's locks so all users of the host are
        /// serialized on them. Returns whether a new socket was opened.
        /// </summary>
        private bool CreateAndConnectSocket()
        {
            // listed keeps the entry found here so the return value can compare references.
            // Reusing a live entry returns false, while replacing a dead or missing one returns
            // true, which drives the login check in Connect.
            NewPortData portData = GetFromActiveSocketsList(HostKey);
            NewPortData listed = portData;
            if (portData == null ||
                !((Socket)portData.Port).Connected)
            {
                if (portData != null)
                    RemoveFromActiveSocketsList(HostKey);
                portData = CreateNewSocket();
            }
            else
            {
                // The write timeout of whichever instance connects last is applied to the shared
                // socket and therefore affects all of its users.
                _socket = (Socket)portData.Port;
                _socket.SendTimeout = WriteTimeout;
                // Socket.Connected only reflects the last operation, so a Poll-based probe runs as
                // well before the socket is trusted.
                if (!IsSocketConnected())
                {
                    RemoveFromActiveSocketsList(HostKey);
                    portData = CreateNewSocket();
                }
            }
            // AddActiveNewConnections pairs with RemoveActiveNewConnections in Disconnect; that
            // count decides when the shared socket is closed.
            ConnectionPortData = portData;
            ConnectionPortData.AddActiveNewConnections(this);
            SendCommandLock = portData.SendCommandLock;
            GetResultLock = portData.GetResultLock;
            SendCommandAndGetResultLock = portData.SendCommandAndGetResultLock;
            SendCommandAndGetResultExtendedLock = portData.SendCommandAndGetResultExtendedLock;
            // Initialized is taken from the shared entry, so a second instance on an
            // already-initialized socket starts out with the same state.
            Initialized = portData.Initialized;
            return portData != listed;
        }

        /// <summary>
        /// Probes the link without sending anything: a socket that polls readable with nothing to
        /// read was closed by the peer.
        /// </summary>
        private bool IsSocketConnected()
        {
            
            try
            {
                if (_socket.Connected == false)
                    return false;

                // Readable with zero bytes available means the peer closed. Because the receive
                // thread drains incoming data, Available is usually 0, so Poll decides the result.
                return !(_socket.Poll(0, SelectMode.SelectRead) && _socket.Available == 0);

            }
            catch
            {
                // These exceptions seem to be normal if the connection was actually closed.
                return false;
            }
        }


        /// <summary>
        /// A dead or missing socket is rebuilt before use. For a protected module the login on a
        /// newly opened socket is checked and then logged out again right away. The catch-all at the end logs without
        /// rethrowing, so other failures leave the connection silently unconnected. A connected
        /// link then opens the HDLC session when the owner's protocol is Hdlc.
        /// </summary>
        public override void Connect()
        {
            try
            {
                // opened stays false when an already-live socket is kept or reused, so the login
                // check below runs only once per newly opened socket.
                bool opened = false;
                if (_socket == null)
                    opened = CreateAndConnectSocket();
                else if (!IsSocketConnected())
                    opened = CreateAndConnectSocket();
                // Runs on every Connect, even when the socket was reused from another instance, so
                // this instance takes over the replies.
                TakeReplies(_socket);

                if (IsProtected && opened)
                {
                    if (NetworkModuleType == NetworkModuleType.Tibbo)
                    {
                        // On a failed login, Disconnect releases this instance's share before the
                        // typed exception is thrown; its own catch clause logs it and rethrows.
                        if (!TibboDS.Login(this, Password))
                        {
                            Disconnect();
                            throw new TibboDSLoginException();
                        }
                        else
                            TibboDS.Logout(this);
                    }
                }

                Logger.Log(System.Diagnostics.TraceEventType.Verbose, "TCPIPConnection Connected Successfully");
            }
            catch (SocketException ex)
            {
                Logger.Log(System.Diagnostics.TraceEventType.Error, "TCPIPConnection Connection Faild ," + "Connect method:" + Environment.NewLine + ex);
                throw;
            }
            catch (ObjectDisposedException ex)
            {
                Logger.Log(System.Diagnostics.TraceEventType.Error, "TCPIPConnection Connection Faild ," + "Connect method:" + Environment.NewLine + ex);
                throw;
            }
            catch (ArgumentException ex)
            {
                Logger.Log(System.Diagnostics.TraceEventType.Error, "TCPIPConnection Connection Faild ," + "Connect method:" + Environment.NewLine + ex);
                throw;
            }
            catch (System.Security.SecurityException ex)
            {
                Logger.Log(System.Diagnostics.TraceEventType.Error, "TCPIPConnection Connection Faild ," + "Connect method:" + Environment.NewLine + ex);
                throw;
            }
            catch (InvalidOperationException ex)
            {
                Logger.Log(System.Diagnostics.TraceEventType.Error, "TCPIPConnection Connection Faild ," + "Connect method:" + Environment.NewLine + ex);
                throw;
            }
            catch (TibboDSLoginException ex)
            {
                Logger.Log(System.Diagnostics.TraceEventType.Error, "TCPIPConnection Connection Faild ," + "TibboDS Login:" + Environment.NewLine + ex);
                throw;
            }
            catch (Exception ex)
            {
                Logger.Log(System.Diagnostics.TraceEventType.Error, "TCPIPConnection Connection Faild ," + "Connect method:" + Environment.NewLine + ex);
            }
            // Reached only when no exception was rethrown. After a failure swallowed by the
            // catch-all, Connected is usually false, so no HDLC session is opened.
            if (Connected)
                CheckHdlcProtocolAndOpenHdlcSession();
        }

        /// <summary>
        /// base.Disconnect runs first, while the shared socket is still open.
        /// </summary>
        public override void Disconnect(bool closeHdlcSession = true)
        {
            base.Disconnect(closeHdlcSession);

            //-- The shared socket is closed only when the last connection using it is removed.
            if (ConnectionPortData != null)
            {
                ConnectionPortData.RemoveActiveNewConnections(this);
                // The count check and the list removal happen together under the list lock, so a
                // lookup cannot find an entry whose socket is being closed.
                lock (SocketsListLock)
                {
                    if (ConnectionPortData.ActiveConnectionsCount == 0)
                    {
                        // Closing the socket ends the blocking Receive on the background thread,
                        // which then leaves its loop and calls ReleasePort.
                        _socket.Close();
                        SocketsList.Remove(ConnectionPortData);
                        ConnectionPortData = null;
                    }
                }
            }
            // Nulled in every case, so Connected turns false for this instance, and the next
            // Connect goes back through the shared list.
            _socket = null;
        }    
        
        
        public override bool Connected
        {
            // Reports the socket's last known state without probing; Connect uses
            // IsSocketConnected for a live check.
            get { return _socket != null && _socket.Connected; }
        }

        public override string ToString()
        {
            return HostKey;
        }

        /// <summary>
        /// Defaults to 3; WaitForTibboDsToBeReady uses it as its number of timed rounds.
        /// </summary>
        public override int RetryCount
        {
            get
            {
                return _retryCount;
            }
            set
            {
                _retryCount = value;
            }
        }

        protected override void Write(byte[] buffer, int offset, int count)
        {
            try
            {
                TakeReplies(_socket);
                // Example with MaxPacketSize 512: a count of 1200 is sent as 512, 512 and 176
                // bytes with 20 ms pauses between them. When count is an exact multiple such as
                // 512, the last call sends zero bytes.
                if (count < MaxPacketSize)
                    _socket.Send(buffer, offset, count, new SocketFlags());
                else
                {
                    int index = 0;
                    while (true)
                    {
                        if (index + MaxPacketSize <= count)
                        {
                            _socket.Send(buffer, offset + index, MaxPacketSize, new SocketFlags());
                            index += MaxPacketSize;
                        }
                        else
                        {
                            _socket.Send(buffer, offset + index, count - index, new SocketFlags());
                            break;
                        }
                        Thread.Sleep(20);
                    }
                }
                Logger.Log(System.Diagnostics.TraceEventType.Verbose, "Successfully write data in TCPIPConnection class, Write method");
            }
            catch (SocketException ex)
            {
                Logger.Log(System.Diagnostics.TraceEventType.Error, "Exception Generated in TCPIPConnection class, Write method: " + System.Environment.NewLine + ex.Message);
                throw;
            }
            catch (ObjectDisposedException ex)
            {
                Logger.Log(System.Diagnostics.TraceEventType.Error, "Exception Generated in TCPIPConnection class, Write method: " + System.Environment.NewLine + ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                // Exceptions other than the two types above are only logged, so the caller gets no
                // error from Write.
                Logger.Log(System.Diagnostics.TraceEventType.Error, "Exception Generated in TCPIPConnection class, Write method: " + System.Environment.NewLine + ex.Message);
            }
        }

        /// <summary>
        /// Only the Tibbo module type reports a rate; any other type returns 0. The getter opens
        /// its own TibboDS session to IP and caches the result. If connecting or logging in fails,
        /// or the mode matches no case, _baudRate stays 0 and the next get tries again.
        /// </summary>
        public override int BaudRate
        {
            get
            {                
                if (NetworkModuleType == NetworkModuleType.Tibbo)
                {
                    if (_baudRate == 0)
                    {
                        var ds = new TibboDS(string.Empty);

                        if (ds.Connect(IP))
                        {
                            if (ds.Login(Password))
                            {
                                switch (ds.GetBaudrate())
                                {
                                    case (BaudrateMode.B115200):
                                        _baudRate = 115200;
                                        break;
                                    case (BaudrateMode.B57600):
                                        _baudRate = 57600;
                                        break;
                                    case (BaudrateMode.B38400):
                                        _baudRate = 38400;
                                        break;
                                    case (BaudrateMode.B19200):
                                        _baudRate = 19200;
                                        break;
                                    case (BaudrateMode.B9600):
                                        _baudRate = 9600;
                                        break;
                                }
                                ds.Logout();
                            }
                        }
                    }

                    return _baudRate;
                }

                return 0;
            }
            set
            {
                // Rounds down to a supported rate: 50000 becomes 38400, 200000 becomes 115200, and
                // anything below 19200, including 0 or a negative value, becomes 9600.
                int newBaudRate = value;

                if (newBaudRate >= 115200)
                    newBaudRate = 115200;

                else if (newBaudRate >= 57600)
                    newBaudRate = 57600;

                else if (newBaudRate >= 38400)
                    newBaudRate = 38400;

                else if (newBaudRate >= 19200)
                    newBaudRate = 19200;

                else
                    newBaudRate = 9600;

                // For any other module type the rounded value is discarded and _baudRate is left
                // unchanged.
                if (NetworkModuleType == NetworkModuleType.Tibbo)
                    SetTibboDsBaudRate(newBaudRate);
            }
        }

        /// <summary>
        /// Drops this instance's data connection, sets the rate through a separate session, resets
        /// the module and waits for it to answer again. The data connection is not reopened here,
        /// so the caller must call Connect afterwards.
        /// </summary>
        private void SetTibboDsBaudRate(int newBaudrate)
        {
            Disconnect();

            var ds = new TibboDS(string.Empty);

            if (ds.Connect(IP))
            {
                if (ds.Login(Password))
                {
                    switch (newBaudrate)
                    {
                        case 115200:
                            // A failed set is tried once more; the result of the second attempt is
                            // not checked.
                            if (!ds.SetBaudrate(BaudrateMode.B115200))
                                ds.SetBaudrate(BaudrateMode.B115200);
                            break;

                        case 57600:
                            if (!ds.SetBaudrate(BaudrateMode.B57600))
                                ds.SetBaudrate(BaudrateMode.B57600);
                            break;

                        case 38400:
                            if (!ds.SetBaudrate(BaudrateMode.B38400))
                                ds.SetBaudrate(BaudrateMode.B38400);
                            break;

                        case 19200:
                            if (!ds.SetBaudrate(BaudrateMode.B19200))
                                ds.SetBaudrate(BaudrateMode.B19200);
                            break;

                        case 9600:
                            if (!ds.SetBaudrate(BaudrateMode.B9600))
                                ds.SetBaudrate(BaudrateMode.B9600);
                            break;
                    }
                    // Cached after the switch whether or not either set attempt reported success,
                    // so the getter returns this value without asking the device again.
                    _baudRate = newBaudrate;
                    ds.Reset();
                    WaitForTibboDsToBeReady();
                }
            }
        }

        /// <summary>
        /// Up to RetryCount rounds, each one retrying ds.Connect every 50 ms until it succeeds or
        /// ReadTimeout ms pass. With the defaults of 3 rounds and 3000 ms, that is about 9 s at
        /// most. Exceptions from Connect count as not connected.
        /// </summary>
        private bool WaitForTibboDsToBeReady()
        {
            var ds = new TibboDS(string.Empty);

            var connectionOk = false;

            for (int j = 0; j < RetryCount; j++)
            {
                var startTime = Environment.TickCount;

                while (true)
                {
                    try
                    {
                        connectionOk = ds.Connect(IP);
                    }
                    catch
                    {
                        //ignore
                    }

                    if (connectionOk)
                    {
                        break;
                    }

                    var timedOut = false;

                    var endTime = Environment.TickCount;

                    // An endTime equal to startTime counts as not timed out. The second branch
                    // covers an Environment.TickCount value that has wrapped around since
                    // startTime.
                    if (endTime > startTime)
                        timedOut = (endTime - startTime) >= ReadTimeout;
                    else if (endTime < startTime)
                        timedOut = ((int.MaxValue - startTime) + endTime) >= ReadTimeout;

                    if (timedOut)
                    {
                        break;
                    }

                    Thread.Sleep(50);
                }

                if (connectionOk)
                {
                    break;
                }
            } 

            return connectionOk;
        }

        /// <summary>
        /// Both Initialize and FinalizeConnection do no work here and return true.
        /// </summary>
        public override bool Initialize()
        {

            return true;
        }

        public override bool FinalizeConnection()
        {

            return true;
        }

        /// <summary>
        /// Dispose is the same as Disconnect with the HDLC session closed.
        /// </summary>
        public override void Dispose()
        {
            Disconnect();
        }

        private static string GetDevInfoItem(IList<string> items, string itemName)
        {
            for (var i = 0; i < items.Count; i++)
            {
                if (items[i].IndexOf(itemName, StringComparison.Ordinal) >= 0)
                {
                    return items[i];
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Uses the base flag _recievebyteFlag to decide between two exceptions:
        /// InvalidRecordException when some bytes were received, and HardwareException when nothing
        /// arrived.
        /// </summary>
        private Exception ExceptionHelper(string description)
        {
            return _recievebyteFlag
                ? new InvalidRecordException(description + " : Invalid Received Data")
                : new HardwareException(description + " : No Data");
        }

        /// <summary>
        /// Writes each byte in decimal with a leading space, so {1, 255} becomes " 1 255". Any
        /// exception, such as one caused by a null packet, gives an empty string.
        /// </summary>
        private string CreatePacketLogString(byte[] packet)
        {
            String logString = string.Empty;
            try
            {
                foreach (byte b in packet)
                {
                    logString = logString + " " + b.ToString();
                }
                return logString;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The file must start with a 256-byte header that, as code page 1252 text, splits on '-'
        /// into parts. Part 0 must be "Dorvinex", part 3 must be "GUARDE2", and part 4, with '*'
        /// removed, must be the decimal CRC-16 of everything after the header. On any exception the
        /// connection is dropped and the error rethrown.
        /// </summary>
        private bool IsValidFirmwareFile(byte[] inputFile, out byte[] dataFile)
        {
            try
            {
                // A file shorter than 256 bytes fails without throwing. A file of exactly 256
                // bytes gives an empty dataFile, whose CRC is computed over zero bytes.
                if (inputFile.Length < 256)
                {
                    dataFile = new byte[0];
                    return false;
                }
                dataFile = new byte[inputFile.Length - 256];

                var headerFile = new byte[256];
                Array.Copy(inputFile, headerFile, 256);
                Array.Copy(inputFile, 256, dataFile, 0, inputFile.Length - 256);
                var strHeader = Encoding.GetEncoding(1252).GetString(headerFile);
                var headerParts = strHeader.Split('-');
                if (headerParts[0].Equals("Dorvinex"))
                    if (headerParts[3].Equals("GUARDE2"))
                    {
                        // Parts after index 4 are ignored. A header with fewer than five '-'
                        // parts, or a part 4 that is not a number, throws into the catch below.
                        var strCrc = headerParts[4].Replace("*", string.Empty);
                        int crc = Convert.ToInt32(strCrc);

                        var fileCrc = HdlcPacket.CreateCrc16(dataFile, 0, dataFile.Length);

                        if (fileCrc == crc)
                            return true;
                    }
                return false;
            }
            catch (Exception ex)
            {
                // Disconnect runs before the rethrow, so a caller that catches the error must call
                // Connect again.
                Logger.Log(System.Diagnostics.TraceEventType.Error, ex.Message);
                Disconnect();

                throw;
            }
        }

        /// <summary>
        /// Reads the socket on a thread of its own, at most 512 bytes at a time, for as long as it is open (Mono hands
        /// socket callbacks on late, by seconds at times), and gives the bytes to the connection that sent last on the
        /// socket. Framing is left to the readers; a receive timeout only starts the next read. The log line dumps the
        /// whole 512-byte buffer, not just the bytes read.
        /// </summary>
        private void Receive(StateObject state)
        {
            new System.Threading.Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        int bytesRead;
                        try
                        {
                            // Blocks for at most the 1000 ms receive timeout set in
                            // CreateNewSocket.
                            bytesRead = state.workSocket.Receive(state.buffer, 0, StateObject.BufferSize, SocketFlags.None);
                        }
                        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut || ex.SocketErrorCode == SocketError.WouldBlock)
                        {
                            continue;
                        }
                        // Zero bytes means the stream was closed, either by the peer or by a local
                        // Close in Disconnect or RemoveFromActiveSocketsList.
                        if (bytesRead <= 0)
                            break;
                        Logger.Log(System.Diagnostics.TraceEventType.Verbose, "Byte Recieved");
                        Logger.Log(System.Diagnostics.TraceEventType.Verbose, CreatePacketLogString(state.buffer));
                        // bytesRead is passed along so that only the filled part of the reused
                        // buffer is handed on.
                        AddRecievedBytes(state.workSocket, state.buffer, bytesRead);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(System.Diagnostics.TraceEventType.Verbose, "TCPIPConnection receive ended: " + ex.Message);
                }
                // Runs on every way out of the loop, whether the close was clean or an exception
                // occurred, so the port is released once the thread ends.
                ReleasePort(state.workSocket);
            }) { IsBackground = true }.Start();
        }

        public byte[] DateTimeToBytesGuardE2(DateTime value)
        {
            // The year is written in hex, low byte first. For example, 2024 is 0x7E8, which gives
            // the bytes 0xE8 and 0x07, followed by one byte each for month, day, hour, minute and
            // second. Years below 256 leave no high part and throw.
            string year = value.Year.ToString("X");
            string firstYearPart = year.Substring(year.Length - 2, 2);
            string secondYearPart = year.Substring(0, year.Length - 2);
            var dtBytes = new byte[7];
            dtBytes[0] = (byte)Convert.ToInt32(firstYearPart, 16);
            dtBytes[1] = (byte)Convert.ToInt32(secondYearPart, 16);
            dtBytes[2] = Convert.ToByte(value.Month);
            dtBytes[3] = Convert.ToByte(value.Day);
            dtBytes[4] = Convert.ToByte(value.Hour);
            dtBytes[5] = Convert.ToByte(value.Minute);
            dtBytes[6] = Convert.ToByte(value.Second);

            return dtBytes;
        }

        /// <summary>
        /// Prepending in reverse order gives data[0] first: {0x12, 0x34, 0xAB, 0x05} becomes
        /// "1234AB05". An array with fewer than four bytes throws.
        /// </summary>
        private static string BytesToNumber(byte[] data)
        {
            var num = string.Empty;

            num = data[3].ToString("X2") + num;
            num = data[2].ToString("X2") + num;
            num = data[1].ToString("X2") + num;
            num = data[0].ToString("X2") + num;

            return num;
        }

        /// <summary>
        /// Treats the value as seconds since 1970-01-01 UTC and returns a UTC DateTime; negative
        /// values fall before 1970.
        /// </summary>
        private DateTime FromUnixTime(long unixTime)
        {
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return epoch.AddSeconds(unixTime);
        }

        /// <summary>
        /// Reverses the bits inside each hex digit while keeping the digits in order. Byte 0
        /// becomes the leading number (0–255, unpadded), and bytes 1–2 become a five-digit tail
        /// (0–65535). For example, {0x12, 0x34, 0x56} gives 132 and 49830, so the result is
        /// 13249830.
        /// </summary>
        private long ConvertTo3_5Digit(byte[] input)
        {
            string zerobyteHex = input[0].ToString("X");
            if (zerobyteHex.Length < 2)
                zerobyteHex = "0" + zerobyteHex;

            var securityCode = zerobyteHex;

            string firstbyteHex = input[1].ToString("X");
            if (firstbyteHex.Length < 2)
                firstbyteHex = "0" + firstbyteHex;

            string lastbyteHex = input[2].ToString("X");
            if (lastbyteHex.Length < 2)
                lastbyteHex = "0" + lastbyteHex;

            string numPart = firstbyteHex + lastbyteHex;

            // Digit '1' becomes "0001" and is reversed to "1000"; digit '2' becomes "0100". Joined
            // as "10000100", they give 132.
            string securityCodeFirstPart = HexToBinary(securityCode[0].ToString());
            securityCodeFirstPart = ReverseString(securityCodeFirstPart);

            string securityCodeSecondPart = HexToBinary(securityCode[1].ToString());
            securityCodeSecondPart = ReverseString(securityCodeSecondPart);

            string numPart0 = HexToBinary(numPart[0].ToString());
            numPart0 = ReverseString(numPart0);

            string numPart1 = HexToBinary(numPart[1].ToString());
            numPart1 = ReverseString(numPart1);

            string numPart2 = HexToBinary(numPart[2].ToString());
            numPart2 = ReverseString(numPart2);

            string numPart3 = HexToBinary(numPart[3].ToString());
            numPart3 = ReverseString(numPart3);

            var fisrtSecurityPart = Convert.ToInt32((securityCodeFirstPart + securityCodeSecondPart), 2).ToString(CultureInfo.InvariantCulture);
            // The four reversed digits of "3456" join to 1100 0010 1010 0110, which is 0xC2A6 =
            // 49830. PadLeft keeps the tail at five digits, so 7 becomes "00007".
            var SecondSecurityPart = Convert.ToInt32((numPart0 + numPart1 + numPart2 + numPart3), 2).ToString(CultureInfo.InvariantCulture).PadLeft(5, '0');

            return Convert.ToInt64(fisrtSecurityPart + SecondSecurityPart);
        }

        /// <summary>
        /// Turns one hex digit into a 4-character binary string, for example "5" into "0101". Only
        /// the lowest byte of the parsed value is kept, and callers here pass a single digit.
        /// </summary>
        private static string HexToBinary(string hexValue)
        {
            // Convert the HEX string back to an unsigned Integer
            ulong value = ulong.Parse(hexValue, System.Globalization.NumberStyles.HexNumber);

            // Save the unsigned Int into memory (Little Endian)
            byte[] bytes = BitConverter.GetBytes(value);

            // Create a binary value based on the first byte
            // Note that this first byte is what the the HEX was converted into!
            // Bytes 1-7 are 0 'in this case'
            string returnValue = string.Empty;
            // Drops leading zeros, so "1" comes out as "1" and is padded back to "0001" below.
            returnValue = Convert.ToString(bytes[0], 2);  // Base 2 = Binary

            // String.Format/ToString will remove preceding zero's, so let's put them back!
            string preceding = string.Empty;
            if (returnValue.Length < 4)  // Binary is base 2, so 4 chars = 1 hex digit
            {
                for (int i = 0; i < (4 - returnValue.Length); i++)
                {
                    preceding += "0";
                }
            }
            // Add the preceding zero's
            returnValue = preceding + returnValue;

            // Return the 'hex to binary' value
            return returnValue;
        }

        /// <summary>
        /// Pads the input to four characters with leading zeros, then reverses it: "1" becomes
        /// "0001" and then "1000". Longer inputs are reversed without padding.
        /// </summary>
        private string ReverseString(string input)
        {
            var precedingZero = string.Empty;
            if (input.Length < 4)
            {
                for (var i = 0; i < 4 - input.Length; i++)
                    precedingZero += "0";

                input = precedingZero + input;
            }

            var reverseString = string.Empty;
            for (var i = input.Length - 1; i > -1; i--)
            {
                reverseString += input[i].ToString(CultureInfo.InvariantCulture);
            }
            return reverseString;
        }
    }
}
