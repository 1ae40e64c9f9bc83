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
    public class NewTcpipConnection : NewConnection
    {
        /// <summary>
        /// SocketsList holds one socket entry per host. Every instance that connects to the same IP
        /// shares that entry and its command locks. All access goes through SocketsListLock.
        /// </summary>
        private static readonly object SocketsListLock = new object();
        private static readonly List<NewPortData> SocketsList = new List<NewPortData>();
    private Socket _socket;
        private string _host;
        private int _port;
        private int _baudRate;
        private System.Windows.Forms.Timer _timer;

        public new int Port
        {
            get { return _port; }
            set { _port = value; }
        }

        public string IP { get { return _host; } set { _host = value; } }
        public NetworkModuleType NetworkModuleType { get; set; }
        public bool IsProtected { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }

        public int MaxPacketSize = 512;
        private int _retryCount = 3;
        private StateObject state = new StateObject(); // Receive buffer.
        /// <summary>
        /// Static, so it is shared by all instances and all hosts.
        /// </summary>
        private static ManualResetEvent receiveDone = new ManualResetEvent(false);
        private static String response = String.Empty;

        public NewTcpipConnection()
        {
            ReadTimeout = 3000;
            ReadInCompleteTimeOut = 3000;
            WriteTimeout = 1000;
            _host = "127.0.0.1";
            _port = 1001;
            CreateTimer();
        }

        public NewTcpipConnection(string ip, int port, int readTimeOut, int writeTimeOut)
        {
            ReadTimeout = readTimeOut;
            ReadInCompleteTimeOut = readTimeOut;
            WriteTimeout = writeTimeOut;
            _host = ip;
            _port = port;
            CreateTimer();

            Logger.Log(System.Diagnostics.TraceEventType.Verbose, "Create TCPIP connention with this properties in TCPIPConnection class constructor: " + Environment.NewLine + "Host Name: " + _host + Environment.NewLine +
                "BaudRate: " + _port.ToString() + Environment.NewLine +
                "ReadTimeout: " + ReadTimeout.ToString() + Environment.NewLine +
                "WriteTimeout: " + writeTimeOut.ToString() + Environment.NewLine
                );
        }

        public NewTcpipConnection(string ip, int port, int readTimeOut, int writeTimeOut, int readInCompleteTimeout)
        {
            ReadTimeout = readTimeOut;
            WriteTimeout = writeTimeOut;
            ReadInCompleteTimeOut = readInCompleteTimeout;
            _host = ip;
            _port = port;
            CreateTimer();

            Logger.Log(System.Diagnostics.TraceEventType.Verbose, "Create TCPIP connention with this properties in TCPIPConnection class constructor: " + Environment.NewLine + "Host Name: " + _host + Environment.NewLine +
                "BaudRate: " + _port.ToString() + Environment.NewLine +
                "ReadTimeout: " + ReadTimeout.ToString() + Environment.NewLine +
                "WriteTimeout: " + writeTimeOut.ToString() + Environment.NewLine +
                "readInCompleteTimeout: " + ReadInCompleteTimeOut.ToString() + Environment.NewLine
                );
        }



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
        /// Tries the host as a literal IPv4 address first. If that fails, it resolves the name
        /// through DNS and uses the first address that connects.
        /// </summary>
        private Socket ConnectSocket()
        {
            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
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
                    Socket tempSocket = new Socket(ipe.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

                    // A connect failure here throws instead of moving on to the next resolved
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

        private NewPortData CreateNewSocket()
        {
            _socket = ConnectSocket();
            _socket.ReceiveTimeout = 1000;
            _socket.SendTimeout = WriteTimeout;
            _socket.ReceiveBufferSize = ReadBufferSize;
            _socket.SendBufferSize = WriteBufferSize;
            _socket.NoDelay = true;
            state.workSocket = _socket;
            NewPortData newData = new NewPortData(new object(), new object(), new object(), new object(), _socket, IP, false);
            lock (SocketsListLock)
            {
                SocketsList.Add(newData);
            }
            return newData;
        }

        /// <summary>
        /// Always drops any listed socket for this IP and opens a new one. The connection then
        /// takes the entry's locks so all users of the host are serialized on them.
        /// </summary>
        private void CreateAndConnectSocket()
        {
            NewPortData newData = GetFromActiveSocketsList(IP);
            if (newData != null)
                RemoveFromActiveSocketsList(IP);
            newData = CreateNewSocket();
            if (newData == null ||
                !((Socket)newData.Port).Connected)
            {
                if (newData != null)
                    RemoveFromActiveSocketsList(IP);
                newData = CreateNewSocket();
            }
            else
            {
                _socket = (Socket)newData.Port;
                _socket.SendTimeout = WriteTimeout;
                if (!IsSocketConnected())
                {
                    RemoveFromActiveSocketsList(IP);
                    newData = CreateNewSocket();
                }
            }
            ConnectionPortData = newData;
            // Registers this instance on the entry. Disconnect closes the socket only when the
            // count of active connections on the entry falls back to zero.
            ConnectionPortData.AddActiveNewConnections(this);
            SendCommandLock = newData.SendCommandLock;
            GetResultLock = newData.GetResultLock;
            SendCommandAndGetResultLock = newData.SendCommandAndGetResultLock;
            SendCommandAndGetResultExtendedLock = newData.SendCommandAndGetResultExtendedLock;
            Initialized = newData.Initialized;
        }

        /// <summary>
        /// Probes the link by sending two single zero bytes. A closed connection usually shows only
        /// on the second send, so a single probe is not enough. The peer receives these bytes as
        /// data.
        /// </summary>
        private bool IsSocketConnected()
        {
            
            try
            {
                if (_socket.Connected == false)
                    return false;

                // This is how you can determine whether a socket is still connected.
                
                    byte[] tmp = new byte[1];
                    _socket.Send(tmp);
                    _socket.Send(tmp);

                    // Connected socket.
                    return true;

            }
            catch
            {
                // These exceptions seem to be normal if the connection was actually closed.
                return false;
            }
        }


        /// <summary>
        /// A dead or missing socket is rebuilt before use. For a protected module the login is
        /// checked and then logged out again right away. The catch-all at the end logs without
        /// rethrowing, so other failures leave the connection silently unconnected.
        /// </summary>
        public override void Connect()
        {
            try
            {
                if (_socket == null)
                    CreateAndConnectSocket();
                else if (!IsSocketConnected())
                    CreateAndConnectSocket();

                if (IsProtected)
                {
                    if (NetworkModuleType == NetworkModuleType.Tibbo)
                    {
                        if (!NewTibboDS.Login(this, Password))
                        {
                            Disconnect();
                            // Thrown after Disconnect so the shared socket entry is released
                            // before the caller sees the login failure.
                            throw new TibboDSLoginException();
                        }
                        else
                            NewTibboDS.Logout(this);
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
        }

        /// <summary>
        /// base.Disconnect runs first. The shared socket is closed and unlisted only when this was
        /// the last active connection on it; otherwise only this instance drops its reference.
        /// </summary>
        public override void Disconnect()
        {
            base.Disconnect();

            //-- The shared socket is closed only when the last connection using it is removed.
            if (ConnectionPortData != null)
            {
                ConnectionPortData.RemoveActiveNewConnections(this);
                lock (SocketsListLock)
                {
                    if (ConnectionPortData.ActiveConnectionsCount == 0)
                    {
                        _socket.Close();
                        SocketsList.Remove(ConnectionPortData);
                        ConnectionPortData = null;
                    }
                }
            }
            _socket = null;
        }    
        
        
        public override bool Connected
        {
            get { return _socket != null && _socket.Connected; }
        }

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

        /// <summary>
        /// Payloads shorter than MaxPacketSize go out in one send. Longer ones go in MaxPacketSize
        /// chunks with a 20 ms pause between them. Example: 1100 bytes with the size at 512 go out
        /// as 512, 512 and 76. Exceptions other than socket and disposed errors are logged and
        /// swallowed.
        /// </summary>
        protected override void Write(byte[] buffer, int offset, int count)
        {
            try
            {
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
                Logger.Log(System.Diagnostics.TraceEventType.Error, "Exception Generated in TCPIPConnection class, Write method: " + System.Environment.NewLine + ex.Message);
            }
        }

        public override int BaudRate
        {
            // Queried from the module once and cached. While the cache holds 0, each get asks the
            // module again. Modules of any other type always report 0.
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
                // Rounds down to the nearest supported rate. Example: 50000 becomes 38400, and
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

                if (NetworkModuleType == NetworkModuleType.Tibbo)
                    SetTibboDsBaudRate(newBaudRate);
            }
        }

        /// <summary>
        /// Drops this connection first, then retries each set once and resets the module. The
        /// cached rate changes even if both set attempts failed.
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
                    _baudRate = newBaudrate;
                    ds.Reset();
                    WaitForTibboDsToBeReady();
                }
            }
        }

        /// <summary>
        /// Gives the module RetryCount windows of ReadTimeout milliseconds each to accept a
        /// connection again after a reset, polling every 50 ms.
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
                        ds.Connect(IP);
                        connectionOk = true;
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

                    // Environment.TickCount wraps after about 24.9 days. When the end value is
                    // lower than the start, the elapsed time is taken across the wrap.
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

        public override bool Initialize()
        {

            return true;
        }

        public override bool FinalizeConnection()
        {

            return true;
        }

        /// <summary>创建定时器
        /// </summary>
        private void CreateTimer()
        {
            state = new StateObject();
            _timer = new System.Windows.Forms.Timer();
            _timer.Interval = 10;
            _timer.Tick += TimerOnTick;
            _timer.Start();
            _timer.Enabled = true;
        }

        /// <summary>定时器触发时接收数据
        /// </summary>
        /// <param name="sender">发送者</param>
        /// <param name="eventArgs">参数</param>
        private void TimerOnTick(object sender, EventArgs eventArgs)
        {
            _timer.Enabled = false; ;
            _timer.Stop();

            try
            {
                lock (_inRecievingLock)
                {
                    if (_socket == null)
                        return;

                    Receive();
                    // receiveDone is static, so a Set from any instance, including the Set at the
                    // end of GetResult or SendCommandAndGetHdlcResult, can release this wait.
                    receiveDone.WaitOne();
                }
            }
            catch (Exception ex)
            {
                Logger.Log(System.Diagnostics.TraceEventType.Error, "Exception Generated in EthernetConnection class, Read method" + Environment.NewLine + ex.Message);
            }
            finally
            {
                // Restarts polling every 10 ms whether or not the receive succeeded.
                _timer.Enabled = true;
                _timer.Start();
            }
        }

        /// <summary>
        /// The count check runs outside the list lock, so the read of element 0 can race with
        /// another consumer.
        /// </summary>
        private byte[] GetFirstRecievedPacket()
        {
            if (_recieveDataList.Count > 0)
            {
                var firstReceiveData = _recieveDataList[0];
                lock (_recievedDataListLock)
                {
                    _recieveDataList.RemoveAt(0);
                }
                return firstReceiveData;
            }
            return null;
        }

        /// <summary>
        /// Returns and removes the first queued packet whose bytes at startIndex match
        /// compareArray. A packet shorter than startIndex plus the compare length makes Array.Copy
        /// throw.
        /// </summary>
        private byte[] GetSpecificRecievedPacket(int startIndex, byte[] compareArray)
        {
            byte[] firstReceiveData = null;
            lock (_recievedDataListLock)
            {
                foreach (var recieve in _recieveDataList)
                {
                    var specificReceive = new byte[compareArray.Length];
                    Array.Copy(recieve, startIndex, specificReceive, 0, compareArray.Length);
                    var equals = true;

                    for (var i = 0; i < compareArray.Length; i++)
                    {
                        if (compareArray[i] != specificReceive[i])
                        {
                            equals = false;
                            break;
                        }
                    }

                    if (equals)
                    {
                        firstReceiveData = recieve;
                        _recieveDataList.Remove(recieve);
                        break;
                    }
                }
            }
            return firstReceiveData;
        }

        protected override void FlushSerialPort()
        {
            try
            {
                lock (_recievedBytesRepositoryLock)
                {
                    _recievedBytesRepository = new byte[0];
                }
                lock (_recievedDataListLock)
                {
                    _recieveDataList.Clear();
                }
            }
            catch (Exception ex)
            {
                Logger.Log(System.Diagnostics.TraceEventType.Error, ex.Message);
            }
        }

        /// <summary>
        /// Serialized per host by _sendCommandLock. Each send attempt polls up to
        /// retryCountForGetHdlcPacket times, sleeping sleepBetweenGetResult ms before each poll.
        /// Example with the defaults: 5 polls of 100 ms plus a 500 ms pause, about 1 s per attempt.
        /// Returns null when every attempt fails.
        /// </summary>
        public override string SendCommandAndGetResult(string command, bool clearRecieveDataList = false, int searchStartIndex = 0, byte[] compareArray = null, int retryCountForSend = 1, int retryCountForGetHdlcPacket = 5, int sleepBetweenGetResult = 100, bool packetRecieveMode = true)
        {
            lock (_sendCommandLock)
            {
                var currentRetry = 0;

                for (var retry = 0; retry < retryCountForSend; retry++)
                {
                    try
                    {
                        if (currentRetry > 0)
                        {
                            Logger.Log(System.Diagnostics.TraceEventType.Verbose, "Retry Sending");
                            // Stale bytes from the failed attempt are cleared so they are not read
                            // as the reply to the resend.
                            FlushSerialPort();
                        }

                        SendCommand(command, clearRecieveDataList, true, true);
                        currentRetry++;

                        for (var getHdlcPacketRetry = 0;
                            getHdlcPacketRetry < retryCountForGetHdlcPacket;
                            getHdlcPacketRetry++)
                        {
                            Thread.Sleep(sleepBetweenGetResult);

                            if (_recieveDataList.Count > 0)
                            {
                                var receiveData = compareArray == null
                                    ? GetFirstRecievedPacket()
                                    : GetSpecificRecievedPacket(searchStartIndex, compareArray);

                                if (receiveData != null)
                                {
                                    return Encoding.Default.GetString(receiveData);
                                }
                            }
                            else
                            {
                                lock (_recievedBytesRepositoryLock)
                                {
                                    if (_recievedBytesRepository.Length != 0)
                                        ProcessRecievedData(packetRecieveMode);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Log(System.Diagnostics.TraceEventType.Error, ex.Message);
                    }
                    Thread.Sleep(500);
                }
            }
            return null;
        }

        /// <summary>设置发送命令
        /// </summary>
        /// <param name="command">命令</param>
        /// <param name="clearRecieveDataList">清除接收列表</param>
        /// <param name="encodePacket">是否按协议编码</param>
        /// <param name="hasHeaderAndCrc">是否带头部</param>
        public override void SendCommand(string command, bool clearRecieveDataList, bool encodePacket, bool hasHeaderAndCrc = true)
        {
            if (clearRecieveDataList)
                FlushSerialPort();

            // Encoded packets go through the owner's protocol. Raw strings with a header and CRC
            // are sent as code page 1252 bytes, and those without are treated as hex text.
            lock (_sendCommandLock)
            {
                var buffer = encodePacket ? Owner.Protocol.EncodePacket(command) :
                               hasHeaderAndCrc ?
                               Encoding.GetEncoding(1252).GetBytes(command) :
                               StringToByteArray(command);
                Write(buffer, 0, buffer.Length);
            }
        }

        /// <summary>
        /// Parses pairs of hex digits. A string of odd length gives an empty array, and a non-hex
        /// pair throws.
        /// </summary>
        static private byte[] StringToByteArray(string hex)
        {
            var retByteList = new List<byte>();

            if (hex.Length % 2 == 0)
            {
                for (int index = 0; index < hex.Length - 1; index += 2)
                    retByteList.Add(Convert.ToByte(hex.Substring(index, 2), 16));
            }

            return retByteList.ToArray();
        }

        /// <summary>
        /// Returns the raw packet as code page 1252 text. When the protocol is HDLC, buffer briefly
        /// holds the parsed data but is then overwritten with the raw packet bytes.
        /// </summary>
        public override string GetResult(out byte[] buffer, bool packetRecieveMode, int retryCountForHdlcPacket = 5, int sleepBetweenGetResult = 100, int searchStartIndex = 0, byte[] compareArray = null)
        {
            buffer = new byte[0];

            for (var i = 0; i < retryCountForHdlcPacket; i++)
            {
                Thread.Sleep(sleepBetweenGetResult);

                if (_recieveDataList.Count > 0)
                {
                    var receiveData = compareArray == null ? GetFirstRecievedPacket() : GetSpecificRecievedPacket(searchStartIndex, compareArray);

                    if (receiveData != null)
                    {
                        if (Owner.Protocol is Hdlc)
                        {
                            HdlcPacket result;
                            if (TryParse(receiveData, 0, receiveData.Length, out result))
                            {
                                buffer = result.GetData();
                            }
                        }

                        buffer = receiveData;

                        return Encoding.GetEncoding(1252).GetString(receiveData);
                    }
                }
                else if (_recievedBytesRepository.Length != 0)
                    ProcessRecievedData(packetRecieveMode);
            }
            return null;
        }

        /// <summary>
        /// Polls before sleeping, unlike the overload above. A packet counts as a result only when
        /// it parses and carries non-empty data; other packets are consumed and dropped.
        /// </summary>
        public override HdlcPacket GetResult(int test, out byte[] buffer, bool packetRecieveMode, int retryCountForHdlcPacket = 5, int sleepBetweenGetResult = 100, int searchStartIndex = 0, byte[] compareArray = null)
        {
            buffer = new byte[0];
            for (var i = 0; i < retryCountForHdlcPacket; i++)
            {
                if (_recieveDataList.Count > 0)
                {
                    var receiveData = compareArray == null ? GetFirstRecievedPacket() : GetSpecificRecievedPacket(searchStartIndex, compareArray);

                    if (receiveData != null)
                    {
                        HdlcPacket result = null;

                        if (TryParse(receiveData, 0, receiveData.Length, out result))
                            buffer = result.GetData();

                        if (buffer != null && buffer.Length != 0)
                            return result;
                    }
                }
                else if (_recievedBytesRepository.Length != 0)
                    ProcessRecievedData(packetRecieveMode);

                Thread.Sleep(sleepBetweenGetResult);
            }

            receiveDone.Set();
            return null;
        }

        public override void Dispose()
        {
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

        private Exception ExceptionHelper(string description)
        {
            return _recievebyteFlag
                ? new InvalidRecordException(description + " : Invalid Received Data")
                : new HardwareException(description + " : No Data");
        }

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
                        var strCrc = headerParts[4].Replace("*", string.Empty);
                        int crc = Convert.ToInt32(strCrc);

                        var fileCrc = CreateCrc16(dataFile, 0, dataFile.Length);

                        if (fileCrc == crc)
                            return true;
                    }
                return false;
            }
            catch (Exception ex)
            {
                Logger.Log(System.Diagnostics.TraceEventType.Error, ex.Message);
                Disconnect();

                throw;
            }
        }

        /// <summary>
        /// Cuts every complete frame, from one 0x7E to the next 0x7E inclusive, out of the receive
        /// repository and queues it. Bytes after the last flag stay in the repository until more
        /// data arrives. Example: with bytes 7E 01 7E 02 the frame 7E 01 7E is queued and 02 is
        /// left behind.
        /// </summary>
        private void ProcessRecievedData(bool packetRecieveMode = true)
        {
            var flagIndex = new List<int>();

            lock (_recievedBytesRepositoryLock)
            {

                int index;

                for (index = 0; index < _recievedBytesRepository.Length; index++)
                {
                    if (_recievedBytesRepository[index] == 0x7E)
                        flagIndex.Add(index);
                }

                while (flagIndex.Count > 1)
                {
                    // The frame runs from the first flag to the second flag inclusive, so its
                    // length is the flag distance plus one. For flags at 0 and 5 the frame is 6
                    // bytes long.
                    var recievePacket = new byte[flagIndex[1] - flagIndex[0] + 1];
                    Array.Copy(_recievedBytesRepository, flagIndex[0], recievePacket, 0, recievePacket.Length);

                    _recieveDataList.Add(recievePacket);

                    _recievebyteFlag = false;

                    var firstRemnantOfRecievedPacket = new byte[0];

                    if (flagIndex[0] > 0)
                    {
                        firstRemnantOfRecievedPacket = new byte[flagIndex[0]];
                        Array.Copy(_recievedBytesRepository, 0, firstRemnantOfRecievedPacket, 0, firstRemnantOfRecievedPacket.Length);
                    }


                    var secondRemnantOfRecievedPacket = new byte[0];
                    if (flagIndex[1] < _recievedBytesRepository.Length - 1)
                    {
                        secondRemnantOfRecievedPacket = new byte[_recievedBytesRepository.Length - 1 - flagIndex[1]];
                        Array.Copy(_recievedBytesRepository, flagIndex[1] + 1, secondRemnantOfRecievedPacket, 0, secondRemnantOfRecievedPacket.Length);
                    }


                    // The repository is rebuilt from the bytes before the first flag and the bytes
                    // after the second flag.
                    _recievedBytesRepository = new byte[0];

                    if (firstRemnantOfRecievedPacket.Length != 0)
                    {
                        // This only resizes the array to hold the leading remnant; its bytes are
                        // not copied in here, so those positions stay zero.
                        Array.Resize(ref _recievedBytesRepository, firstRemnantOfRecievedPacket.Length);
                    }

                    if (secondRemnantOfRecievedPacket.Length != 0)
                    {
                        var oldLen = _recievedBytesRepository.Length;
                        Array.Resize(ref _recievedBytesRepository, oldLen + secondRemnantOfRecievedPacket.Length);
                        Array.Copy(secondRemnantOfRecievedPacket, 0, _recievedBytesRepository, oldLen, secondRemnantOfRecievedPacket.Length);
                    }



                    // Both flags of the consumed frame are dropped. The remaining indices are
                    // shifted back by the frame length so they point into the rebuilt repository.
                    flagIndex.RemoveAt(0);
                    flagIndex.RemoveAt(0);

                    for (int i = 0; i < flagIndex.Count; i++)
                    {
                        flagIndex[i] = flagIndex[i] - recievePacket.Length;
                    }
                }
            }
        }



        /// <summary>
        /// The command bytes are turned into a string with the system default code page before
        /// being sent. The first queued packet that parses is returned along with its data.
        /// </summary>
        public override HdlcPacket SendCommandAndGetHdlcResult(byte[] command, out byte[] data, bool clearRecieveDataList, int retryCountForSend = 1,
            int retryCountForGetHdlcPacket = 5, int sleepBetweenGetResult = 100)
        {
            data = new byte[0];

            lock (_sendCommandLock)
            {
                var currentRetry = 0;

                for (var retry = 0; retry < retryCountForSend; retry++)
                {
                    try
                    {
                        if (currentRetry > 0)
                        {
                            Logger.Log(System.Diagnostics.TraceEventType.Verbose, "Retry Sending");
                            FlushSerialPort();
                        }

                        var commandStr = Encoding.Default.GetString(command);

                        SendCommand(commandStr, clearRecieveDataList, true, true);
                        currentRetry++;

                        for (var getHdlcPacketRetry = 0;
                            getHdlcPacketRetry < retryCountForGetHdlcPacket;
                            getHdlcPacketRetry++)
                        {
                            Thread.Sleep(sleepBetweenGetResult);

                            if (_recieveDataList.Count > 0)
                            {
                                var receiveData = GetFirstRecievedPacket();

                                if (receiveData != null)
                                {
                                    HdlcPacket result;
                                    if (TryParse(receiveData, 0, receiveData.Length, out result))
                                    {
                                        data = result.GetData();
                                        return result;
                                    }
                                }
                            }
                            else
                            {
                                lock (_recievedBytesRepositoryLock)
                                {
                                    if (_recievedBytesRepository.Length != 0)
                                        ProcessRecievedData();
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Log(System.Diagnostics.TraceEventType.Error, ex.Message);
                    }
                    Thread.Sleep(500);
                }
            }

            receiveDone.Set();
            return null;
        }




        /// <summary>
        /// Reads at most 512 bytes per call into the shared state buffer. ReceiveCallback always
        /// sets receiveDone, which releases the timer tick waiting on it.
        /// </summary>
        private void Receive()
        {
            try
            {
                _socket.BeginReceive(state.buffer, 0, 512, 0, ReceiveCallback, state);

            }
            catch (Exception)
            {
                throw;
            }

        }

        /// <summary>
        /// Appends only the bytesRead bytes to the repository under its lock and marks that bytes
        /// arrived. Framing is left to ProcessRecievedData. The log line dumps the whole 512-byte
        /// buffer, not just the bytes read.
        /// </summary>
        private void ReceiveCallback(IAsyncResult ar)
        {
            try
            {
                state = (StateObject)ar.AsyncState;

                var bytesRead = _socket.EndReceive(ar);

                // Data was received from the asynchronous read. 
                if (bytesRead > 0)
                {
                    lock (_recievedBytesRepositoryLock)
                    {
                        _recievebyteFlag = true;
                        if (_recievedBytesRepository == null)
                            _recievedBytesRepository = new byte[0];

                        Logger.Log(System.Diagnostics.TraceEventType.Verbose, "Byte Recieved");
                        Logger.Log(System.Diagnostics.TraceEventType.Verbose, CreatePacketLogString(state.buffer));
                        var oldLen = _recievedBytesRepository.Length;
                        Array.Resize(ref _recievedBytesRepository, oldLen + bytesRead);
                        Array.Copy(state.buffer, 0, _recievedBytesRepository, oldLen, bytesRead);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // Set in finally so the timer thread blocked on receiveDone is released even when
                // EndReceive throws.
                receiveDone.Set();
            }
        }

        /// <summary>
        /// Turns any parse failure into false with a null result after logging it, so callers must
        /// check the return value before using result.
        /// </summary>
        public static bool TryParse(byte[] buffer, int offset, int count, out HdlcPacket result)
        {
            try
            {
                result = Parse(buffer, offset, count);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log(System.Diagnostics.TraceEventType.Error, ex.Message);
                result = null;
                return false;
            }
        }

        /// <summary>
        /// Throws when the decoded length minus 7 differs from the packet's declared data length,
        /// or when the CRC fails. The 7 is the frame overhead counted around the data once the
        /// flags are removed.
        /// </summary>
        public static HdlcPacket Parse(byte[] buffer, int offset, int count)
        {
            var convertedBuffer = HdlcToBytes(buffer, offset, count);
            var result = new HdlcPacket(convertedBuffer);

            if (convertedBuffer.Length - 7 != result.DataLength)
                throw new InvalidDataInRecordException("Invalid Packet Lenght : " + Encoding.GetEncoding(1252).GetString(buffer));
            if (!PacketCrcIsValid(convertedBuffer))
                throw new InvalidDataInRecordException("Invalid Packet Crc : " + Encoding.GetEncoding(1252).GetString(buffer));

            return result;
        }

        /// <summary>
        /// Strips the first and last byte (the 0x7E flags) and undoes byte stuffing: 0x7D 0x5E
        /// becomes 0x7E and 0x7D 0x5D becomes 0x7D. Example: 7E 01 7D 5E 02 7E decodes to 01 7E 02.
        /// An escape byte followed by any other value adds nothing to the output.
        /// </summary>
        private static byte[] HdlcToBytes(IList<byte> buffer, int offset, int count)
        {
            var list = new List<byte>();

            var num = 1;
            while (num < count - 1)
            {
                if (buffer[num + offset] == 125)
                {
                    num++;

                    switch (buffer[num + offset])
                    {
                        case 94:
                            list.Add(0x7E);
                            break;
                        case 93:
                            list.Add(0x7D);
                            break;
                    }
                }
                else
                    list.Add(buffer[num + offset]);
                num++;
            }

            return list.ToArray();
        }

        /// <summary>
        /// The last two bytes of a decoded packet hold the CRC with the low byte first. The CRC
        /// covers every byte before them.
        /// </summary>
        private static bool PacketCrcIsValid(IList<byte> buffer)
        {
            var crc = CreateCrc16(buffer, 0, buffer.Count - 2);
            var high = (byte)((crc >> 8) & 0xFF);
            var low = (byte)(crc & 0xFF);
            var indexOfCrc = buffer.Count - 2;
            return (buffer[indexOfCrc] == low && buffer[indexOfCrc + 1] == high);
        }

        /// <summary>
        /// CRC-16 with the reflected polynomial 0xA001 and an initial value of 0xFFFF, with no
        /// final XOR. The loop runs from offset up to count, so count acts as an end index, not a
        /// length. Every caller shown passes offset 0, where the two readings agree.
        /// </summary>
        private static ushort CreateCrc16(IList<byte> buffer, int offset, int count)
        {
            ushort crc = 0xFFFF;

            for (var i = offset; i < count; i++)
            {
                crc = (ushort)(crc ^ buffer[i]);

                for (var j = 0; j < 8; j++)
                {
                    var b = crc;
                    crc >>= 1;
                    if ((b & 1) != 0)
                        crc = (ushort)(crc ^ 0xA001);
                }
            }
            return crc;
        }


        /// <summary>
        /// The year is split through its hex form into a low byte and a high byte. Example: 2024 is
        /// 0x7E8, giving bytes E8 then 07. The month, day, hour, minute and second follow as single
        /// bytes.
        /// </summary>
        public byte[] DateTimeToBytesGuardE2(DateTime value)
        {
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
        /// Formats the first four bytes as hex with byte 0 first. Example: 12 34 56 78 gives
        /// "12345678".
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

        private DateTime FromUnixTime(long unixTime)
        {
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return epoch.AddSeconds(unixTime);
        }

        /// <summary>
        /// Every hex nibble of the first three bytes is turned into bits and reversed. Byte 0 gives
        /// the leading number, and bytes 1 and 2 give a 16-bit number padded to five digits.
        /// Example: 0x10, 0x00, 0x01 gives 8 and 00008, so the result is 800008.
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
            var SecondSecurityPart = Convert.ToInt32((numPart0 + numPart1 + numPart2 + numPart3), 2).ToString(CultureInfo.InvariantCulture).PadLeft(5, '0');

            return Convert.ToInt64(fisrtSecurityPart + SecondSecurityPart);
        }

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
        /// Left-pads to 4 characters and then reverses. Example: "0001" becomes "1000".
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
