/*
 * Receives records from an online encoder over either a serial port or a TCP connection and raises
 * them as GetRecordRaised events carrying the decoded ASCII text. On TCP, Connect sets _continue
 * and calls ConnectToServer, which starts an asynchronous read loop in ReadCallback. Any read
 * failure closes the link, and ScheduleReconnect retries after five seconds for as long as
 * _continue stays true. An optional heartbeat sends a one-byte ping every three seconds and
 * reports a network error when more than ten seconds pass without activity. The shared
 * _errorRaised flag lets one error event through until a connect, ping or raised record clears it;
 * on serial, the DataReceived handler decodes fifteen-byte reads.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Timer = System.Threading.Timer;
using System.Timers;
using System.Text;

namespace TorleTor
{
    public class OnlineEncoder : IDisposable
    {
        /// <summary>
        /// Used in three roles, all in milliseconds: the reconnect delay, the TCP stream and socket
        /// timeouts, and the wait for the serial receive lock.
        /// </summary>
        private const int LockTimeout = 5000;
        private const int MaxPacketSize = 512;
        private const int ReadBufferSize = 204800;
        private const int WriteBufferSize = 8192;
        private const int BaudRate = 19200;
        private const int WriteTimeout = 2000;
        /// <summary>
        /// Besides being the serial read timeout, this is the 3000 ms heartbeat period in
        /// StartHeartbeat.
        /// </summary>
        private const int ReadTimeout = 3000;
        private readonly string _portName;
        private SerialPort _serialPort;
        private NetworkStream _networkStream;
        private Timer _heartbeatTimer;
        private System.Timers.Timer _reconnectTimer;
        private System.Timers.Timer _connectionCheckTimer;
        private DateTime _lastReceived;
        private bool _connected = false;
        public bool Connected { get => _connected; private set => _connected = value; }
        public bool HeartbeatEnabled { get; set; } = false;

        /// <summary>
        /// Set by the constructor and never changed afterward: true selects the serial path and
        /// false the TCP path in Connect, Disconnect and Dispose.
        /// </summary>
        private bool _hasSerial = true;
        /// <summary>
        /// While false, reconnect timers and ReadCallback return without acting, so clearing it
        /// ends the TCP read and retry loop.
        /// </summary>
        private bool _continue = false;
        private string _deviceIp = string.Empty;
        private int _devicePort = 1001;
        private TcpClient _tcpClient = null;
        /// <summary>
        /// Set when an error event is raised and cleared by a connect, a started ping or a raised
        /// record, so a lasting outage produces one error event rather than one per heartbeat.
        /// </summary>
        private bool _errorRaised = false;
        private readonly object _recieveDataListLock = new object();
        private readonly object _getRecordLock = new object();

        /// <summary>
        /// Receive buffer for every TCP BeginRead; it is also passed as the async state that
        /// ReadCallback copies from.
        /// </summary>
        private byte[] _readBuffer = new byte[1024];
        public event EventHandler<RecordEvent.RecordEventArgs> GetRecordRaised;
        public event EventHandler<RecordEvent.ErrorEventArgs> GetErrorRaised;


        public string ErrorMessage { get; set; } = string.Empty;


        #region Public

        /// <summary>
        /// Create a new instance of online encoder and set port name of encoder
        /// </summary>
        /// <param name="portName">default port address is COM3</param>
        /// <param name="enableLog">for logging operation set this to true , default is false</param>
        ///  /// <param name="logFilePath">file path for log operation , default is current directory</param>
        public OnlineEncoder(string portName, bool enableLog = false, string logFilePath = null)
        {
            _hasSerial = true;
            if (enableLog) Logger.Log(TraceEventType.Verbose, $"portName : {portName}, enableLog :{enableLog}, logFilePath : {logFilePath}");
            _portName = portName;
            if (enableLog)
            {
                // Logging is configured through static Logger members, so the most recently
                // constructed encoder decides the logging settings.
                Logger.Enable = true;
                Logger.Level = SourceLevels.All;
                if (logFilePath != null) Logger.Path = logFilePath;
            }
            else
                Logger.Enable = false;

            Logger.Log(TraceEventType.Verbose, "Create OnlineEncoder in class constructor ");
        }

        /// <summary>
        /// Create a new instance of online encoder as tcp/ip and set by ip and port of encoder
        /// </summary>
        /// <param name="deviceIp">device ip address</param>
        /// <param name="devicePort">device port default 1001</param>
        /// <param name="enableLog">for logging operation set this to true , default is false</param>
        ///  /// <param name="logFilePath">file path for log operation , default is current directory</param>
        public OnlineEncoder(string deviceIp, int devicePort = 1001, bool enableLog = false, string logFilePath = null)
        {
            // The device address is parsed only later, in Connect, so an invalid address shows up
            // there as a false result.
            _hasSerial = false;
            if (enableLog) Logger.Log(TraceEventType.Verbose, 
                $"deviceIp : {deviceIp}, devicePort : {devicePort} , enableLog :{enableLog}, logFilePath : {logFilePath}");
            _deviceIp = deviceIp;
            _devicePort = devicePort;
            _continue = false;
            if (enableLog)
            {
                Logger.Enable = true;
                Logger.Level = SourceLevels.All;
                if (logFilePath != null) Logger.Path = logFilePath;
            }
            else
                Logger.Enable = false;

            Logger.Log(TraceEventType.Verbose, "Create OnlineEncoder in class constructor ");
        }

        ~OnlineEncoder()
        {
            // For serial, Disconnect disposes the port; for TCP, it stops the timers and closes
            // the connection.
            Disconnect();
        }

        public void Start()
        {
            // Only re-enables the reconnect and read loop; it opens no connection by itself.
            _continue = true;
        }

        public void Stop()
        {
            // Cleared first, so a reconnect timer or read callback that is already running sees it
            // and returns instead of reopening the link.
            _continue = false;
            _heartbeatTimer?.Dispose();
            _heartbeatTimer = null;
            _connectionCheckTimer?.Stop();
            _connectionCheckTimer?.Dispose();
            _reconnectTimer?.Stop();
            _reconnectTimer?.Dispose();

            _networkStream?.Close();
            _tcpClient?.Close();
        }
        private void ScheduleReconnect(IPAddress ip, int port)
        {
            // Any earlier pending timer is dropped, so at most one reconnect is waiting.
            _reconnectTimer?.Stop();
            _reconnectTimer?.Dispose();
            _reconnectTimer = null;

            if (!_continue)
                return;

            // Waits LockTimeout (5 s) before the next attempt; the handler stops the timer on its
            // first tick, which makes it one-shot.
            _reconnectTimer = new System.Timers.Timer(LockTimeout);
            _reconnectTimer.Elapsed += (s, e) =>
            {
                _reconnectTimer.Stop();
                _reconnectTimer.Dispose();
                if (!_continue) {
                    return;
                }
                // A failed attempt calls ScheduleReconnect again, so retries repeat every five
                // seconds until one succeeds or _continue is cleared.
                ConnectToServer(ip, port);
            };
            _reconnectTimer.Start();
        }
        private void ConnectToServer(IPAddress ip, int port)
        {
            try
            {
                _tcpClient = new TcpClient();
                _tcpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true); // enable TCP KeepAlive
                // Connect blocks the calling thread until it succeeds or throws.
                _tcpClient.Connect(ip, port);
                _networkStream = _tcpClient.GetStream();
                _networkStream.ReadTimeout = LockTimeout;
                _tcpClient.SendTimeout = LockTimeout;
                _tcpClient.ReceiveTimeout = LockTimeout;
                // The fresh connection counts as activity, so the heartbeat does not report the
                // time spent disconnected.
                _lastReceived = DateTime.Now;
                _errorRaised = false;
                // Starts the read loop; each ReadCallback arms the next BeginRead.
                _networkStream.BeginRead(_readBuffer, 0, _readBuffer.Length, ReadCallback, _readBuffer);
            }
            catch (Exception)
            {
                // Any failure, including a refused connection, leads to a delayed retry instead of
                // propagating, so Connect sees only that the client is not connected.
                ScheduleReconnect(ip, port);
            }
        }
        public void StartHeartbeat()
        {
            if (!HeartbeatEnabled) return;
            // Fires once at once and then every ReadTimeout (3000 ms) on a thread-pool thread.
            _heartbeatTimer = new Timer(HeartbeatCheck, null, 0, ReadTimeout);
        }

        public void SendPing()
        {
            try 
            {
                if (_networkStream != null && _networkStream.CanWrite)
                {
                    byte[] heartbeat = { 0xFF };
                    // The ping is a single 0xFF byte written asynchronously; WriteCallback
                    // completes it.
                    _networkStream.BeginWrite(heartbeat, 0, heartbeat.Length, WriteCallback, null);
                    _lastReceived = DateTime.Now;
                    _errorRaised = false;
                }
            }
            catch (Exception)
            {
                // Only the first failure raises GetErrorRaised; later ones are silent until
                // _errorRaised is cleared.
                if (!_errorRaised)
                {
                    _errorRaised = true;
                    GetErrorRaised?.Invoke(this,
                            new RecordEvent.ErrorEventArgs(new RecordEvent.InstantError()
                            {
                                Data = $"قطع اتصال شبکه"
                            }));
                }
            }
        }
        private void WriteCallback(IAsyncResult ar)
        {
            try
            {
                // EndWrite rethrows any failure of the asynchronous write, which is then reported
                // through the same once-only error path.
                _networkStream.EndWrite(ar);
                _networkStream.Flush();
            }
            catch (Exception)
            {
                if (!_errorRaised)
                {
                    _errorRaised = true;
                    GetErrorRaised?.Invoke(this,
                        new RecordEvent.ErrorEventArgs(new RecordEvent.InstantError()
                        {
                            Data = $"قطع اتصال شبکه"
                        }));
                }
            }
        }
        private void HeartbeatCheck(object state)
        {
            double elapsedSeconds = 0;
            try
            {
                SendPing();
                elapsedSeconds = (DateTime.Now - _lastReceived).TotalSeconds;
                // More than ten seconds since the last activity is thrown so that the catch below
                // raises the error; the message shows the floored seconds, so 12.7 s appears as
                // 12.
                if (elapsedSeconds > 10)
                {
                    throw new Exception();
                }
            }
            catch
            {
                if (!_errorRaised)
                {
                    _errorRaised = true;
                    GetErrorRaised?.Invoke(this,
                        new RecordEvent.ErrorEventArgs(new RecordEvent.InstantError()
                        {
                            Data = $"قطع اتصال شبکه - {Math.Floor(elapsedSeconds)} ثانیه"
                        }));
                }
            }
        }

        private void ReadCallback(IAsyncResult ar)
        {
            // Once stopped, the callback returns without EndRead or a new BeginRead, which ends
            // the loop.
            if (!_continue || _networkStream == null) return;
            try
            {
                // The lock keeps two read callbacks from running at the same time.
                lock (_getRecordLock)
                {
                    if (ar.AsyncState == null) return;
                    int bytesRead = _networkStream.EndRead(ar);
                    // Zero bytes means the remote side closed the connection; throwing sends
                    // control to the catch, which closes the link and reconnects.
                    if (bytesRead == 0) throw new Exception("ارتباط قطع شد");
                    _lastReceived = DateTime.Now;
                    // Only 15- or 17-byte reads are decoded as packets; any other length is
                    // dropped.
                    if (bytesRead == 15 || bytesRead == 17)
                    {
                        // Only the bytes actually read are copied, so the decoder gets an array of
                        // exact packet length rather than the whole 1024-byte buffer.
                        byte[] response = new byte[bytesRead];
                        Array.Copy((byte[])ar.AsyncState, response, bytesRead);
                        var gNetPlus = new GNetPlus(0, 0X1);
                        // The decoder takes the array by ref, and the contents it leaves in
                        // response are what get turned into text; a false result is logged and the
                        // packet is dropped.
                        if (gNetPlus.DecodePacketOnlineEnCoder(ref response))
                        {
                            var result = System.Text.Encoding.ASCII.GetString(response);
                            // Trailing NUL bytes are trimmed; if the text is then empty, no event
                            // is raised.
                            result = result.TrimEnd(new[] { '\0' });
                            if (!String.IsNullOrEmpty(result))
                            {
                                // RecordEventArgs leaves RecordData null when the same text
                                // arrives again within the same second, so handlers can receive an
                                // event without a record.
                                GetRecordRaised?.Invoke(this,
                                new RecordEvent.RecordEventArgs(new RecordEvent.InstantRecord
                                {
                                    Data = result,
                                    DateTime = DateTime.Now,
                                }));
                                _errorRaised = false;
                            }
                            Logger.Log(TraceEventType.Verbose, "Byte Received");
                            _networkStream?.Flush();
                        }
                        else
                            Logger.Log(TraceEventType.Verbose, "Byte Received CRC Error");

                        // Both branches arm the next read, so the loop continues after accepted
                        // and rejected packets alike.
                        _networkStream?.BeginRead(_readBuffer, 0, _readBuffer.Length, ReadCallback, _readBuffer);
                    }
                    else
                    {
                        _networkStream?.Flush();
                        _networkStream?.BeginRead(_readBuffer, 0, _readBuffer.Length, ReadCallback, _readBuffer);
                    }
                }
            }
            catch (Exception) 
            {
                // Any failure closes the link and schedules a reconnect to the stored address;
                // this does nothing once _continue is false.
                _networkStream?.Close();
                _tcpClient?.Close();
                ScheduleReconnect(IPAddress.Parse(_deviceIp), _devicePort);
            }
        }


        /// <summary>
        /// Activate or deactivate serial port data receiving event
        /// </summary>
        /// <param name="activate">set it to true for activation or false for deactivation event</param>
        /// <returns> true if operation done successfully and false otherwise</returns>
        public bool SerialDataReceivingActivate(bool activate)
        {
            // Returns false before Connect has created the port. Connect already subscribes the
            // handler, and each true here adds one more subscription, so the handler then runs
            // once per subscription.
            if (_serialPort == null)
                return false;
            if (activate)
                _serialPort.DataReceived += SerialPortOnDataReceived;
            else
                _serialPort.DataReceived -= SerialPortOnDataReceived;
            return true;
        }


        /// <summary>
        /// This function connect to online encoder , you can start a new thread to connect to this device
        /// <code>
        /// OnlineEncoder onlineEncoder=new OnlineEncoder("Com1", true,"D:\\OnlineEncoderLog.txt");
        /// Task.Factory.StartNew(()=>onlineEncoder.Connect());
        /// </code>
        /// </summary>
        /// <returns></returns>
        public bool Connect()
        {
            try
            {
                Logger.Log(TraceEventType.Verbose, "Connect");

                var isConnected = false;
                if (_hasSerial)
                {
                    // 8 data bits, no parity, one stop bit and no handshake, with DTR on and RTS
                    // off.
                    _serialPort = new SerialPort
                    {
                        PortName = _portName,
                        StopBits = StopBits.One,
                        Handshake = Handshake.None,
                        DataBits = 8,
                        RtsEnable = false,
                        DtrEnable = true,
                        BaudRate = BaudRate,
                        Parity = Parity.None,
                        WriteTimeout = WriteTimeout,
                        ReadTimeout = ReadTimeout,
                        ReadBufferSize = ReadBufferSize,
                        WriteBufferSize = WriteBufferSize
                    };
                    _serialPort.ErrorReceived += SerialPortOnErrorReceived;
                    _serialPort.DataReceived += SerialPortOnDataReceived;
                    _serialPort.Open();
                    isConnected = _serialPort.IsOpen;
                }
                else
                {
                    // Reads and reconnects go on until Disconnect or Stop.
                    _continue = true;
                    ConnectToServer(IPAddress.Parse(_deviceIp), _devicePort);
                    // This reflects only the first attempt: if it failed, retries continue in the
                    // background while Connect returns false.
                    isConnected = _tcpClient?.Connected ?? false;
                    if (isConnected)
                    {
                        // The heartbeat starts only when the first attempt succeeds.
                        if (HeartbeatEnabled) StartHeartbeat();
                    }
                }
                _connected = isConnected;
                return isConnected;
            }
            catch (Exception ex)
            {
                // Any exception, such as an address that IPAddress.Parse rejects or a port that
                // fails to open, is logged, the instance is torn down and false is returned.
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                return false;
            }

        }


        /// <summary>
        /// This function disconnect  online encoder device and release all source and resources held by this object
        /// also end connection to device
        /// </summary>
        /// <returns>true if operation done correctly , false otherwise</returns>
        public bool Disconnect()
        {
            try
            {
                Logger.Log(TraceEventType.Verbose, "Disconnect");
                // Serial instances are released through Dispose; TCP instances are stopped and
                // report true.
                if (_hasSerial)
                    Dispose();
                else
                {
                    Stop();
                    _continue = false;
                    _connected = false;
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                // The message and any inner message are kept in ErrorMessage for the caller.
                ErrorMessage = ex.Message + " - Inner exception : " + (ex.InnerException?.Message ?? "-");
            }
            return false;
        }

        private void SerialPortOnErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            if (_serialPort != null)
            {
                // Removing the handler before adding it again, then reopening a closed port,
                // restores reception after a serial error.
                _serialPort.DataReceived -= SerialPortOnDataReceived;
                _serialPort.DataReceived += SerialPortOnDataReceived;
                if (!_serialPort.IsOpen) _serialPort.Open();
            }
        }


        /// <summary>
        /// release all used resources with device connection
        /// </summary>
        public void Dispose()
        {
            // For serial, both handlers are detached before the port is closed, and the field is
            // nulled so SerialDataReceivingActivate then returns false; for TCP, the work goes to
            // Disconnect.
            if (_hasSerial && _serialPort != null)
            {
                _serialPort.DataReceived -= SerialPortOnDataReceived;
                _serialPort.ErrorReceived -= SerialPortOnErrorReceived;
                _serialPort.Close();
                _serialPort.Dispose();
                _serialPort = null;
            }
            else if (!_hasSerial)
            {
                Disconnect();
            }
            _connected = false;
        }
        #endregion


        #region Private


        /// <summary>
        /// Serial port OnDataRecieved event is fired when data or records sent to PC.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="serialDataReceivedEventArgs"></param>
        private void SerialPortOnDataReceived(object sender, SerialDataReceivedEventArgs serialDataReceivedEventArgs)
        {
            var lockTaken = false;
            try
            {
                // The 50 ms pause lets the rest of a packet arrive before BytesToRead is taken.
                Thread.Sleep(50);
                // Waits up to LockTimeout for another handler to finish; if the lock is not
                // obtained, the data stays in the port buffer for a later event.
                lockTaken = Monitor.TryEnter(_recieveDataListLock, LockTimeout);
                if (lockTaken)
                {
                    var received = new byte[_serialPort.BytesToRead];
                    _serialPort.Read(received, 0, received.Length);
                    // The bytes taken from the port are not kept, so a read of any length other
                    // than 15 is dropped.
                    if (received.Length != 15) return;
                    var gNetPlus = new GNetPlus(0, 0X1);
                    if (gNetPlus.DecodePacketOnlineEnCoder(ref received))
                    {
                        var result = System.Text.Encoding.ASCII.GetString(received);
                        result = result.TrimEnd(new[] { '\0' });
                        if (!String.IsNullOrEmpty(result))
                            GetRecordRaised?.Invoke(this,
                                new RecordEvent.RecordEventArgs(new RecordEvent.InstantRecord
                                {
                                    Data = result,
                                    DateTime = DateTime.Now,

                                }));
                        Logger.Log(TraceEventType.Verbose, "Byte Recieved");
                    }
                    else
                        Logger.Log(TraceEventType.Verbose, "Byte Recieved CRC Error");
                }
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error,
                    "Exception Generated in SerialConnection class, Read method" + Environment.NewLine + ex.Message);
            }
            finally
            {
                // The lock is released here, including after the early return for a wrong length.
                if (lockTaken) Monitor.Exit(_recieveDataListLock);
            }
        }


        #endregion
    }
}
