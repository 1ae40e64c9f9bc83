/*
 * Controls a GuardE3 device over either a serial port or a persistent TCP socket, and the
 * constructor that is called decides which one. PrepareListener opens the TCP link and sends a
 * heartbeat packet. It then turns on socket keep-alive and starts a keep-alive timer. Outgoing TCP
 * data goes through WriteNetworkChunks in pieces of at most 512 bytes. Incoming bytes are cut into
 * frames that start and end with 0x7E. When packets carry no guard serial, those frames are
 * appended to _receiveQueue under _recvLock and the latest one is stored in RecvBuffer. Each
 * command method sends a short command through SendCommandAndGetHdlcResult and checks the payload
 * length; on failure it logs, calls Disconnect(true) and rethrows, and it always clears
 * IsCommandMode.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.IO.Ports;
using System.IO;

namespace TorleTor
{
    public partial class NewGuardE3 : Device
    {
        public string DevVersion;
        public int ConnectToPcCount;
        public int LowBattery;
        public int ClickCount;
        public long TagReadCount;
        public int UnlockCount;
        public long ClickDuration;
        public long ConnectionDuration;
        public int BackupLogCount;
        public long PowerConsumption;
        public int SearchEventCount;
        public int UnReadEventCount;
        public int ReadEventCount;
        public int ReadIndex;
        public int WriteIndex;


        // const values
        private const int MaxPacketSize = 512;
        private const int ReadBufferSize = 1024 * 200;
        private const int WriteBufferSize = 1024 * 8;
        private const string ConstCommandStr = "7e 14 00";
        private const int BaudRate = 115200;
        private const int WriteTimeout = 2000;
        /// <summary>
        /// Besides its name, PrepareListener and PrepareListener2 pass this 3000 ms value to
        /// ConnectTcp as the socket send and receive timeout, in place of the timeout stored by the
        /// TCP constructor.
        /// </summary>
        private const int ReadTimeout = 3000;
        private const int RetryCount = 3;
        /// <summary>
        /// Used as the last argument to SendCommandAndGetHdlcResult by the enrollment and
        /// fingerprint lookup commands, where the other commands pass
        /// TimeToNextCommandByMilliSecond (1000).
        /// </summary>
        private const int LockTimeout = 5000;
        private const string NotSupported = "Not Supported!";
        private const string SUCCESS_SET_SERIAL = "8e7e7e7e7e280000010001b4fc8e";
        private const string PRE_PACKET_SET_SERIAL = "8e 7e 7e 7e 7e 28 00 00 01 00 05 b5 3f 8e";
        private const string LOW_RANGE_RECIEVER_PRECOMMAND = "8e 7e 7e 7e 7e 28 00 00 02 00 18 00 f7 a3 8e";
        private const string HIGH_RANGE_RECIEVER_PRECOMMAND = "8e 7e 7e 7e 7e 28 00 00 02 00 18 01 36 63 8e";
        private const string DUMP_RESPONSE_PRECOMMAND = "8e 7e 7e 7e 7e 28 00 00 01 00 26 f4 e6 8e";
        /// <summary>
        /// Besides its name, this value (14) is also the single command byte that GetFingerPrintId
        /// sends.
        /// </summary>
        private const int CommandBufferSize = 14;
        private const int ResultBufferSize = 500;
        private const int MaxEventCountDump = 180;

        public int Capacity { get; set; } = 0;
        /// <summary>
        /// Defaults to true and the serial constructors leave it that way, while the TCP
        /// constructor sets it to false. ExtractCompletePackets queues frames and fills RecvBuffer
        /// only while it is false; when it is true, frames are still cut out of the buffer but are
        /// not kept.
        /// </summary>
        public bool HasSerialBasedPacketGaurdE3 { get; set; } = true;
        /// <summary>
        /// Every constructor replaces this null with an empty list, so a constructed instance
        /// starts with a list that is empty, not null.
        /// </summary>
        public List<ValidSerial> ValidSerialsList { get; set; } = null;
        public event Action<byte[]> DataReceivedEvent;
        private bool _sendOnce = false;
        public string BadRecordsBytesString { get; set; } = string.Empty;
        /// <summary>
        /// Only code inside the class can change it; callers can read it but cannot set it.
        /// </summary>
        public bool Connected
        {
            get => _connected;
            private set => _connected = value;
        }
        public string DevModel = "ST-GUARD E3";
        /// <summary>
        /// A 1000 ms value with three uses: the pause after a TCP connect, the Join limit when
        /// replacing the listener thread, and the last argument to most command calls.
        /// </summary>
        const int TimeToNextCommandByMilliSecond = 1000;
        public bool IsOnlineDumping { get; set; } = false;
        public bool IsReadyToGetResult
        {
            get => _isReadyToGetResult;
            set => _isReadyToGetResult = value;
        }

        /// <summary>
        /// Virtual so a derived device type can declare a different record length; the base value
        /// is 8.
        /// </summary>
        protected virtual int HdlcRecordLen => 8;

        /// <summary>
        /// Write-only; the value lands in _guardSerial, which the port-number and TCP constructors
        /// also set and which otherwise stays -1.
        /// </summary>
        public int GuardSerial
        {
            set => _guardSerial = value;
        }

        /// <summary>
        /// Write-only; it overwrites the _guardId byte that the port-number and TCP constructors
        /// set, and that otherwise stays 0x00.
        /// </summary>
        public byte GuardId
        {
            set => _guardId = value;
        }

        public string BoardIp
        {
            get => _boardIp;
            set => _boardIp = value;
        }

        public int GuardE3FingerDetectionDurationBySecond { get; set; } = 3000;
        /// <summary>
        /// Every command method below, except GetMessage, throws InvalidRecordException when this
        /// is false, unless IsRepeater has already made it return early.
        /// </summary>
        public bool IsGuardE3 { get; set; } = true;
        /// <summary>
        /// Each command method below resets this to false in its finally block, whether the call
        /// returned or threw.
        /// </summary>
        public bool IsCommandMode { get; set; } = false;
        public bool IsCanceled { get; set; } = false;
        public bool NextRecordWithNoCommandToDevice { get; set; } = false;
        public int RecieverSerial { get; set; } = 0;
        public bool IsRecieverSerialValid { get; set; } = true;
        public int UpdatePacketSize { get; private set; } = 1440;
        public int UpdatePacketDelay { get; private set; } = 0;
        public event EventHandler<RecordEvent.PacketEventArgs> DataReceivedTcp;
        public event EventHandler<RecordEvent.ErrorEventArgs> ErrorReceivedTcp;
        public event Action<int> OnProgressChanged;
        public bool IsInUpdateFirmwareMode { get; set; } = false;
        /// <summary>
        /// When true, several commands skip the device entirely and return fixed values: -1 for the
        /// battery, { 1 } for the duress map, and UnDefinedError for the enroll, lookup and delete
        /// calls.
        /// </summary>
        public bool IsRepeater { get; set; } = false;
        public UDPSocket UDPSocket { get; set; } = null;
        /// <summary>
        /// True by default; only the TCP constructor sets it to false.
        /// </summary>
        public bool IsBasedOnUSB { get; set; } = true;
        public bool HasHeartBeat { get; set; } = false;
        private bool _isSentCommandYet = false;

        public string ErrorMessage { get; set; } = string.Empty;
        public string DevModelRepeater = "REPEATER";

        private readonly object _sendLock = new object();
        /// <summary>
        /// Guards _receiveQueue and the _lastReceiveUtc update in ExtractCompletePackets.
        /// List&lt;T&gt; is not thread-safe, so any reader of the queue needs the same lock to see
        /// a consistent list.
        /// </summary>
        private readonly object _recvLock = new object();
        /// <summary>
        /// Holds the bytes of every queued frame back to back, flags included, so frame boundaries
        /// are only recoverable from the 0x7E bytes.
        /// </summary>
        private readonly List<byte> _receiveQueue = new List<byte>();

        ManualResetEvent _waitHandle = new ManualResetEvent(false);
        private ManualResetEvent _responseReceivedEvent = null;     //تحریک رخداد  رسیدن پاسختن 
        /// <summary>
        /// ExtractCompletePackets1 signals it with ?.Set(), so a null event is tolerated there.
        /// Being an AutoResetEvent, each Set releases a single waiter and then resets on its own.
        /// </summary>
        private AutoResetEvent _responseReceivedTcpEvent = null;
        /// <summary>
        /// Every constructor sets this to 0x14 and copies it into _originalSourceAddress, so the
        /// starting address can be restored later.
        /// </summary>
        private int _sourceAddress;
        private int _originalSourceAddress;
        /// <summary>
        /// Readonly and set to 0x00 by all three constructors.
        /// </summary>
        private readonly int _destinationAddress;
        /// <summary>
        /// Set to "COM" plus the number, or to the given name, by the serial constructors; the TCP
        /// constructor leaves it null.
        /// </summary>
        private readonly string _portName;
        private readonly List<byte[]> _events;
        bool _isReadyToGetResult = false;
        private bool _lastGetRecordIsEmptyStatus;
        private byte _lastExecutedCommandCode;
        private bool _isOrdinaryRecord = true;
        private bool _connected;
        SerialPort _serialPort;
        byte[] _recievedBytesStorage;
        int MaxPointer = 0;
        private int _retryCountConnect = 6;
        private object _logLock = new object();
        private readonly object _sendCommandLock = new object();
        private readonly object _recieveDataListLock = new object();
        private List<byte[]> _recieveDataList;
        bool _recievebyteFlag;
        private Thread _serialPortListenerThread = null;
        private object _getPacketLock = new object();
        /// <summary>
        /// -1 until the port-number or TCP constructor, or the GuardSerial setter, assigns a
        /// serial.
        /// </summary>
        private int _guardSerial = -1;
        private byte _guardId = 0x00;
        private byte _packetGuardId = 0x00;
        private byte _repeaterId = 0x00;
        private Thread _readThread;
        private byte[] _sendBuffer;
        private byte[] _recvBuffer;
        private int _recievedLen;
        private object SendBufferLock = new object();
        private object RecvBufferLock = new object();
        private object _commandResultLock = new object();
        private object _clientSocketLock = new object();
        private object _commandLock = new object();
        private DateTime _CurrentCommandTime = DateTime.Now;

        private volatile bool _disposed = false;

        // Fields for persistent TCP connection
        private Socket _clientSocket = null;
        private IPEndPoint _destination = null;
        private bool _readyToWork = false;
        private bool _continue = false;
        private string _boardIp = string.Empty;
        /// <summary>
        /// Comes from the TCP constructor, where it defaults to 1001, and is used with _boardIp to
        /// build the endpoint in ConnectTcp.
        /// </summary>
        private int _boardPort;
        /// <summary>
        /// Stored by the TCP constructor (default 3000), but the connect path passes ReadTimeout
        /// instead of this field.
        /// </summary>
        private int _timeout = 0;
        private List<byte> _recvTempBuffer = new List<byte>();
        /// <summary>
        /// Set together with _readyToWork only after every step in PrepareListener succeeds. Both
        /// are cleared on any failure, and the early return in PrepareListener requires both plus a
        /// connected socket.
        /// </summary>
        private bool _isPrepared = false;

        private System.Threading.Timer _keepAliveTimer = null;
        private readonly object _keepAliveLock = new object();
        /// <summary>
        /// DateTime.MinValue means nothing has been received yet. ExtractCompletePackets moves it
        /// to UtcNow, under _recvLock, each time it queues a frame.
        /// </summary>
        private DateTime _lastReceiveUtc = DateTime.MinValue;
        private readonly int _skipHeartbeatIfRecentMs = 20000;
        /// <summary>
        /// A one-byte placeholder. PrepareListener replaces it with the result of
        /// GetHeartBeatCommandPacket before the first SendAlivCommand call.
        /// </summary>
        private byte[] _keepAliveCommand = new byte[1];

        private bool _keepAliveTcp = false;
        #region CTORs
        /// <summary>
        /// Serial constructor that takes a port number, so 3 gives the port name "COM3". It stores
        /// the guard serial and id and the connect retry count (default 6), sets the source address
        /// to 0x14 and the destination to 0x00, and configures Logger from enableLog and
        /// logFilePath.
        /// </summary>
        public NewGuardE3(int portNumber, int guardSerial, byte guardId, bool enableLog = false, string logFilePath = null, int retryCountConnect = 6)
        {
            ValidSerialsList = new List<ValidSerial>();
            _retryCountConnect = retryCountConnect;
            _sourceAddress = 0x14;
            if (guardId < 0)
                guardId = 0;
            _originalSourceAddress = _sourceAddress;
            _destinationAddress = 0x00;
            _guardId = guardId;
            _guardSerial = guardSerial;
            Logger.Log(TraceEventType.Verbose, string.Format("portNumber : {0}, _sourceAddress:{1},_destinationAddress : {2}, enableLog :{3}, logFilePath : {4}",
                    portNumber, _sourceAddress, _destinationAddress, enableLog, logFilePath));
            _recieveDataList = new List<byte[]>();
            _events = new List<byte[]>();
            // Only the number is kept, as part of the name; the SerialPort itself is not created
            // here.
            _portName = "COM" + portNumber;
            ReadEventCount = 0;
            // Logging is switched on at SourceLevels.All when enableLog is true, with the path
            // replaced only when one is given; otherwise it is switched off. Either way, the first
            // Verbose log call above has already run under the earlier setting.
            if (enableLog)
            {
                Logger.Enable = true;
                Logger.Level = SourceLevels.All;
                if (logFilePath != null) Logger.Path = logFilePath;
            }
            else
                Logger.Enable = false;

            Logger.Log(TraceEventType.Verbose, "Create NewGuardE3 in class constructor ");
            // All three constructors end with this call, after the lists and addresses are set up.
            InitManualResetEvent();
        }

        /// <summary>
        /// Serial constructor that takes the port name as is. It does not touch the guard serial,
        /// guard id or retry count, so they keep their field defaults of -1, 0x00 and 6.
        /// </summary>
        public NewGuardE3(string portName, bool enableLog = false, string logFilePath = null)
        {
            ValidSerialsList = new List<ValidSerial>();
            _sourceAddress = 0x14;
            _originalSourceAddress = _sourceAddress;
            _destinationAddress = 0x00;
            _recieveDataList = new List<byte[]>();
            _events = new List<byte[]>();
            _portName = portName;
            ReadEventCount = 0;
            if (enableLog)
            {
                Logger.Enable = true;
                Logger.Level = SourceLevels.All;
                if (logFilePath != null) Logger.Path = logFilePath;
            }
            else
                Logger.Enable = false;

            Logger.Log(TraceEventType.Verbose, "Create NewGuardE3 in class constructor ");
            InitManualResetEvent();
        }

        /// <summary>
        /// TCP constructor: board IP, guard serial and id, port (default 1001), timeout (default
        /// 3000), logging options and retry count. No socket is opened here; PrepareListener does
        /// that.
        /// </summary>
        public NewGuardE3(string boardIp, int guardSerial, byte guardId, int boardPort = 1001, int timeout = 3000, bool enableLog = false, string logFilePath = null, int retryCountConnect = 6)
        {
            ValidSerialsList = new List<ValidSerial>();
            _recieveDataList = new List<byte[]>();
            _events = new List<byte[]>();

            _boardIp = boardIp;
            _boardPort = boardPort;
            // _continue starts true here. PrepareListener sets it false before tearing down an old
            // socket and true again once the new link is ready.
            _continue = true;
            _timeout = timeout;
            IsBasedOnUSB = false; // must use tcp
            HasSerialBasedPacketGaurdE3 = false; // the TCP paths send and receive frames without the guard serial
            _retryCountConnect = retryCountConnect;
            _sourceAddress = 0x14;
            if (guardId < 0)
                guardId = 0;
            _originalSourceAddress = _sourceAddress;
            _destinationAddress = 0x00;
            _guardId = guardId;
            _guardSerial = guardSerial;
            Logger.Log(TraceEventType.Verbose, string.Format("boardIp : {0}, _sourceAddress:{1},_destinationAddress : {2}, enableLog :{3}, logFilePath : {4}",
                    boardIp, _sourceAddress, _destinationAddress, enableLog, logFilePath));

            ReadEventCount = 0;
            if (enableLog)
            {
                Logger.Enable = true;
                Logger.Level = SourceLevels.All;
                if (logFilePath != null) Logger.Path = logFilePath;
            }
            else
                Logger.Enable = false;

            Logger.Log(TraceEventType.Verbose, "Create NewGuardE3 in class constructor ");
            InitManualResetEvent();
        }

        /// <summary>
        /// Runs on the finalizer thread when the object is collected, and calls DisconnectTcp
        /// whichever constructor built the instance.
        /// </summary>
        ~NewGuardE3()
        {
            DisconnectTcp();
        }
        #endregion

        #region GaurdProtocol-Utility
        public CommandResultStatus ParsResult(byte[] result)
        {
            return CommandResultStatus.STATUS_OK;
        }
        /// <summary>
        /// Cuts complete frames out of the caller's list in place, where a frame runs from one 0x7E
        /// to the next. For example, bytes 01 7E AA BB 7E 7E 7E give start 1 and end 4, so the
        /// frame 7E AA BB 7E (4 bytes) is taken and indices 0 to 4 are removed. The remaining 7E 7E
        /// is a 2-byte frame and is dropped as malformed, which leaves the list empty.
        /// </summary>
        private void ExtractCompletePackets(List<byte> buffer)
        {
            if (buffer == null || buffer.Count == 0) return;

            int startIndex = 0;

            while (true)
            {
                // The search restarts from index 0 on every pass because each handled frame is
                // removed from the front of the list.
                int start = buffer.FindIndex(startIndex, b => b == 0x7E);
                if (start < 0) break;

                int end = buffer.FindIndex(start + 1, b => b == 0x7E);
                // With no closing flag yet, the partial frame stays in the list so a later call
                // can finish it once more bytes arrive.
                if (end < 0) break;


                int packetLen = end - start + 1;
                // A length of 2 means two flags next to each other with nothing between them.
                // Removing through end also throws away any bytes before the first flag.
                if (packetLen <= 2)
                {
                    // remove malformed and continue
                    buffer.RemoveRange(0, end + 1);
                    startIndex = 0;
                    continue;
                }

                // Extract full packet
                var packet = new byte[packetLen];
                // The copy includes both 0x7E flags, so consumers see the frame delimiters as well
                // as its contents.
                buffer.CopyTo(start, packet, 0, packetLen);
                Logger.Log(TraceEventType.Verbose,
                    $"ExtractCompletePackets: found packet [{packetLen} bytes] at {start}-{end}.");

                if (!HasSerialBasedPacketGaurdE3)
                {
                    lock (_recvLock)
                    {
                        Logger.Log(TraceEventType.Verbose,
                            $"ExtractCompletePackets: adding {packetLen} bytes to _receiveQueue (old={_receiveQueue.Count}).");
                        _receiveQueue.AddRange(packet);
                        // Updated only when a frame is actually queued, so frames ignored while
                        // HasSerialBasedPacketGaurdE3 is true do not count as recent traffic.
                        _lastReceiveUtc = DateTime.UtcNow;
                    }

                    // Overwritten by each frame, so when several frames come in one call, only the
                    // last one is left in RecvBuffer.
                    RecvBuffer = packet;
                    Logger.Log(TraceEventType.Verbose, "ExtractCompletePackets: signaling _responseReceivedTcpEvent.Set().");
                }


                // remove complete packet
                buffer.RemoveRange(0, end + 1);
                // Bytes after the closing flag stay in the list, including the start of a
                // following frame, and the loop looks at them next. The closing flag itself is
                // consumed, so each frame needs its own opening flag.
                startIndex = 0;

                if (buffer.Count == 0)
                    return;
            }
        }
        /// <summary>
        /// Uses the same framing as ExtractCompletePackets, but after queuing a frame it also
        /// signals _responseReceivedTcpEvent so a waiting thread can wake. It does not update
        /// _lastReceiveUtc.
        /// </summary>
        private void ExtractCompletePackets1(List<byte> buffer)
        {
            if (buffer == null || buffer.Count == 0) return;

            int startIndex = 0;

            while (true)
            {
                // find frame start
                int start = buffer.FindIndex(startIndex, b => b == 0x7E);
                if (start < 0) break;

                // find frame end after start
                int end = buffer.FindIndex(start + 1, b => b == 0x7E);
                if (end < 0) break;

                int packetLen = end - start + 1;
                // The malformed frame is removed from index 0 and the search restarts at
                // startIndex, which is still 0 here.
                if (packetLen <= 2)
                {
                    // remove malformed and continue
                    buffer.RemoveRange(0, end + 1);
                    continue;
                }

                // Extract full packet
                var packet = new byte[end - start + 1];
                buffer.CopyTo(start, packet, 0, packet.Length);

                if (!HasSerialBasedPacketGaurdE3)
                {
                    lock (_recvLock)
                    {
                        _receiveQueue.AddRange(packet);
                    }
                    RecvBuffer = packet;
                    // Signaled after RecvBuffer is set, so a woken waiter finds this frame there,
                    // unless a later frame in the same call replaces it first.
                    _responseReceivedTcpEvent?.Set();
                }


                // remove complete packet
                buffer.RemoveRange(0, end + 1);

                if (buffer.Count == 0)
                    return;
            }
        }

        /// <summary>
        /// Sends count bytes from buffer, starting at offset, over _clientSocket in chunks of at
        /// most MaxPacketSize. It returns true only once all of count has been sent. It returns
        /// false right away for a null or empty buffer or a missing or unconnected socket.
        /// </summary>
        private bool WriteNetworkChunks(byte[] buffer, int offset, int count)
        {
            if (buffer == null || buffer.Length == 0 || _clientSocket == null || !_clientSocket.Connected)
                return false;

            int totalBytesSent = 0;
            int retryCount = 0;

            try
            {
                while (totalBytesSent < count)
                {
                    // For count 1200 the chunks are 512, 512 and 176 bytes. A partial send just
                    // moves totalBytesSent forward by the bytes sent, and the next chunk is sized
                    // from what is left.
                    int chunkSize = Math.Min(MaxPacketSize, count - totalBytesSent);

                    try
                    {
                        // Sending at offset + totalBytesSent lets a partial send pick up exactly
                        // where the previous one stopped.
                        int bytesSent = _clientSocket.Send(buffer, offset + totalBytesSent, chunkSize, SocketFlags.None);

                        if (bytesSent > 0)
                        {
                            totalBytesSent += bytesSent;
                            Thread.Sleep(5); // allow NIC/UDP stack to breathe
                        }
                        else
                        {
                            Logger.Log(TraceEventType.Warning, "WriteNetworkChunks: socket send returned 0, retrying...");
                            // Zero-byte sends and send timeouts share the retry budget; the
                            // fourth such failure gives up.
                            if (++retryCount > 3)
                                return false;

                            Thread.Sleep(50);
                        }
                    }
                    catch (SocketException ex)
                    {
                        // WouldBlock and TimedOut retry, counting toward retryCount, so a
                        // stalled peer cannot keep this loop spinning.
                        if (ex.SocketErrorCode == SocketError.WouldBlock ||
                            ex.SocketErrorCode == SocketError.TimedOut)
                        {
                            // The retry counter is never reset after a later success, so the
                            // fourth retryable failure anywhere during the whole call ends it with
                            // false.
                            if (++retryCount > 3)
                                return false;

                            // try again later
                            Thread.Sleep(10);
                            continue;
                        }

                        Logger.Log(TraceEventType.Error, "WriteNetworkChunks: socket send failed - " + ex.Message);
                        // Any other socket error ends the send and calls Disconnect(true) before
                        // returning false.
                        Disconnect(true);
                        return false;
                    }
                }

                Logger.Log(TraceEventType.Verbose, $"WriteNetworkChunks: sent {totalBytesSent} bytes successfully.");
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions that are not SocketExceptions land here. They are logged and give
                // false, without the Disconnect(true) call made for socket errors.
                Logger.Log(TraceEventType.Error, "WriteNetworkChunks: exception - " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Prepare TCP connection and start keep-alive.
        /// </summary>
        public bool PrepareListener()
        {
            // Returns at once when a previous call fully succeeded and the socket still reports
            // Connected. Socket.Connected reflects the last operation, so a quietly dropped link
            // can still pass this check.
            if (_isPrepared && _readyToWork && _clientSocket != null && _clientSocket.Connected)
            {
                Logger.Log(TraceEventType.Verbose, "PrepareListener: already prepared and connected.");
                return true;
            }

            try
            {
                Logger.Log(TraceEventType.Information, "PrepareListener: initializing TCP connection...");
                // Cleared before the old socket is torn down and set again only after the new link
                // is ready, so anything that checks _continue can stop in between.
                _continue = false;
                Thread.Sleep(100); // let old listener thread exit naturally
                DisconnectTcp();
                // Try to connect TCP for GuardE3
                if (!ConnectTcp(ReadTimeout))
                {
                    Logger.Log(TraceEventType.Error, "PrepareListener: TCP connection failed.");
                    _isPrepared = false;
                    _readyToWork = false;
                    return false;
                }

                // Waits one second after connecting, then builds the heartbeat packet and sends it
                // as the first traffic on the new link.
                Thread.Sleep(TimeToNextCommandByMilliSecond);
                _keepAliveCommand = GetHeartBeatCommandPacket();
                SendAlivCommand();

                // Turns on OS-level TCP keep-alive and then configures it with 30 s idle time and
                // a 30 s probe interval, in addition to the heartbeat timer started next.
                _clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                ConfigureTcpKeepAlive(_clientSocket, 30000, 30000); // 30s idle, 30s interval

                // resend this command every N seconds (e.g. 30s)
                StartKeepAliveTimer();

                // start listener loop
                _continue = true;
                // All three flags are set only after connect, heartbeat and timer setup have all
                // completed without throwing.
                _readyToWork = true;
                _isPrepared = true;
                Logger.Log(TraceEventType.Information, "PrepareListener: TCP connection ready.");
                return true;
            }
            catch (Exception ex)
            {
                // The failure text is kept in ErrorMessage for the caller as well as logged; the
                // socket is then torn down and any error from that cleanup is swallowed.
                ErrorMessage = "PrepareListener: " + ex.Message;
                Logger.Log(TraceEventType.Error, ErrorMessage);

                _readyToWork = false;
                _isPrepared = false;

                // Cleanup on error
                try { DisconnectTcp(); } catch { }

                return false;
            }
        }
        /// <summary>
        /// Runs the same steps in the same order as PrepareListener, with the same early return,
        /// flags and cleanup on error.
        /// </summary>
        public bool PrepareListener2()
        {
            // If already prepared and connected, return success
            if (_isPrepared && _readyToWork && _clientSocket != null && _clientSocket.Connected)
            {
                Logger.Log(TraceEventType.Verbose, "PrepareListener: already prepared and connected.");
                return true;
            }

            try
            {
                Logger.Log(TraceEventType.Information, "PrepareListener: initializing TCP connection...");
                _continue = false;
                Thread.Sleep(100); // let old listener thread exit naturally
                DisconnectTcp();
                // Try to connect TCP for GuardE3
                if (!ConnectTcp(ReadTimeout))
                {
                    Logger.Log(TraceEventType.Error, "PrepareListener: TCP connection failed.");
                    _isPrepared = false;
                    _readyToWork = false;
                    return false;
                }

                Thread.Sleep(TimeToNextCommandByMilliSecond);
                _keepAliveCommand = GetHeartBeatCommandPacket();
                SendAlivCommand();

                _clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                ConfigureTcpKeepAlive(_clientSocket, 30000, 30000); // 30s idle, 30s interval

                // resend this command every N seconds (e.g. 30s)
                StartKeepAliveTimer();

                // start listener loop
                _continue = true;
                _readyToWork = true;
                _isPrepared = true;
                Logger.Log(TraceEventType.Information, "PrepareListener: TCP connection ready.");
                return true;
            }
            catch (Exception ex)
            {
                ErrorMessage = "PrepareListener: " + ex.Message;
                Logger.Log(TraceEventType.Error, ErrorMessage);

                _readyToWork = false;
                _isPrepared = false;

                // Cleanup on error
                try { DisconnectTcp(); } catch { }

                return false;
            }
        }

        /// <summary>
        /// Opens a new blocking TCP socket to _boardIp:_boardPort. It returns false, with
        /// _clientSocket reset to null, when the address does not parse or the connect fails.
        /// </summary>
        private bool ConnectTcp(int timeoutMs = 3000)
        {
            try
            {
                IPAddress deviceIp = IPAddress.Parse(_boardIp);
                var endPoint = new IPEndPoint(deviceIp, _boardPort);

                // These timeouts apply to later Send and Receive calls; they do not limit how long
                // the blocking Connect below may take.
                _clientSocket = new Socket(deviceIp.AddressFamily, SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp)
                {
                    ReceiveTimeout = timeoutMs,
                    SendTimeout = timeoutMs
                };

                Logger.Log(TraceEventType.Information, $"Connecting to {_boardIp}:{_boardPort} ...");
                _clientSocket.Connect(endPoint);


                Logger.Log(TraceEventType.Information, "TCP connected successfully.");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, "ConnectTcp failed: " + ex.Message);
                // Disposing and nulling the socket means later checks such as _clientSocket !=
                // null in WriteNetworkChunks and PrepareListener see that there is no connection.
                _clientSocket?.Dispose();
                _clientSocket = null;
                return false;
            }
        }
        /// <summary>
        /// Replaces the listener thread. An existing thread is aborted and joined for up to one
        /// second before a new thread is started to run StartListening.
        /// </summary>
        public void StartOnlineDumping()
        {
            try
            {
                if (_serialPortListenerThread != null)
                {
                    _serialPortListenerThread.Abort();
                    _serialPortListenerThread.Join(TimeToNextCommandByMilliSecond);
                    _serialPortListenerThread = null;
                }

                _serialPortListenerThread = new Thread(() => StartListening());
                _serialPortListenerThread.Start();
            }
            catch (Exception ex)
            {
                _serialPort.Close();
                _serialPort.Dispose();
            }
        }

        /// <summary>
        /// Opens _serialPort if it exists and is not already open. When Open throws, the port is
        /// closed and disposed.
        /// </summary>
        private void StartListening()
        {
            try { if (_serialPort != null && !_serialPort.IsOpen) _serialPort.Open(); }
            catch (Exception ex)
            {
                _serialPort.Close();
                _serialPort.Dispose();
            }
        }
        #endregion

        #region GaurdProtocol-Commands

        /// <summary>
        /// Sends the single byte 0x10 and expects a payload of exactly one byte. That byte is
        /// passed to GetValidBatteryPowerValidPercentage to give the returned value.
        /// </summary>
        public int GetBatteryPercentage()
        {
            if (IsRepeater)
                return -1;

            if (!IsGuardE3)
                throw new InvalidRecordException("*** GetBatteryPercentage() error -> this command exists only for GuardE3 ***");
            try
            {
                byte[] commandToSend = new byte[] { 0x10 };
                byte[] batteryBytesData;

                // Returns null when the device gives no usable reply, which is turned into an
                // exception below. The payload itself comes back through the out parameter.
                HdlcPacket result = SendCommandAndGetHdlcResult(commandToSend, out batteryBytesData, true, 1, 5, TimeToNextCommandByMilliSecond);
                if (result == null)
                    throw ExceptionHelper("*** GetBatteryPercentage -> No response ***");
                if (batteryBytesData == null || batteryBytesData.Length != 1)
                    throw new InvalidRecordException("*** GetBatteryPercentage : Invalid Received Packet ***");
                return GetValidBatteryPowerValidPercentage(batteryBytesData[0]);
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                // Any failure, including the payload checks above, calls Disconnect(true) before
                // the exception is rethrown to the caller.
                Disconnect(true);
                throw ex;
            }
            finally
            {
                IsCommandMode = false;
            }
        }




        /// <summary>
        /// Sends 0x1c and expects a 2-byte payload, which Hdlc.BytesToInt32 turns into the returned
        /// pointer.
        /// </summary>
        public int GetGuardReadPointer()
        {
            if (!IsGuardE3)
                throw new InvalidRecordException("*** GetReadPointer() error -> this command exists only for GuardE3 ***");
            try
            {
                byte[] commandToSend = new byte[] { 0x1c };
                byte[] response;

                HdlcPacket result = SendCommandAndGetHdlcResult(commandToSend, out response, true, 1, 5, TimeToNextCommandByMilliSecond);
                if (result == null)
                    throw ExceptionHelper("*** GetReadPointer -> No response ***");
                if (response == null || response.Length != 2)
                    throw new InvalidRecordException("*** GetReadPointer : Invalid Received Packet ***");
                return Hdlc.BytesToInt32(response);
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect(true);
                throw ex;
            }
            finally
            {
                IsCommandMode = false;
            }
        }

        /// <summary>
        /// Same steps as GetGuardReadPointer but with command byte 0x1d: a 2-byte payload converted
        /// with Hdlc.BytesToInt32.
        /// </summary>
        public int GetGuardWritePointer()
        {
            if (!IsGuardE3)
                throw new InvalidRecordException("*** GetGuardWritePointer() error -> this command exists only for GuardE3 ***");
            try
            {
                byte[] commandToSend = new byte[] { 0x1d };
                byte[] response;

                HdlcPacket result = SendCommandAndGetHdlcResult(commandToSend, out response, true, 1, 5, TimeToNextCommandByMilliSecond);
                if (result == null)
                    throw ExceptionHelper("*** GetGuardWritePointer -> No response ***");
                if (response == null || response.Length != 2)
                    throw new InvalidRecordException("*** GetGuardWritePointer : Invalid Received Packet ***");
                return Hdlc.BytesToInt32(response);
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect(true);
                throw ex;
            }
            finally
            {
                IsCommandMode = false;
            }
        }

        /// <summary>
        /// Sends 0x1B followed by the bytes from Hdlc.Int32ToBytes(readPointerValue). It expects a
        /// one-byte reply and returns true only when that byte is 1.
        /// </summary>
        public bool SetGuardReadPointer(int readPointerValue)
        {
            if (!IsGuardE3)
                throw new InvalidRecordException("*** SetLongRangeStatus() error -> this command exists only for GuardE3 ***");
            try
            {
                byte[] payload = Hdlc.Int32ToBytes(readPointerValue);
                // The buffer is one byte longer than the payload, so the command byte sits at
                // index 0 and the payload is copied in starting at index 1.
                byte[] dataToSend = new byte[payload.Length + 1];
                dataToSend[0] = 0x1B;
                // Copy the payload to the buff array starting at index 1
                Array.Copy(payload, 0, dataToSend, 1, payload.Length);

                byte[] result;
                // The returned packet is ignored here; only the out payload is checked. The fifth
                // argument is 20, where the read commands pass 5.
                SendCommandAndGetHdlcResult(dataToSend, out result, true, 1, 20, TimeToNextCommandByMilliSecond);
                if (result == null || result.Length == 0)
                    throw ExceptionHelper("SetLongRangeStatus");
                if (result.Length != 1)
                    throw new InvalidRecordException("SetLongRangeStatus : Invalid Received Packet");

                return result[0] == 1;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect(true);
                throw;
            }
            finally
            {
                IsCommandMode = false;
            }
        }

        /// <summary>
        /// Sends 0x30 and returns the raw payload unchanged. Any non-empty length is accepted; an
        /// empty or missing payload throws.
        /// </summary>
        public byte[] GetUnderDuressFingerMap()
        {
            if (IsRepeater)
                return new byte[] { 1 };

            if (!IsGuardE3)
                throw new InvalidRecordException("*** GetUnderDuressFingerMap() error -> this command exists only for GuardE3 ***");
            try
            {
                byte[] commandToSend = new byte[] { 0x30 };
                byte[] response;
                HdlcPacket result = SendCommandAndGetHdlcResult(commandToSend, out response, true, 1, 5, TimeToNextCommandByMilliSecond);
                if (result == null)
                    throw ExceptionHelper("*** GetUnderDuressFingerMap -> No response ***");
                if (response == null || response.Length == 0)
                    throw new InvalidRecordException("*** GetUnderDuressFingerMap : Invalid Received Packet ***");
                return response;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect(true);
                throw ex;
            }
            finally
            {
                IsCommandMode = false;
            }
        }

        /// <summary>
        /// Sends 0x0C and expects exactly two payload bytes: byte 0 is mapped through FindEnumValue
        /// to the result, and byte 1 becomes enrolledId.
        /// </summary>
        public HdlcGaudE3Results EnrollByScan(out int enrolledId)
        {
            enrolledId = 0;
            if (IsRepeater)
                return HdlcGaudE3Results.UnDefinedError;

            if (!IsGuardE3)
                throw new InvalidRecordException("*** EnrollByScan() error -> this command exists only for GuardE3 ***");
            try
            {
                byte[] commandToSend = new byte[] { 0x0C };
                byte[] dataPayload;
                SendCommandAndGetHdlcResult(commandToSend, out dataPayload, true, 1, 5, LockTimeout);
                if (dataPayload == null || dataPayload.Length != 2)
                    throw ExceptionHelper("*** EnrollByScan  -> No response Or Invalid packet lenght ***");
                // enrolledId is taken from byte 1 whatever status byte 0 holds, so a failed
                // enrollment can still leave a non-zero id. The overload with isDuress sets it
                // only on Success.
                enrolledId = Convert.ToInt32(dataPayload[1]);
                return FindEnumValue(dataPayload[0]);
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect(true);
                throw ex;
            }
            finally
            {
                IsCommandMode = false;
            }
        }

        /// <summary>
        /// Maps a result value to a Persian message. Values with no case, including UnDefinedError,
        /// fall to the generic unknown-error text.
        /// </summary>
        public string GetMessage(HdlcGaudE3Results result)
        {
            switch (result)
            {
                case HdlcGaudE3Results.Success:
                    return "عملیات موفقیت";


                case HdlcGaudE3Results.FingerIsInUnderDuress:
                    return "اثر انگشت مختص تهدیداست";
                //Finger Id number is not marked for user duress;

                case HdlcGaudE3Results.DuressFingerIDNotFound:
                    return "اثر انگشت تهدید یافت نشد";
                //Finger ID Number is not registered for Duress mode;

                case HdlcGaudE3Results.Timeout:
                    return "اتمام زمان مجاز";
                //Passing the specified time for waiting for finger (10 seconds) 

                case HdlcGaudE3Results.FingerExists:
                    return "اثر انگشت قبلاً ثبت شده است.";
                //This finger is already enrolled in the database.It is Registered in HDLC_USR_DLTA_FP_MAP or HDLC_USR_FP_MAP;

                case HdlcGaudE3Results.DuressFingerMapIsFull:
                    return "تعداد انگشت تهدید تکمیل است";
                //Number of Duress Finger Is Complete;

                case HdlcGaudE3Results.FingerIsToolSmall:
                    return "انگشت بیش از حد کوچک است";

                case HdlcGaudE3Results.NoFinger:
                    return "هیچ انگشتی شناسایی نشد";
                //No finger is detected;

                case HdlcGaudE3Results.LeftFinger:
                    return "انگشت چپ شناسایی شده است";
                // Left finger is detected;

                case HdlcGaudE3Results.RightFinger:
                    return "انگشت راست شناسایی شده است";
                //Right finger is detected;

                case HdlcGaudE3Results.UpFinger:
                    return "انگشت بالا شناسایی شده است";
                //Up finger is detected;

                case HdlcGaudE3Results.DownFinger:
                    return "انگشت پایین شناسایی شده است";
                //Down finger is detected;

                case HdlcGaudE3Results.WetFinger:
                    return "انگشت مرطوب است";
                //Wet finger is detected;

                case HdlcGaudE3Results.DryFinger:
                    return "انگشت خشک است";

                case HdlcGaudE3Results.FeatureExtractionError:
                    return "خطا در استخراج ویژگی اثر انگشت";
                //Feature extraction error

                case HdlcGaudE3Results.DifferentImageQuality:
                    return "کیفیت تصویر متفاوت است";
                //Different image quality;

                case HdlcGaudE3Results.ChecksumError:
                    return "خطا در محاسبه Checksum";

                case HdlcGaudE3Results.IDRangeORMaxNumberOfIdError:
                    return "خطای حداکثر تعداد شناسه";
                //Userid number is out of range OR HDLC_INF3 overflows (more than 100 ids per hour);

                case HdlcGaudE3Results.UnregisteredUser:
                    return "کاربر ثبت\u200Cنام نشده است";
                //The user is not registered OR Receiving the wrong ID number from the user;

                case HdlcGaudE3Results.UserAreaIsFull:
                    return "حافظه کاربر تکمیل است";
                //The user area is full;

                case HdlcGaudE3Results.ComparisonFails:
                    return "مقایسه ناموفق";
                //Comparison fails;

                case HdlcGaudE3Results.RegisteredID:
                    return "شناسه ثبت\u200C قبلا شده";
                //Registered ID in Database;
                case HdlcGaudE3Results.NumberOfFingerprintExtractionLessThan3:
                    return "تعداد استخراج اثر انگشت کمتر از 3 است";
                //Number of fingerprint extraction isn’t three time but is registered;

                case HdlcGaudE3Results.ROMWriteError:
                    return "خطا در نوشتن در ROM";
                default:
                    return "خطای ناشناخته";
            }
        }

        /// <summary>
        /// Like EnrollByScan(out int) but sends 0x31 for a duress finger or 0x0C otherwise. It
        /// copies payload byte 1 into enrolledId only when byte 0 equals Success.
        /// </summary>
        public HdlcGaudE3Results EnrollByScan(bool isDuress, out int enrolledId)
        {
            enrolledId = 0;
            if (IsRepeater)
                return HdlcGaudE3Results.UnDefinedError;

            if (!IsGuardE3)
                throw new InvalidRecordException("*** EnrollByScan() error -> this command exists only for GuardE3 ***");
            try
            {
                enrolledId = 0;
                byte command = isDuress ? (byte)0x31 : (byte)0x0C;
                byte[] commandToSend = new byte[] { command };
                byte[] dataPayload;
                SendCommandAndGetHdlcResult(commandToSend, out dataPayload, true, 1, 5, LockTimeout);
                if (dataPayload == null || dataPayload.Length != 2)
                    throw ExceptionHelper("*** EnrollByScan  -> No response Or Invalid packet lenght ***");
                //EnrolledId is out put for Enroll , valid for Success only
                if (dataPayload[0] == (byte)HdlcGaudE3Results.Success)
                    enrolledId = Convert.ToInt32(dataPayload[1]);
                return FindEnumValue(dataPayload[0]);
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect(true);
                throw ex;
            }
            finally
            {
                IsCommandMode = false;
            }
        }

        /// <summary>
        /// Sends one command byte and expects a two-byte payload: a status mapped by FindEnumValue,
        /// and the matched id, which is taken whatever the status.
        /// </summary>
        public HdlcGaudE3Results GetFingerPrintId(out int enrolledId)
        {
            enrolledId = 0;
            if (IsRepeater)
                return HdlcGaudE3Results.UnDefinedError;

            if (!IsGuardE3)
                throw new InvalidRecordException("*** GetFingerPrintId() error -> this command exists only for GuardE3 ***");
            try
            {
                byte[] dataPayload;
                byte[] commandToSend = new byte[] { CommandBufferSize };
                SendCommandAndGetHdlcResult(commandToSend, out dataPayload, true, 1, 5, LockTimeout);
                if (dataPayload == null || dataPayload.Length != 2)
                    throw ExceptionHelper("*** GetFingerPrintId Or Invalid packet lenght ***");
                enrolledId = Convert.ToInt32(dataPayload[1]);
                return FindEnumValue(dataPayload[0]);
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect(true);
                throw ex;
            }
            finally
            {
                IsCommandMode = false;
            }
        }

        /// <summary>
        /// Sends 0x32 when isDuress is true and 0x0A otherwise, and maps the single status byte
        /// that comes back through FindEnumValue.
        /// </summary>
        public HdlcGaudE3Results DeleteAllFingerPrints(bool isDuress = false)
        {
            if (IsRepeater)
                return HdlcGaudE3Results.UnDefinedError;

            if (!IsGuardE3)
                throw new InvalidRecordException("*** DeleteAllFingerPrints() error -> this command exists only for GuardE3 ***");
            try
            {
                byte[] dataPayload;
                byte command = isDuress ? (byte)0x32 : (byte)0x0A;
                byte[] commandToSend = new byte[] { command };
                SendCommandAndGetHdlcResult(commandToSend, out dataPayload, true, 1, 5, TimeToNextCommandByMilliSecond);
                // Any payload length other than one byte is treated like no response and throws,
                // which also leads to Disconnect(true) in the catch.
                if (dataPayload == null || dataPayload.Length != 1)
                    throw ExceptionHelper("*** DeleteAllFingerPrints Or Invalid packet lenght ***");
                return FindEnumValue(dataPayload[0]);
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect(true);
                throw ex;
            }
            finally
            {
                IsCommandMode = false;
            }
        }
        #endregion
    }
}
