/*
 * Keeps a TCP connection to a board at a given address and port, sends it short framed commands
 * built as hex text, and hands back the bytes it replies with. PrepareBoard starts a background
 * thread that connects and then loops on Receive, copying each chunk into a shared 500-byte
 * receive buffer. Command methods clear that buffer, send a frame, poll until a non-zero byte
 * appears, then copy the whole buffer out and raise DataReceivedTcp. Each frame is a two-digit
 * command type, a two-digit payload length, the payload and a CRC-16 over those bytes, all between
 * 0x02 and 0x03. Command exchanges are serialized on one lock, and the buffer contents are shared
 * with the read thread under another. When a command finds the socket closed, it reconnects
 * through Disconnect and PrepareBoard before sending.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Timers;

namespace TorleTor
{
    /// <summary>
    /// Owns at most one socket and one read thread at a time. Dispose and the finalizer both go
    /// through Disconnect, which can run more than once because it checks for a null socket and a
    /// null thread.
    /// </summary>
    public class NewGuardE3Tcp : IDisposable
    {
        /// <summary>
        /// Size of the array placed in SendBuffer when the read thread starts; the command methods
        /// build their own frames and do not write into it.
        /// </summary>
        private const int CommandBufferSize = 14;
        /// <summary>
        /// Length of both the per-Receive chunk and the shared receive buffer, so one Receive never
        /// copies past the buffer's end. Results handed to callers are this long, with zeros past
        /// the reply left by the clear before each send.
        /// </summary>
        private const int ResultBufferSize = 500;
        /// <summary>
        /// Used in Disconnect as the wait, in milliseconds, for the read thread to finish.
        /// </summary>
        private const int TimeToNextCommandByMilliSecond = 1000;

        /// <summary>
        /// SendBufferLock and RecvBufferLock guard only the array references behind SendBuffer and
        /// RecvBuffer, not the bytes inside them.
        /// </summary>
        private object SendBufferLock = new object();
        private object RecvBufferLock = new object();
        /// <summary>
        /// Guards the contents of the receive buffer: the read thread's copy-in, and each clear and
        /// copy-out by the command methods. Every method that holds both takes this one before
        /// RecvBufferLock, so the two are always nested in the same order.
        /// </summary>
        private object _commandResultLock = new object();
        private object _clientSocketLock = new object();
        /// <summary>
        /// Held for the whole of each command exchange, so only one frame is in flight and only one
        /// caller is waiting on the shared buffer at a time.
        /// </summary>
        private object _commandLock = new object();

        private DateTime _CurrentCommandTime = DateTime.Now;

        private Socket _clientSocket = null;
        private IPEndPoint _destination = null;
        /// <summary>
        /// Set by the read thread once its socket exists and cleared by Disconnect. PrepareBoard
        /// waits for it and refuses to start while it is already true.
        /// </summary>
        private bool _readyToWork = false;
        /// <summary>
        /// Run flag for the read loop and for WaitToPrepare. PrepareBoard sets it to its own
        /// result, so a failed preparation leaves it false and TriggerBuzzerTone then returns false
        /// at once.
        /// </summary>
        private bool _continue = false;
        private string _boardIp = string.Empty;
        private Thread _readThread;
        private byte[] _sendBuffer;
        private byte[] _recvBuffer;
        /// <summary>
        /// Byte count of the last Receive; Receive returns 0 when the board closes the connection.
        /// </summary>
        private int _recievedLen;
        /// <summary>
        /// Reply wait limit in milliseconds used by WaitForResult, which raises any value under
        /// 3000 to 3000.
        /// </summary>
        private int _timeout = 0;
        private int _guardSerial = -1;
        private byte _guardId = 0;
        private byte _repeaterId = 0;
        private int _boardPort;

        /// <summary>
        /// Raised on the calling thread after a reply is copied out. The packet data is a private
        /// copy of the whole receive buffer.
        /// </summary>
        public event EventHandler<RecordEvent.PacketEventArgs> DataReceivedTcp;

        public event EventHandler<RecordEvent.ErrorEventArgs> ErrorReceivedTcp;

        /// <summary>
        /// Holds the text of the last failure. Catch blocks and WaitForResult set it, and it is
        /// cleared after a successful connect or a good board status reply.
        /// </summary>
        public string ErrorMessage { get; set; } = string.Empty;

        /// <summary>
        /// کونستراکتور NewGuardE3Tcp
        /// </summary>
        /// <param name="boardIp"></param>
        /// <param name="boardPort"></param>
        public NewGuardE3Tcp(string boardIp, int boardPort = 1001, int timeout = 3000)
        {
            // Only stores settings; no socket or thread exists until PrepareBoard runs or a
            // command reconnects. The timeout is later read by WaitForResult.
            _boardIp = boardIp;
            _boardPort = boardPort;
            _continue = true;
            _timeout = timeout;
        }


        /// <summary>
        /// دیسترکتور NewGuardE3Tcp
        /// </summary>
        ~NewGuardE3Tcp()
        {
            Disconnect();
        }

        public int GuardSerial { set => _guardSerial = value; }

        public byte GuardId { set => _guardId = value; }

        public string BoardIp { get => _boardIp; set => _boardIp = value; }



        #region [ Public Methods ]

        /// <summary>
        /// اماده سازی برد
        /// </summary>
        /// <returns></returns>
        public bool PrepareBoard()
        {
            // Returns false without doing anything while the read thread reports a live
            // connection, so a second call is harmless but reports failure.
            if (!_readyToWork)
            {
                if (_readThread != null)
                {
                    // A leftover thread from an earlier connection is told to stop and given up to
                    // one second to end before a new one is started.
                    _continue = false;
                    _readThread.Join(1000);
                    _readThread = null;
                }

                _continue = true;
                _readThread = new System.Threading.Thread(RunClient);
                _readThread.Start();

                // Blocks for up to 3000 ms, polling every 100 ms, until RunClient sets
                // _readyToWork. The result also becomes the run flag, so a timeout stops the new
                // read loop.
                _continue = WaitToPrepare();
                Logger.Log(TraceEventType.Information, "PrepareBoard successful");
                return _continue;
            }
            else
            {
                Logger.Log(TraceEventType.Information, "PrepareBoard failed");
                return false;
            }
        }


        /// <summary>
        /// Disconnect the TCP client
        /// </summary>
        /// <returns></returns>
        public bool Disconnect()
        {
            // The flags are cleared first so the read loop and WaitToPrepare stop. The send side
            // is shut down and the socket closed, which ends a blocked Receive, and the reference
            // is then dropped so later calls see no socket.
            try
            {
                _readyToWork = false;
                _continue = false;

                if (ClientSocket != null)
                {
                    if (ClientSocket.Connected)
                    {
                        ClientSocket.Shutdown(SocketShutdown.Send);
                    }
                    ClientSocket.Close();
                    ClientSocket = null;
                }

                // RunClient calls Disconnect from the read thread itself, and a thread cannot wait
                // for its own end, so the join is skipped in that case.
                if (_readThread != null && _readThread != Thread.CurrentThread)
                {
                    _continue = false;


                    _readThread.Join(TimeToNextCommandByMilliSecond);
                    _readThread = null;
                }

                return true;
            }
            catch (Exception ex)
            {
                ErrorMessage = "" + ex.Message + " - Inner exception: " + (ex.InnerException?.Message ?? "-");
                Logger.Log(TraceEventType.Error, ErrorMessage);
                return false;
            }
        }

        /// <summary>
        /// اجرا دستور و برگشت یک بافر به عنوان نتیجه
        /// </summary>
        /// <param name="commandType"></param>
        /// <param name="gateNumber"></param>
        /// <param name="timeoutSecond"></param>
        /// <returns></returns>
        public byte[] RunCommandAndGetResult(CommandType commandType, int gateNumber, int timeoutSecond)
        {
            // May return null when the board is not ready, the send fails or no reply arrives in
            // time. timeoutSecond is sent to the device as a payload byte and is also used as the
            // poll interval while waiting.
            var result = SendCommandAndGetResult(commandType, gateNumber, timeoutSecond);
            var status = ParsResult(result);
            Logger.Log(TraceEventType.Information, $"CommandType : {commandType.ToString()} -> CommandResultStatus : {status} - ErrorMessage : {ErrorMessage ?? "-"}");
            return result;
        }

        /// <summary>
        /// Reading this property sends a status frame, takes the command lock and may reconnect
        /// first, so it can block for several seconds.
        /// </summary>
        public bool Connected => GetBoardStatus();

        /// <summary>
        /// گرفتن وضعیت برد
        /// </summary>
        /// <returns></returns>
        public bool GetBoardStatus()
        {
            lock (_commandLock)
            {
                // A missing or closed socket is rebuilt here; false means that reconnect attempt
                // failed.
                if (!CheckSocketStatus())
                    return false;

                CheckNeededTimeout();

                try
                {
                    // A fixed, prebuilt frame is sent as is, rather than one assembled from
                    // CommandType.Status through GetCommandLenght and the CRC helper.
                    byte[] commandBuffer = StringToByteArray("7e140008050067fbdc0800a6377e");
                    Logger.Log(TraceEventType.Information, "GetBoardStatus()-> Send buffer : " + string.Join(" ", commandBuffer));

                    // Cleared before sending so that only bytes arriving after this frame can end
                    // the wait below.
                    ClearRecieveBuffer();
                    var sentByte = ClientSocket?.Send(commandBuffer) ?? 0;

                    if (sentByte > 0)
                    {
                        // Polls every 50 ms until a non-zero byte is present, for at most the
                        // configured timeout or 3000 ms, whichever is larger.
                        if (WaitForResult())
                        {
                            var status = ParsResult(RecvBuffer);
                            if (status == CommandResultStatus.STATUS_OK)
                            {
                                byte[] result;
                                // The copy and the clear happen under the same lock the read
                                // thread uses, so no chunk can land between them.
                                lock (_commandResultLock)
                                {
                                    result = new byte[RecvBuffer.Length];
                                    Array.Copy(RecvBuffer, 0, result, 0, RecvBuffer.Length);
                                    ClearRecieveBuffer();
                                }

                                ErrorMessage = string.Empty;
                                Logger.Log(TraceEventType.Information, "GetBoardStatus()-> Result buffer : " + string.Join(" ", result));
                                DataReceivedTcp?.Invoke(this, new RecordEvent.PacketEventArgs(new RecordEvent.InstantPacket { Data = result }));

                                return true;
                            }
                            else

                                throw new Exception(status.ToString());
                        }

                    }
                }
                catch (Exception ex)
                {
                    // Any failure, including one thrown by the send, makes the method return false
                    // with the reason stored in ErrorMessage.
                    ErrorMessage = ex.Message + " - Inner exception : " + (ex.InnerException?.Message ?? "-");
                }


                return false;

            }
        }

        /// <summary>
        /// Sends a command to trigger the buzzer sound on the device.
        /// </summary>
        /// <param name="volume">Buzzer volume, between 1 and 10.</param>
        /// <returns>True if the command is sent successfully, otherwise false.</returns>
        public bool TriggerBuzzerTone(
            int volume = 1)
        {
            lock (_commandLock)
            {

                try
                {
                    // Once the run flag is off, for example after a failed PrepareBoard or a
                    // Disconnect, no frame is sent and no reconnect is tried.
                    if (!_continue) 
                        return false;

                    // The result is ignored. If reconnecting fails, ClientSocket is null, the send
                    // below yields 0, and the method returns false.
                    CheckSocketStatus();

                    CheckNeededTimeout();

                    // The range is checked after the reconnect attempt, so an out-of-range volume
                    // can still cause a reconnect before it is rejected.
                    if (volume < 1 || volume > 10)
                    {
                        throw new ArgumentOutOfRangeException(nameof(volume), "Volume must be between 1 and 10.");
                    }

                    string commandHighByte = string.Empty;
                    string commandLowByte = string.Empty;

                    string commandTypeParameter = volume.ToString("X2");

                    var commandType = CommandType.BuzzerTone;
                    // The type is written as two decimal digits and later parsed as hex. This
                    // gives the same byte for every CommandType value because all of them are
                    // below 10. For example, volume 5 builds "070105", which becomes the bytes 07
                    // 01 05.
                    string commandTypeString = ((int)commandType).ToString("00");
                    string commandLengthString = GetCommandLenght(commandType);
                    string commandStringBuffer = $"{commandTypeString}{commandLengthString}{commandTypeParameter}";

                    byte[] commandByteBuffer = StringToByteArray(commandStringBuffer);

                    // The CRC covers only the type, length and payload bytes; the 0x02 and 0x03
                    // bytes are added around them afterwards.
                    CreateCrc16IntoHighAndLowByte(commandByteBuffer, 0, commandByteBuffer.Length, out commandHighByte, out commandLowByte);

                    // Build the final command buffer
                    byte[] commandBuffer = StringToByteArray("02" + commandStringBuffer + commandHighByte + commandLowByte + "03");

                    // Clear the receive buffer and send the command
                    ClearRecieveBuffer();
                    // Only the send is checked and no reply is awaited. Whatever the board answers
                    // stays in the receive buffer until the next command clears it.
                    var sentByte = ClientSocket?.Send(commandBuffer) ?? 0;
                    Logger.Log(TraceEventType.Information, $"CommandType: {commandType.ToString()} -> Sent buffer: {string.Join(" ", commandBuffer)}");

                    if (sentByte > 0)
                    {
                        Logger.Log(TraceEventType.Information, "Buzzer tone command sent successfully.");
                        return true;
                    }
                    else
                    {
                        Logger.Log(TraceEventType.Error, "Failed to send buzzer tone command. No data sent.");
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    // Handle any unexpected exceptions and log the error
                    ErrorMessage = ex.Message + " - Inner exception: " + (ex.InnerException?.Message ?? "-");
                    Logger.Log(TraceEventType.Error, ErrorMessage);
                    return false;
                }

            }
        }

        /// <summary>
        /// Builds the same frame as TriggerBuzzerTone but has no volume range check.
        /// </summary>
        public bool TriggerBuzzerToneOld(
            int volume = 1)
        {
            lock (_commandLock)
            {

                try
                {
                    if (!_continue) return false;

                    CheckSocketStatus();

                    CheckNeededTimeout();

                    string commandHighByte = string.Empty;
                    string commandLowByte = string.Empty;

                    string commandTypeParameter = volume.ToString("X2");

                    var commandType = CommandType.BuzzerTone;
                    string commandTypeString = ((int)commandType).ToString("00");
                    string commandLengthString = GetCommandLenght(commandType);
                    string commandStringBuffer = $"{commandTypeString}{commandLengthString}{commandTypeParameter}";

                    byte[] commandByteBuffer = StringToByteArray(commandStringBuffer);

                    CreateCrc16IntoHighAndLowByte(commandByteBuffer, 0, commandByteBuffer.Length, out commandHighByte, out commandLowByte);

                    byte[] commandBuffer = StringToByteArray("02" + commandStringBuffer + commandHighByte + commandLowByte + "03");

                    ClearRecieveBuffer();
                    var sentByte = ClientSocket?.Send(commandBuffer) ?? 0;
                    Logger.Log(TraceEventType.Information, "CommandType : " + commandType.ToString() + " -> Send buffer : " + string.Join(" ", commandBuffer));

                    return true;

                }
                catch (Exception ex)
                {
                    ErrorMessage = ex.Message + " - Inner exception : " + (ex.InnerException?.Message ?? "-");
                }


                return false;

            }
        }

        public CommandResultStatus ParsResult(byte[] result)
        {
            return CommandResultStatus.STATUS_OK;
        }

        public enum CommandResultStatus : int
        {
            STATUS_OK = 0,
            PACKET_ERROR = 1,
            CRC_ERROR = 2,
            UNDEFINED_COMMAND_ERROR = 3,
        }

        /// <summary>
        /// Each value becomes the first byte after 0x02 by way of two decimal digits read as hex,
        /// so a value of 10 or more would not map to the same byte.
        /// </summary>
        public enum CommandType : int
        {
            OpenGate = 5,
            Status = 6,
            BuzzerTone = 7,
        }

        /// <summary>
        /// Deallocate resource for garbage collector
        /// </summary>
        public void Dispose()
        {
            Disconnect();
        }
        #endregion [ Public Methods ]

        #region [ Private Methods ]
        private void CheckNeededTimeout()
        {
        }

        /// <summary>
        /// اجرا دستور های عملیاتی برد و برگشت یک نتیجه
        /// </summary>
        /// <param name="commandType"></param>
        /// <param name="gateNumber"></param>
        /// <param name="timeoutSecond"></param>
        /// <returns></returns>
        private byte[] SendCommandAndGetResult(CommandType commandType, int gateNumber, int timeoutSecond)
        {
            // Returns null without sending when either the run flag or the ready flag is off.
            // Unlike GetBoardStatus, it reconnects only when the ready flag is still set but the
            // socket is gone or closed.
            lock (_commandLock)
            {
                if (!_continue || !_readyToWork) return null;

                if (!CheckSocketStatus())
                {
                    Logger.Log(TraceEventType.Error, "Socket is not ready.");
                    return null;
                }

                CheckNeededTimeout();

                try
                {
                    // Clear the receive buffer
                    ClearRecieveBuffer();

                    // Prepare command string and byte buffer
                    string commandTypeString = ((int)commandType).ToString("00");
                    string commandLengthString = GetCommandLenght(commandType);
                    // Parameters are written as two hex digits each, so gate 12 and timeout 5 give
                    // "0C05", which becomes bytes 0x0C 0x05.
                    string commandStringBuffer = $"{commandTypeString}{commandLengthString}{gateNumber.ToString("X2")}{timeoutSecond.ToString("X2")}";

                    byte[] commandByteBuffer = StringToByteArray(commandStringBuffer);

                    // A gate or timeout above 255 gives three hex digits. The odd-length string
                    // then turns into an empty array, the full frame is empty too, nothing is
                    // sent, and the method returns null.
                    CreateCrc16IntoHighAndLowByte(commandByteBuffer, 0, commandByteBuffer.Length, out string commandHighByte, out string commandLowByte);

                    byte[] commandBuffer = StringToByteArray($"02{commandStringBuffer}{commandHighByte}{commandLowByte}03");
                    int sentByte = ClientSocket?.Send(commandBuffer) ?? 0;
                    Logger.Log(TraceEventType.Information, $"CommandType: {commandType} -> Send buffer: {string.Join(" ", commandBuffer)}");

                    if (sentByte > 0)
                    {
                        // timeoutSecond is passed as the poll interval in milliseconds, not as the
                        // overall limit, which comes from _timeout.
                        if (WaitForResult(timeoutSecond))
                        {
                            if (RecvBuffer != null && RecvBuffer.Length > 0)
                            {
                                byte[] result;
                                lock (_commandResultLock)
                                {
                                    result = new byte[RecvBuffer.Length];
                                    Array.Copy(RecvBuffer, result, RecvBuffer.Length);
                                    ClearRecieveBuffer();
                                }

                                Logger.Log(TraceEventType.Information, $"CommandType: {commandType} -> Result buffer: {string.Join(" ", result)}");
                                DataReceivedTcp?.Invoke(this, new RecordEvent.PacketEventArgs(new RecordEvent.InstantPacket { Data = result }));
                                return result;
                            }
                            else
                            {
                                Logger.Log(TraceEventType.Warning, "No data received from the device.");
                            }
                        }
                    }
                }
                catch (SocketException ex)
                {
                    ErrorMessage = "Socket error: " + ex.Message + " - Inner exception: " + (ex.InnerException?.Message ?? "-");
                    Logger.Log(TraceEventType.Error, ErrorMessage);
                    // Disconnect clears both flags, so later SendCommandAndGetResult and
                    // TriggerBuzzerTone calls return at once until GetBoardStatus or PrepareBoard
                    // connects again.
                    Disconnect();
                }
                catch (Exception ex)
                {
                    ErrorMessage = ex.Message + " - Inner exception: " + (ex.InnerException?.Message ?? "-");
                    Logger.Log(TraceEventType.Error, ErrorMessage);
                }

                return null;
            }
        }

        /// <summary>
        /// The lock makes the swap or read of the array reference atomic; reads and writes of its
        /// bytes go through _commandResultLock instead.
        /// </summary>
        public byte[] RecvBuffer
        {
            get
            {
                lock (RecvBufferLock)
                {
                    return _recvBuffer;
                }
            }
            set
            {
                lock (RecvBufferLock)
                {
                    _recvBuffer = value;
                }
            }
        }
        public byte[] SendBuffer
        {
            get
            {
                lock (SendBufferLock)
                {
                    return _sendBuffer;
                }
            }
            set
            {
                lock (SendBufferLock)
                {
                    _sendBuffer = value;
                }
            }

        }
        /// <summary>
        /// As with RecvBuffer, the lock covers only the reference. Disconnect and RunClient may
        /// close the socket while another thread still holds the returned object.
        /// </summary>
        public Socket ClientSocket
        {
            get
            {
                lock (_clientSocketLock)
                {
                    return _clientSocket;
                }
            }

            set { lock (_clientSocketLock) { _clientSocket = value; } }

        }

        private void OnTimedEvent(Object sender, ElapsedEventArgs e)
        {
            GetBoardStatus();
        }

        private bool CheckSocketStatus()
        {
            // A missing or closed socket is torn down and rebuilt on the caller's thread.
            // PrepareBoard can block for up to about three seconds, plus up to a second spent
            // joining an old read thread.
            if (ClientSocket == null || !ClientSocket.Connected)
            {
                Logger.Log(TraceEventType.Warning, "Socket is not connected. Attempting to reconnect...");
                Disconnect();

                try
                {
                    // Attempt to re-establish the connection
                    if (!PrepareBoard()) return false;

                    // Check if the socket is successfully reconnected
                    if (ClientSocket != null && ClientSocket.Connected)
                    {
                        Logger.Log(TraceEventType.Information, "Reconnection successful.");
                    }
                    else
                    {
                        Logger.Log(TraceEventType.Error, "Reconnection failed. Socket is still not connected.");
                    }
                    // Once PrepareBoard succeeds, the method returns true; the socket check above
                    // only decides which message is logged.
                    return true;
                }
                catch (Exception ex)
                {
                    // Handle the exception during reconnection
                    ErrorMessage = "Failed to reconnect: " + ex.Message + " - Inner exception: " + (ex.InnerException?.Message ?? "-");
                    Logger.Log(TraceEventType.Error, ErrorMessage);
                    return false;
                }
            }

            // Reached only when the socket was present and connected, so this is true unless
            // another thread closed it in between.
            return ClientSocket?.Connected ?? false;
        }

        private void CheckSocketStatusOld()
        {
            if (ClientSocket == null || !ClientSocket.Connected)
            {
                Disconnect();
                PrepareBoard();
            }
        }

        /// <summary>
        /// With the defaults it sleeps 100 ms per pass and gives up after 30 passes, or 3000 ms. It
        /// also stops early when the run flag is cleared, which happens when RunClient fails to
        /// connect and calls Disconnect.
        /// </summary>
        private bool WaitToPrepare(int delay = 100, int timeOut = 3000)
        {
            int i = 0;

            while (_continue && !_readyToWork)
            {
                Thread.Sleep(delay);
                i += delay;
                if (i >= timeOut)
                {
                    Logger.Log(TraceEventType.Warning, "WaitToPrepare timed out.");
                    break;
                }
            }

            if (!_readyToWork)
            {
                Logger.Log(TraceEventType.Error, "Board preparation failed to complete within the timeout period.");
            }

            return _readyToWork;
        }

        private bool WaitForResult(int timeoutSecond = 50)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();

            // For example, a _timeout of 3000 and a 50 ms poll give about 60 checks before giving
            // up; a configured timeout of 1000 is still treated as 3000.
            int workingTimeout = _timeout < 3000 ? 3000 : _timeout;

            while (stopwatch.ElapsedMilliseconds < workingTimeout)
            {
                // A reply counts as present as soon as any byte is non-zero, so a reply made only
                // of zero bytes looks the same as no reply.
                if (!IsEmptyBuffer(RecvBuffer)) return true;

                Thread.Sleep(timeoutSecond);
            }
            stopwatch.Stop();

            // Overwrites any earlier error text; callers log this text or keep it as the reason
            // for their failure.
            ErrorMessage = "The device does not respond... Check network";

            return false;
        }
        /// <summary>
        /// بررسی خالی بودن یک بافر
        /// </summary>
        /// <param name="buffer"></param>
        /// <returns></returns>
        private bool IsEmptyBuffer(byte[] buffer)
        {
            // Null and all-zero arrays both count as empty, which matches the state
            // ClearRecieveBuffer leaves behind.
            if (buffer == null)
                return true;

            return !buffer.Any(item => item != 0);
        }
        /// <summary>
        /// بدست اوردن طول رشته دستورات
        /// </summary>
        /// <param name="commandType"></param>
        /// <returns></returns>
        private string GetCommandLenght(CommandType commandType)
        {
            // Gives the payload byte count for the frame's length field: OpenGate carries gate and
            // timeout, Status carries nothing, and BuzzerTone carries the volume. Any other value
            // falls back to 1. The count is returned as two decimal digits, so OpenGate gives
            // "02".
            int byteCount = 1;
            switch (commandType)
            {
                case CommandType.OpenGate:
                    byteCount = 2;
                    break;
                case CommandType.Status:
                    byteCount = 0;
                    break;
                case CommandType.BuzzerTone:
                    byteCount = 1;
                    break;
            }

            return byteCount.ToString("00");
        }
        /// <summary>
        /// گرفتن یک رشته و برگشت یک بافر از ان
        /// </summary>
        /// <param name="hex"></param>
        /// <returns></returns>
        private byte[] StringToByteArray(string hex)
        {
            var bytes = new List<byte>();
            // An odd-length string yields an empty array rather than an error. Non-hex characters
            // make Convert.ToByte throw, and the command methods catch that. For example, "0C05"
            // gives 0x0C, 0x05.
            if (hex.Length % 2 == 0)
            {
                for (int i = 0; i < hex.Length - 1; i += 2)
                    bytes.Add(Convert.ToByte(hex.Substring(i, 2), 16));
            }
            return bytes.ToArray();
        }
        /// <summary>
        /// ایجاد یک بافر از رشته تولید شذه
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        /// <param name="count"></param>
        /// <param name="highByte"></param>
        /// <param name="lowByte"></param>
        /// <returns></returns>
        private ushort CreateCrc16IntoHighAndLowByte(IList<byte> buffer, int offset, int count, out string highByte, out string lowByte)
        {
            highByte = string.Empty;
            lowByte = string.Empty;

            // This is the reflected CRC-16 with polynomial 0xA001 and start value 0xFFFF, the form
            // used by Modbus. The loop runs from offset up to count, so count acts as an end
            // index; every caller passes offset 0.
            ushort crc = 0xFFFF;

            for (int i = offset; i < count; ++i)
            {
                crc ^= buffer[i];
                for (int j = 0; j < 8; ++j)
                {
                    ushort previous = crc;
                    crc >>= 1;
                    if ((previous & 1) != 0)
                        crc ^= 0xA001;
                }
            }

            // highByte receives the CRC's low 8 bits and lowByte its high 8 bits. The frames write
            // highByte first, so the low 8 bits go out first. PadLeft keeps single-digit values at
            // two characters, so 0x7 becomes "07".
            lowByte = ((crc >> 8) & 0xFF).ToString("X").PadLeft(2, '0');
            highByte = (crc & 0xFF).ToString("X").PadLeft(2, '0');

            return crc;
        }
        /// <summary>
        /// برقراری یک کانکشن با برد
        /// </summary>
        /// <param name="addr"></param>
        /// <param name="sockType"></param>
        /// <param name="sockProtocol"></param>
        private void ConnectToServer(IPAddress addr, SocketType sockType, System.Net.Sockets.ProtocolType sockProtocol)
        {
            try
            {
                ClientSocket = new Socket(addr.AddressFamily, sockType, sockProtocol)
                {
                    ReceiveTimeout = 5000, // Timeout برای دریافت داده
                    SendTimeout = 5000     // Timeout برای ارسال داده
                };

                _destination = new IPEndPoint(addr, _boardPort);
                ClientSocket.Connect(_destination);
                ErrorMessage = string.Empty;
                _readyToWork = true;
            }
            catch (SocketException ex)
            {
                ErrorMessage = $"Connection failed: {ex.Message}";
                Logger.Log(TraceEventType.Error, ErrorMessage);

                // بازنشانی متغیرها
                Disconnect();
            }
        }


        /// <summary>
        /// کنترل حالت اتصال
        /// </summary>
        private void Reconnect(IPAddress addr, SocketType sockType, System.Net.Sockets.ProtocolType sockProtocol)
        {
            _readyToWork = false; // تنظیم وضعیت به عدم آمادگی
            Logger.Log(TraceEventType.Warning, "Attempting to reconnect...");

            int retryCount = 1;
            int maxRetries = 3;
            int delayBetweenRetries = 2000; // تأخیر برای تلاش مجدد

            while (retryCount <= maxRetries)
            {
                try
                {
                    ConnectToServer(addr, sockType, sockProtocol);
                    if (_readyToWork)
                    {
                        Logger.Log(TraceEventType.Information, "Reconnected successfully.");
                        break;
                    }
                    else
                    {
                        Logger.Log(TraceEventType.Warning, $"Reconnect attempt {retryCount} failed.");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(TraceEventType.Error, $"Reconnect attempt {retryCount} failed: {ex.Message}");
                }

                Thread.Sleep(delayBetweenRetries);
                retryCount++;
            }

            if (!_readyToWork)
            {
                Logger.Log(TraceEventType.Error, "Failed to reconnect after multiple attempts.");
                Disconnect();
            }
        }


        /// <summary>
        /// اصلی ترین متد کلاس
        /// در اینجا دستورات به صورت مداوم - در یک حلقه بی نهایت - از دستگاه خوانده میشود و در یک بافر قرار میگیرد است
        /// </summary>
        private void RunClient()
        {
            // Runs on the thread that PrepareBoard starts, and lives until the connection closes
            // or fails, or until the run flag is cleared.
            SocketType sockType = SocketType.Stream;
            System.Net.Sockets.ProtocolType sockProtocol = System.Net.Sockets.ProtocolType.Tcp;
            var addr = IPAddress.Parse(_boardIp);

            // Fresh buffers are allocated on every start, so a new connection never sees bytes
            // left from the previous one.
            SendBuffer = new byte[CommandBufferSize];
            RecvBuffer = new byte[ResultBufferSize];

            try
            {
                // No receive timeout is set on this socket. Receive therefore waits until data
                // arrives, the board closes the connection, or Disconnect closes the socket and
                // Receive throws.
                ClientSocket = new Socket(addr.AddressFamily, sockType, sockProtocol);

                try
                {
                    _destination = new IPEndPoint(addr, _boardPort);
                    ClientSocket?.Connect(_destination);
                    ErrorMessage = string.Empty;
                }
                catch (SocketException ex)
                {
                    ErrorMessage = ex.Message + " - Inner exception : " + (ex.InnerException?.Message ?? "-");
                    Logger.Log(TraceEventType.Error, ex.Message);
                    // Disconnect sets ClientSocket to null and clears the run flag. The else
                    // branch below then runs, the ready flag stays false, and WaitToPrepare
                    // returns false early.
                    Disconnect();
                }

                if (ClientSocket != null)
                {
                    // Setting this flag is what releases WaitToPrepare inside PrepareBoard.
                    _readyToWork = true;

                    // Receive blocks on a local buffer, and the bytes are then copied from index 0
                    // of the shared 500-byte buffer. A
                    // result of 0 means the board closed the connection, so the socket is closed
                    // and the loop ends. _recievedLen is not read by the command methods.
                    while (_continue && _readyToWork)
                    {
                        // Receive runs outside _commandResultLock; only the copy into RecvBuffer
                        // holds it, so a command cannot clear or copy RecvBuffer mid-write.
                        var chunk = new byte[ResultBufferSize];
                        _recievedLen = ClientSocket?.Receive(chunk) ?? 0;
                        if (_recievedLen == 0)
                        {
                            ClientSocket?.Close();
                            ClientSocket?.Dispose();
                            break;
                        }
                        lock (_commandResultLock)
                        {
                            Array.Copy(chunk, 0, RecvBuffer, 0, _recievedLen);
                        }
                        // The short pause yields the processor between reads; incoming data keeps
                        // queuing in the socket meanwhile.
                        Thread.Sleep(10);
                    }
                }
                else
                {
                    Disconnect();
                }
            }
            catch (SocketException e)
            {
                string message = e.Message;
                Logger.Log(TraceEventType.Error, message);
                ErrorMessage = message;
                Disconnect();
            }
            catch (ObjectDisposedException e)
            {
                ErrorMessage = e.Message;
                Logger.Log(TraceEventType.Error, e.Message);
                Disconnect();
            }
            finally
            {
                // Runs on every exit path; once Disconnect has set the property to null, these
                // calls do nothing.
                ClientSocket?.Close();
                ClientSocket?.Dispose();
            }
        }

        /// <summary>
        /// پاکسازی بافر از دستورات
        /// </summary>
        private void ClearRecieveBuffer()
        {
            // Zeroes every byte in place rather than replacing the array, so the read thread keeps
            // writing into the same buffer. A null buffer before the first start is skipped.
            lock (_commandResultLock)
            {
                if (RecvBuffer?.Length > 0)
                    Array.Clear(RecvBuffer, 0, RecvBuffer.Length);
            }
        }
        #endregion [ Private Methods ]
    }
}
