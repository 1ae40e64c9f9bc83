using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace TorleTor
{
    /// <summary>
    /// Base of every link to a device: serial port, modem, TCP. What comes in is kept in a store of received bytes that
    /// the link's own background reader fills; replies are taken from it as counted bytes, as text up to a given end, as
    /// what came until the line went quiet, or as packets that the owner's Protocol cuts out of it. Commands are framed by
    /// the owner's Protocol. When that protocol is Hdlc, Connect opens a session with the device and Disconnect(true)
    /// closes it.
    /// </summary>
    public abstract class Connection : IDisposable
    {
        /// <summary>
        /// A reply that has begun is taken as whole once no byte came for this long, where nothing else tells its end.
        /// </summary>
        private const int QuietTime = 50;
        private const int PollInterval = 10;
        private static readonly Protocol PlainProtocol = new Protocol();
        /// <summary>
        /// Several connections may share one port or socket; what comes in on it goes to the one that wrote on it last.
        /// </summary>
        private static readonly Dictionary<object, Connection> Receivers = new Dictionary<object, Connection>();

        private int _retryCount = 3;
        private bool _hdlcSessionOpened;

        protected object _sendCommandLock = new object();
        protected readonly List<byte[]> _recieveDataList = new List<byte[]>();
        protected readonly object _recievedDataListLock = new object();
        protected byte[] _recievedBytesRepository = new byte[0];
        protected readonly object _recievedBytesRepositoryLock = new object();
        protected bool _recievebyteFlag;

        protected Connection()
        {
            ReadBufferSize = 8192;
            WriteBufferSize = 8192;
            LastReadData = string.Empty;
        }

        /// <summary>
        /// The device, reader or sensor that uses this connection; its Protocol frames what is sent and received.
        /// </summary>
        public Hardware Owner { get; set; }

        public virtual int ReadTimeout { get; set; }
        public virtual int WriteTimeout { get; set; }
        /// <summary>
        /// Once a reply has begun, how long to wait for its next byte (0: ReadTimeout).
        /// </summary>
        public int ReadInCompleteTimeOut { get; set; }
        /// <summary>
        /// Milliseconds to wait before a reply is read.
        /// </summary>
        public int WaitBeforeRead { get; set; }
        public int ReadBufferSize { get; set; }
        public int WriteBufferSize { get; set; }
        public abstract int BaudRate { get; set; }

        public virtual int RetryCount
        {
            get { return _retryCount; }
            set { _retryCount = value; }
        }

        public string LastReadData { get; set; }
        public ProgressBar ProgressBar { get; set; }
        public bool IsOperationCanceled { get; protected set; }
        public bool Initialized { get; protected set; }
        protected bool IsInModemCommandMode { get; set; }

        /// <summary>
        /// The state of the socket shared by the connections to one host.
        /// </summary>
        protected NewPortData ConnectionPortData { get; set; }
        protected object SendCommandLock
        {
            get { return _sendCommandLock; }
            set { _sendCommandLock = value; }
        }
        protected object GetResultLock { get; set; }
        protected object SendCommandAndGetResultLock { get; set; }
        protected object SendCommandAndGetResultExtendedLock { get; set; }

        public virtual PCCheckRecords PCCheckRecords
        {
            get { return ConnectionPortData != null ? ConnectionPortData.PCCheckRecords : null; }
        }

        private Protocol OwnerProtocol
        {
            get { return Owner != null && Owner.Protocol != null ? Owner.Protocol : PlainProtocol; }
        }

        public abstract void Connect();
        public abstract bool Connected { get; }
        protected abstract void Write(byte[] buffer, int offset, int count);

        /// <summary>
        /// Closes the HDLC session first when asked; the links close themselves after this.
        /// </summary>
        public virtual void Disconnect(bool closeHdlcSession = true)
        {
            if (closeHdlcSession)
                CheckHdlcProtocolAndCloseHdlcSession();
            _hdlcSessionOpened = false;
        }

        public virtual bool Initialize()
        {
            return true;
        }

        public virtual bool FinalizeConnection()
        {
            return true;
        }

        public virtual void Dispose()
        {
        }

        public virtual void CancelOperation()
        {
            IsOperationCanceled = true;
        }

        protected void ResetAbortRead()
        {
            IsOperationCanceled = false;
        }

        /// <summary>
        /// A cancel aborts the read under way once; while the modem is driven the flag stays for the modem to see.
        /// </summary>
        private void CheckCanceled()
        {
            if (!IsOperationCanceled)
                return;
            if (!IsInModemCommandMode)
                IsOperationCanceled = false;
            throw new OperationCanceledException();
        }

        /// <summary>
        /// With the Hdlc protocol, asks the device for a session (RetryCount tries) and loads its key from the reply,
        /// which must be Ack and Session, not Nack or Busy. Throws HardwareException when the device refuses or is silent.
        /// </summary>
        protected void CheckHdlcProtocolAndOpenHdlcSession()
        {
            var hdlc = OwnerProtocol as Hdlc;
            if (hdlc == null || _hdlcSessionOpened)
                return;
            for (var retry = 0; retry < RetryCount && !_hdlcSessionOpened; retry++)
            {
                FlushSerialPort();
                SendData(Hdlc.GetSessionRequestPacket(hdlc.SourceAddress, hdlc.DestinationAddress, hdlc.EncryptionMode));
                byte[] rawPacket;
                var packet = GetHdlcPacket(out rawPacket);
                if (packet != null && packet.Ack && !packet.Nack && !packet.Busy && packet.Session)
                {
                    hdlc.LoadSession(packet);
                    _hdlcSessionOpened = true;
                }
            }
            if (!_hdlcSessionOpened)
                throw new HardwareException("The device did not open an HDLC session");
        }

        /// <summary>
        /// With an open HDLC session, sends the session request again, which closes it, and takes the device's answer.
        /// A link that already failed is only logged.
        /// </summary>
        protected void CheckHdlcProtocolAndCloseHdlcSession()
        {
            var hdlc = OwnerProtocol as Hdlc;
            if (hdlc == null || !_hdlcSessionOpened)
                return;
            _hdlcSessionOpened = false;
            try
            {
                SendData(Hdlc.GetSessionRequestPacket(hdlc.SourceAddress, hdlc.DestinationAddress, hdlc.EncryptionMode));
                byte[] rawPacket;
                GetHdlcPacket(out rawPacket);
            }
            catch (Exception ex)
            {
                Logger.Log(System.Diagnostics.TraceEventType.Error, "Closing the HDLC session failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Makes this connection the one that gets what comes in on the port or socket.
        /// </summary>
        protected void TakeReplies(object port)
        {
            lock (Receivers)
                Receivers[port] = this;
        }

        protected static void ReleasePort(object port)
        {
            lock (Receivers)
                Receivers.Remove(port);
        }

        /// <summary>
        /// Called by the reader of a port or socket: adds what came in to the received bytes of its current connection.
        /// </summary>
        protected static void AddRecievedBytes(object port, byte[] buffer, int count)
        {
            Connection connection;
            lock (Receivers)
                Receivers.TryGetValue(port, out connection);
            if (connection == null)
                return;
            lock (connection._recievedBytesRepositoryLock)
            {
                connection._recievebyteFlag = true;
                var oldLen = connection._recievedBytesRepository.Length;
                Array.Resize(ref connection._recievedBytesRepository, oldLen + count);
                Array.Copy(buffer, 0, connection._recievedBytesRepository, oldLen, count);
            }
        }

        /// <summary>
        /// Sends the bytes as they are.
        /// </summary>
        public bool SendData(byte[] data)
        {
            lock (_sendCommandLock)
                Write(data, 0, data.Length);
            return true;
        }

        /// <summary>
        /// Sends the command framed by the owner's protocol.
        /// </summary>
        public bool SendCommand(string command)
        {
            return SendData(OwnerProtocol.EncodePacket(command));
        }

        public bool SendCommand(byte[] command)
        {
            return SendData(OwnerProtocol.EncodePacket(command));
        }

        /// <summary>
        /// Sends the text as code page 1252 bytes with no framing (modem commands, Tibbo login).
        /// </summary>
        public bool SendCommandWithoutEncoding(string command)
        {
            return SendData(Encoding.GetEncoding(1252).GetBytes(command));
        }

        public string SendCommandAndGetResult(string command, int resultLength)
        {
            SendCommand(command);
            return GetResult(resultLength);
        }

        /// <summary>
        /// Sends the command and reads the reply until it holds the text that ends it (e.g. "\r").
        /// </summary>
        public string SendCommandAndGetResult(string command, string untilText)
        {
            SendCommand(command);
            return Decode(ReadRecievedBytes(0, untilText));
        }

        public string SendCommandAndGetResult(string command, out byte[] result)
        {
            SendCommand(command);
            return GetResult(out result);
        }

        public string SendCommandAndGetResult(string command, out byte[] result, int resultLength)
        {
            SendCommand(command);
            return GetResult(out result, resultLength);
        }

        /// <summary>
        /// True when the reply to the command holds the expected text.
        /// </summary>
        public bool SendCommandAndCheckResult(string command, string expectedResult)
        {
            var result = SendCommandAndGetResult(command, expectedResult);
            return result != null && result.Contains(expectedResult);
        }

        /// <summary>
        /// Sends the command in an HDLC frame and gives the data of the device's reply frame (one HdlcResults byte, or
        /// the data asked for); null when no valid reply came within ReadTimeout after any of RetryCount tries.
        /// </summary>
        public byte[] SendCommandAndGetHdlcResult(byte[] command)
        {
            lock (_sendCommandLock)
            {
                for (var retry = 0; retry < RetryCount; retry++)
                {
                    FlushSerialPort();
                    SendCommand(command);
                    byte[] rawPacket;
                    var packet = GetHdlcPacket(out rawPacket);
                    if (packet != null)
                        return packet.GetData();
                }
            }
            return null;
        }

        /// <summary>
        /// The same for a whole person with its pictures and templates, which the caller sends in one piece.
        /// </summary>
        public byte[] SendCommandAndGetHdlcResultExtended(byte[] command, bool isTcp, bool moveEmployeeImage, bool moveFingerprintImage)
        {
            return SendCommandAndGetHdlcResult(command);
        }

        public HdlcPacket GetHdlcPacket(out byte[] rawPacket)
        {
            return GetHdlcPacketWithNewReadTimeout(out rawPacket, ReadTimeout);
        }

        /// <summary>
        /// Sends nothing: waits up to readTimeout for the next valid HDLC frame and gives it, with its raw bytes. Frames
        /// that fail their length or CRC are dropped. With no frame, the result is null and rawPacket empty.
        /// </summary>
        public HdlcPacket GetHdlcPacketWithNewReadTimeout(out byte[] rawPacket, int readTimeout)
        {
            rawPacket = new byte[0];
            var start = Environment.TickCount;
            while (true)
            {
                CheckCanceled();
                if (_recieveDataList.Count == 0)
                    ProcessRecievedData();
                var receiveData = GetFirstRecievedPacket();
                HdlcPacket packet;
                if (receiveData != null && HdlcPacket.TryParse(receiveData, 0, receiveData.Length, out packet))
                {
                    rawPacket = receiveData;
                    return packet;
                }
                if (receiveData == null)
                {
                    if (Environment.TickCount - start >= readTimeout)
                        return null;
                    Thread.Sleep(PollInterval);
                }
            }
        }

        /// <summary>
        /// The next reply: with the Hdlc protocol the data of the next frame, else what came until the line went quiet,
        /// decoded by the owner's protocol.
        /// </summary>
        public string GetResult(out byte[] result)
        {
            if (OwnerProtocol is Hdlc)
            {
                byte[] rawPacket;
                var packet = GetHdlcPacket(out rawPacket);
                result = packet != null ? packet.GetData() : new byte[0];
                return Encoding.GetEncoding(1252).GetString(result);
            }
            result = DecodeBytes(ReadRecievedBytes(0, null));
            return Encoding.GetEncoding(1252).GetString(result);
        }

        public string GetResult()
        {
            byte[] result;
            return GetResult(out result);
        }

        public string GetResult(int resultLength)
        {
            byte[] result;
            return GetResult(out result, resultLength);
        }

        /// <summary>
        /// Reads resultLength bytes, or what came before the read timed out, decoded by the owner's protocol.
        /// </summary>
        public string GetResult(out byte[] result, int resultLength)
        {
            result = DecodeBytes(ReadRecievedBytes(resultLength, null));
            return Encoding.GetEncoding(1252).GetString(result);
        }

        public string GetResultWithoutDecoding()
        {
            return Encoding.GetEncoding(1252).GetString(ReadRecievedBytes(0, null));
        }

        public string GetResultWithoutDecoding(int resultLength)
        {
            return Encoding.GetEncoding(1252).GetString(ReadRecievedBytes(resultLength, null));
        }

        /// <summary>
        /// Reads until the text has come and gives all that came (modem replies, Tibbo login).
        /// </summary>
        public string GetResultWithoutDecoding(string untilText)
        {
            return Encoding.GetEncoding(1252).GetString(ReadRecievedBytes(0, untilText));
        }

        public string GetResultWithoutDecoding(out byte[] result, int resultLength)
        {
            result = ReadRecievedBytes(resultLength, null);
            return Encoding.GetEncoding(1252).GetString(result);
        }

        /// <summary>
        /// Drops everything received and not read yet; with waitForQuiet it first lets the line go quiet (at most
        /// ReadTimeout), so the rest of a reply still on its way is dropped too.
        /// </summary>
        public void ClearInputBuffer(bool waitForQuiet = false)
        {
            var start = Environment.TickCount;
            var lastCount = -1;
            var lastChange = start;
            while (waitForQuiet && Environment.TickCount - lastChange < QuietTime && Environment.TickCount - start < ReadTimeout)
            {
                int count;
                lock (_recievedBytesRepositoryLock)
                    count = _recievedBytesRepository.Length;
                if (count != lastCount)
                {
                    lastCount = count;
                    lastChange = Environment.TickCount;
                }
                Thread.Sleep(PollInterval);
            }
            FlushSerialPort();
        }

        private string Decode(byte[] data)
        {
            return Encoding.GetEncoding(1252).GetString(DecodeBytes(data));
        }

        private byte[] DecodeBytes(byte[] data)
        {
            return data.Length != 0 && OwnerProtocol.DecodePacket(ref data) ? data : new byte[0];
        }

        /// <summary>
        /// Waits WaitBeforeRead, then takes from the received bytes: resultLength bytes (when above 0); or all, once they
        /// hold untilText (when given); or all, once they stopped growing for QuietTime. Gives what came when no byte came
        /// for ReadTimeout (for ReadInCompleteTimeOut, at least QuietTime, once the reply began: the socket hands its bytes on
        /// in pieces). Cancelling throws OperationCanceledException.
        /// </summary>
        private byte[] ReadRecievedBytes(int resultLength, string untilText)
        {
            if (WaitBeforeRead > 0)
                Thread.Sleep(WaitBeforeRead);
            var until = untilText == null ? null : Encoding.GetEncoding(1252).GetString(Encoding.GetEncoding(1252).GetBytes(untilText));
            var lastCount = -1;
            var lastChange = Environment.TickCount;
            while (true)
            {
                CheckCanceled();
                lock (_recievedBytesRepositoryLock)
                {
                    var count = _recievedBytesRepository.Length;
                    var quiet = Environment.TickCount - lastChange;
                    var take = -1;
                    if (resultLength > 0 && count >= resultLength)
                        take = resultLength;
                    else if (until != null && Encoding.GetEncoding(1252).GetString(_recievedBytesRepository).Contains(until))
                        take = count;
                    else if (resultLength <= 0 && until == null && count > 0 && count == lastCount && quiet >= QuietTime)
                        take = count;
                    else if (count == lastCount && quiet >= (count == 0 || ReadInCompleteTimeOut <= 0 ? ReadTimeout : Math.Max(ReadInCompleteTimeOut, QuietTime)))
                        take = count;
                    if (take >= 0)
                    {
                        var result = new byte[take];
                        Array.Copy(_recievedBytesRepository, result, take);
                        var rest = new byte[count - take];
                        Array.Copy(_recievedBytesRepository, take, rest, 0, rest.Length);
                        _recievedBytesRepository = rest;
                        return result;
                    }
                    if (count != lastCount)
                    {
                        lastCount = count;
                        lastChange = Environment.TickCount;
                    }
                }
                Thread.Sleep(PollInterval);
            }
        }

        /// <summary>
        /// The count check runs outside the list lock, so the read of element 0 can race with
        /// another consumer.
        /// </summary>
        protected byte[] GetFirstRecievedPacket()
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
        protected byte[] GetSpecificRecievedPacket(int startIndex, byte[] compareArray)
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

        protected virtual void FlushSerialPort()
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
        /// Gives the reply packet as code page 1252 text; with the Hdlc protocol, the data of the frame.
        /// Returns null when every attempt fails.
        /// </summary>
        public virtual string SendCommandAndGetResult(string command, bool clearRecieveDataList = false, int searchStartIndex = 0, byte[] compareArray = null, int retryCountForSend = 1, int retryCountForGetHdlcPacket = 5, int sleepBetweenGetResult = 100, bool packetRecieveMode = true)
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

                                HdlcPacket packet;
                                if (receiveData != null && OwnerProtocol is Hdlc && HdlcPacket.TryParse(receiveData, 0, receiveData.Length, out packet))
                                    receiveData = packet.GetData();
                                if (receiveData != null)
                                {
                                    return Encoding.GetEncoding(1252).GetString(receiveData);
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
        public virtual void SendCommand(string command, bool clearRecieveDataList, bool encodePacket, bool hasHeaderAndCrc = true)
        {
            if (clearRecieveDataList)
                FlushSerialPort();

            // Encoded packets go through the owner's protocol. Raw strings with a header and CRC
            // are sent as code page 1252 bytes, and those without are treated as hex text.
            lock (_sendCommandLock)
            {
                var buffer = encodePacket ? OwnerProtocol.EncodePacket(command) :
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
        /// Returns the raw packet as code page 1252 text. When the protocol is HDLC, buffer holds
        /// the parsed data, else the raw packet bytes.
        /// </summary>
        public virtual string GetResult(out byte[] buffer, bool packetRecieveMode, int retryCountForHdlcPacket = 5, int sleepBetweenGetResult = 100, int searchStartIndex = 0, byte[] compareArray = null)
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
                        if (OwnerProtocol is Hdlc)
                        {
                            HdlcPacket result;
                            if (HdlcPacket.TryParse(receiveData, 0, receiveData.Length, out result))
                            {
                                buffer = result.GetData();
                            }
                        }
                        else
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
        public virtual HdlcPacket GetResult(int test, out byte[] buffer, bool packetRecieveMode, int retryCountForHdlcPacket = 5, int sleepBetweenGetResult = 100, int searchStartIndex = 0, byte[] compareArray = null)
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

                        if (HdlcPacket.TryParse(receiveData, 0, receiveData.Length, out result))
                            buffer = result.GetData();

                        if (buffer != null && buffer.Length != 0)
                            return result;
                    }
                }
                else if (_recievedBytesRepository.Length != 0)
                    ProcessRecievedData(packetRecieveMode);

                Thread.Sleep(sleepBetweenGetResult);
            }

            return null;
        }


        /// <summary>
        /// Cuts every whole packet that the owner's protocol finds in the received bytes out of
        /// them and queues it. Bytes after the last whole packet stay until more data arrives;
        /// bytes before a packet belong to none and are dropped with it.
        /// </summary>
        private void ProcessRecievedData(bool packetRecieveMode = true)
        {
            lock (_recievedBytesRepositoryLock)
            {
                List<int> startBytes;
                List<int> endBytes;
                int standardLength;
                var packets = OwnerProtocol.ProcessRecievedData(_recievedBytesRepository, packetRecieveMode, out startBytes, out endBytes, out standardLength);
                var consumed = 0;
                foreach (var packet in packets)
                {
                    var start = startBytes[packet[0]];
                    var end = endBytes[packet[1]];
                    if (start < consumed)
                        continue;
                    var recievePacket = new byte[end - start + 1];
                    Array.Copy(_recievedBytesRepository, start, recievePacket, 0, recievePacket.Length);
                    lock (_recievedDataListLock)
                        _recieveDataList.Add(recievePacket);
                    _recievebyteFlag = false;
                    consumed = end + 1;
                }
                if (consumed > 0)
                {
                    var rest = new byte[_recievedBytesRepository.Length - consumed];
                    Array.Copy(_recievedBytesRepository, consumed, rest, 0, rest.Length);
                    _recievedBytesRepository = rest;
                }
            }
        }

        /// <summary>
        /// The command is sent framed by the owner's protocol. The first queued packet that parses
        /// is returned along with its data.
        /// </summary>
        public virtual HdlcPacket SendCommandAndGetHdlcResult(byte[] command, out byte[] data, bool clearRecieveDataList, int retryCountForSend = 1,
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

                        if (clearRecieveDataList)
                            FlushSerialPort();
                        SendCommand(command);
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
                                    if (HdlcPacket.TryParse(receiveData, 0, receiveData.Length, out result))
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

            return null;
        }
    }
}
