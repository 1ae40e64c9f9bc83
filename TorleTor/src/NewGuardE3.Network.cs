/*
 * Drives the TCP link to the device and the reading of its stored records. Command methods clear
 * RecvBuffer, write bytes to ClientSocket under _commandLock, then poll RecvBuffer until a
 * non-zero byte appears or the wait ends. ConnectToServer sets _readyToWork, and the disconnect
 * methods clear it together with _continue; the send and wait paths check these flags first. A
 * thread-pool timer sends a CRC-16 framed heartbeat unless data arrived recently. Record reading
 * fetches batches through the HDLC send helpers into _events, splits them into fixed-length
 * records, and returns the parsed head record, which stays queued until HdlcNextRecord removes it
 * and advances.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using TorleTor.Utilities;
using Convert = System.Convert;

namespace TorleTor
{
    public partial class NewGuardE3 : Device
    {
        /// <summary>
        /// Sends one command and returns a copy of the reply. It returns null when the flags say
        /// the link is stopped, the socket cannot be brought up, nothing was sent, no non-zero byte
        /// arrived in time, or an exception occurred. The returned array has the full length of
        /// RecvBuffer, so it can carry trailing zero bytes after the real reply.
        /// </summary>
        private byte[] SendCommandAndGetResultTcpOld(byte[] commandBytes, int timeoutSecond = ReadTimeout)
        {
            // The lock covers the whole clear, send and wait sequence, so two callers cannot clear
            // or consume each other's reply in the shared RecvBuffer.
            lock (_commandLock)
            {
                if (!_continue || !_readyToWork) return null;

                // CheckSocketStatus may disconnect and rebuild the connection itself before this
                // send goes ahead.
                if (!CheckSocketStatus())
                {
                    Logger.Log(TraceEventType.Error, "Socket is not ready.");
                    return null;
                }

                CheckNeededTimeout();

                try
                {
                    // Zeroing the old contents first keeps a previous reply from satisfying
                    // WaitForResult, which treats an all-zero buffer as no reply yet.
                    ClearRecieveBuffer();

                    // Send the command
                    int sent = ClientSocket?.Send(commandBytes) ?? 0;
                    Logger.Log(TraceEventType.Information, $"Send buffer: {string.Join(" ", commandBytes)}");

                    // Wait for the response
                    if (sent > 0 && WaitForResult())
                    {
                        if (RecvBuffer != null && RecvBuffer.Length > 0)
                        {
                            // The copy must be taken before ClearRecieveBuffer, because clearing
                            // zeroes the same array in place.
                            byte[] result = new byte[RecvBuffer.Length];
                            Array.Copy(RecvBuffer, result, RecvBuffer.Length);
                            ClearRecieveBuffer();

                            Logger.Log(TraceEventType.Information, $"Result buffer: {string.Join(" ", result)}");
                            // Raise the received packet event
                            DataReceivedTcp?.Invoke(this, new RecordEvent.PacketEventArgs(new RecordEvent.InstantPacket
                            {
                                Data = result
                            }));
                            // DataReceivedTcp subscribers get the same array instance that is
                            // returned to the caller.
                            return result;
                        }
                        else
                        {
                            Logger.Log(TraceEventType.Warning, "No data received from the device.");
                        }
                    }
                }
                catch (SocketException socketException)
                {
                    // Only a SocketException drops the connection through Disconnect(true). Other
                    // exceptions just record ErrorMessage and leave the socket as it is.
                    ErrorMessage = $"Socket error: {socketException.Message} - Inner exception: {socketException.InnerException?.Message ?? "-"}";
                    Logger.Log(TraceEventType.Error, ErrorMessage);

                    // Attempt to reconnect
                    Disconnect(true);
                }
                catch (Exception exception)
                {
                    ErrorMessage = $"{exception.Message} - Inner exception: {exception.InnerException?.Message ?? "-"}";
                    Logger.Log(TraceEventType.Error, ErrorMessage);
                }

                return null;
            }
        }


        /// <summary>
        /// Runs the same exchange as SendCommandAndGetResultTcpOld but reports only whether a reply
        /// arrived. The bytes are logged and discarded, and no DataReceivedTcp event is raised. It
        /// checks _readyToWork alone and never reconnects. A null ClientSocket gives sent = 0 and a
        /// false result.
        /// </summary>
        private bool SendCommandAndGetResultTcp(byte[] commandBytes, int timeoutSecond = ReadTimeout)
        {
            lock (_commandLock)
            {
                if (!_readyToWork) return false;

                CheckNeededTimeout();
                try
                {
                    ClearRecieveBuffer();
                    int sent = ClientSocket?.Send(commandBytes) ?? 0;

                    if (sent > 0 && WaitForResult())
                    {
                        if (RecvBuffer != null && RecvBuffer.Length > 0)
                        {
                            byte[] result = new byte[RecvBuffer.Length];
                            Array.Copy(RecvBuffer, result, RecvBuffer.Length);
                            ClearRecieveBuffer();
                            Logger.Log(TraceEventType.Information, $"Result buffer: {string.Join(" ", result)}");
                            return result.Length > 0;
                        }
                        else
                        {
                            Logger.Log(TraceEventType.Warning, "No data received from the device.");
                        }
                    }
                }
                catch (SocketException exp)
                {
                    ErrorMessage = $"Socket error: {exp.Message} - Inner exception: {exp.InnerException?.Message ?? "-"}";
                    Logger.Log(TraceEventType.Error, ErrorMessage);
                    Disconnect(true);
                }
                catch (Exception exception)
                {
                    ErrorMessage = $"{exception.Message} - Inner exception: {exception.InnerException?.Message ?? "-"}";
                    Logger.Log(TraceEventType.Error, ErrorMessage);
                }
                return false;
            }

        }

        /// <summary>
        /// Only reading and replacing the array reference happen under RecvBufferLock. The bytes
        /// inside are polled and zeroed elsewhere without that lock.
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

        /// <summary>
        /// Same pattern as RecvBuffer: SendBufferLock guards the reference, not the contents.
        /// </summary>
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
        /// The lock makes swapping the socket reference atomic. Calls made on the returned socket
        /// run outside it.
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
            set
            {
                lock (_clientSocketLock)
                {
                    _clientSocket = value;
                }
            }
        }


        /// <summary>
        /// When the socket is missing or reports not connected, this disconnects, then calls
        /// PrepareListener unless IsCanceled. It returns false when PrepareListener fails or
        /// throws. A connected socket goes straight to the last line. Connected reflects the socket
        /// state as of its last operation, so a peer that vanished silently can still read as
        /// connected here.
        /// </summary>
        private bool CheckSocketStatus()
        {
            // Check if the socket is null or not connected
            if (ClientSocket == null || !ClientSocket.Connected)
            {
                Logger.Log(TraceEventType.Warning, "Socket is not connected. Attempting to reconnect...");

                // Attempt reconnection
                Disconnect(true);
                try
                {
                    if (!IsCanceled)
                    {
                        // Attempt to reinitialize and reconnect
                        if (!PrepareListener())
                            return false;
                    }

                    // Check if reconnection was successful
                    if (ClientSocket != null && ClientSocket.Connected)
                    {
                        Logger.Log(TraceEventType.Information, "Reconnection successful.");
                    }
                    else
                    {
                        Logger.Log(TraceEventType.Error, "Reconnection failed. Socket is still not connected.");

                    }


                    return true;
                }
                catch (Exception exception)
                {
                    ErrorMessage = $"Failed to reconnect: {exception.Message} - Inner exception: {exception.InnerException?.Message ?? "-"}";
                    Logger.Log(TraceEventType.Error, ErrorMessage);
                    return false;
                }
            }
            return ClientSocket?.Connected ?? false;
        }

        /// <summary>
        /// Rebuilds the connection when the socket is missing or not connected. It ignores
        /// PrepareListener's result, and its exceptions reach the caller.
        /// </summary>
        private void CheckSocketStatusOld()
        {
            // Check if the socket is not connected
            if (ClientSocket == null || !ClientSocket.Connected)
            {
                // Disconnect and then Prepare Again
                Disconnect(true);
                PrepareListener();
            }
        }

        /// <summary>
        /// Polls _readyToWork every delay ms and returns its final value. It stops early once
        /// _continue turns false. For example, delay 100 and timeOut 1000 allow at most 10 sleeps.
        /// The counter adds nominal delays only, so time spent outside Sleep is not counted.
        /// </summary>
        private bool WaitToPrepare(int delay = 100, int timeOut = ReadTimeout)
        {
            var counter = 0;
            while (_continue && !_readyToWork)
            {
                System.Threading.Thread.Sleep(delay);
                counter += delay;

                if (counter >= timeOut)
                {
                    Logger.Log(TraceEventType.Warning, "WaitToPrepare timed out.");
                    break; // Prevent an infinite loop
                }
            }

            if (!_readyToWork)
            {
                Logger.Log(TraceEventType.Error, "Board preparation failed to complete within the timeout period.");
            }

            return _readyToWork;
        }

        /// <summary>
        /// The parameter is the pause between polls in milliseconds. The total limit is the larger
        /// of _timeout and ReadTimeout, measured by the stopwatch. For example, a 2000 ms limit
        /// polled every 50 ms allows about 40 checks before giving up.
        /// </summary>
        private bool WaitForResult(int timeoutSecond = ResultBufferSize / 10)
        {
            var stopWatch = new Stopwatch();
            stopWatch.Start();

            int effectiveReadTimeout = _timeout < ReadTimeout ? ReadTimeout : _timeout;
            while (stopWatch.ElapsedMilliseconds < (effectiveReadTimeout))
            {
                if (!IsEmptyBuffer(RecvBuffer))
                    return true;

                // Wait for the next chunk of data
                System.Threading.Thread.Sleep(timeoutSecond);
            }
            stopWatch.Stop();
            // A last check after the loop catches a reply that landed during the final sleep.
            if (!IsEmptyBuffer(RecvBuffer))
                return true;
            // ErrorMessage is set only on this timeout path; a true result leaves it as it was.
            ErrorMessage = "The device does not respond... Check network";
            return false;
        }

        /// <summary>
        /// A null buffer, or one whose bytes are all zero, counts as empty. Because
        /// ClearRecieveBuffer zeroes the array rather than replacing it, a reply made only of zero
        /// bytes looks the same as no reply.
        /// </summary>
        private bool IsEmptyBuffer(byte[] buffer)
        {
            if (buffer == null) return true;
            return !(buffer.Any(item => item != 0));
        }

        /// <summary>
        /// Returns the length field as a two-digit decimal string. OpenGate gives "02", Status
        /// gives "00", and BuzzerTone or any other command type gives "01".
        /// </summary>
        private string GetCommandLenght(CommandType commandType)
        {
            var lenght = 1;
            switch (commandType)
            {
                case CommandType.OpenGate:
                    {
                        lenght = 2;
                        break;
                    }
                case CommandType.Status:
                    {
                        lenght = 0;
                        break;
                    }
                case CommandType.BuzzerTone:
                    {
                        lenght = 1;
                        break;
                    }
            }
            return lenght.ToString("00");
        }

        /// <summary>
        /// Parses hex two characters at a time. An odd length yields an empty array instead of an
        /// error: "0A1B" gives {0x0A, 0x1B}, while "0A1" gives {}. Non-hex characters make
        /// Convert.ToByte throw FormatException, and a null string throws when .Length is read.
        /// </summary>
        private byte[] StringToByteArray(String hex)
        {
            List<byte> bytes = new List<byte>();
            if (hex.Length % 2 == 0) // must be even
            {
                for (int i = 0; i < hex.Length - 1; i += 2)
                    bytes.Add((Convert.ToByte(hex.Substring(i, 2), 16)));
            }

            return bytes.ToArray();

        }

        /// <summary>
        /// Computes the reflected CRC-16 with initial value 0xFFFF and polynomial 0xA001 (the
        /// Modbus form), the same as CalculateCrc16. It runs over indices offset up to, not
        /// including, count, so count is an end index, not a length. Each out string is two
        /// upper-case hex digits: lowByte gets bits 8–15 and highByte gets bits 0–7. For example,
        /// CRC 0x1205 gives lowByte "12" and highByte "05", the PadLeft turning "5" into "05".
        /// </summary>
        private ushort CreateCrc16IntoHighAndLowByte(IList<byte> buffer, int offset, int count, out string highByte, out string lowByte)
        {
            highByte = string.Empty;
            lowByte = string.Empty;

            ushort crc = 0xFFFF;

            for (var index = offset; index < count; index++)
            {
                crc ^= buffer[index];
                for (var i = 0; i < 8; i++)
                {
                    var flag = crc;
                    crc >>= 1;
                    if ((flag & 1) != 0)
                        crc ^= 0xA001;

                }
            }
            lowByte = ((crc >> 8) & 0xFF).ToString("X").PadLeft(2, '0');
            highByte = (crc & 0xFF).ToString("X").PadLeft(2, '0');

            return crc;
        }

        /// <summary>
        /// Creates a fresh socket whose send and receive timeouts are LockTimeout milliseconds,
        /// then connects synchronously to addr on _boardPort. Only a successful connect clears
        /// ErrorMessage and sets _readyToWork, which WaitToPrepare and the send methods depend on.
        /// A SocketException is logged and followed by Disconnect(true). Other exceptions, such as
        /// those from a null addr, reach the caller.
        /// </summary>
        private void ConnectToServer(IPAddress addr, SocketType sockType, System.Net.Sockets.ProtocolType sockProtocol)
        {
            try
            {
                ClientSocket = new Socket(addr.AddressFamily, sockType, sockProtocol)
                {
                    ReceiveTimeout = LockTimeout,
                    SendTimeout = LockTimeout
                };

                _destination = new IPEndPoint(addr, _boardPort);
                ClientSocket.Connect(_destination);

                ErrorMessage = string.Empty;
                _readyToWork = true;
            }
            catch (SocketException exp)
            {
                ErrorMessage = $"Connection failed: {exp.Message}";
                Logger.Log(TraceEventType.Error, ErrorMessage);
                Disconnect(true);
            }
        }

        /// <summary>
        /// Null, empty or whitespace-only input gives an empty array. Space characters are stripped
        /// first, so "0A 1B" gives {0x0A, 0x1B}, while "0A1" throws ArgumentException. Unlike
        /// StringToByteArray, an odd length is an error here. Only spaces are removed; tabs or
        /// other separators reach Convert.ToByte and throw FormatException.
        /// </summary>
        private byte[] HexStringToBytes(string hex)
        {
            if (string.IsNullOrWhiteSpace(hex)) return new byte[0];

            // Remove spaces and convert to bytes
            hex = hex.Replace(" ", "");
            if (hex.Length % 2 != 0) throw new ArgumentException("Hex string must have even length");

            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return bytes;
        }

        /// <summary>
        /// As in CreateCrc16IntoHighAndLowByte, count is an exclusive end index. A null buffer, or
        /// an empty range where offset &gt;= count, returns 0 without running the loop. Each byte
        /// is XORed into the low half of the CRC and shifted out one bit at a time, with 0xA001
        /// XORed in whenever a 1 bit drops off.
        /// </summary>
        private ushort CalculateCrc16(IList<byte> buffer, int offset, int count)
        {
            if (buffer == null || offset >= count) return 0;

            ushort crc = 0xFFFF; // Initial value

            for (int i = offset; i < count; i++)
            {
                crc ^= buffer[i];

                for (int j = 0; j < 8; j++)
                {
                    bool lsb = (crc & 0x1) != 0;
                    crc >>= 1;

                    if (lsb)
                        crc ^= 0xA001; // Polynomial
                }
            }

            return crc;
        }
        /// <summary>
        /// Builds the heartbeat frame in this order: magic bytes from ConstCommandStr, a zero byte,
        /// a 2-byte little-endian length, the 6-byte payload, a 2-byte little-endian CRC, and the
        /// end marker. RecieverSerial goes through Convert.ToUInt32, so a non-numeric or
        /// out-of-range serial throws. BitConverter writes it in host byte order. ErrorMessage is
        /// cleared first.
        /// </summary>
        private byte[] GetHeartBeatCommandPacket()
        {
            ErrorMessage = string.Empty;

            // Sequence fixed to 0x17 (23)
            byte seq = 0x17;

            // Serialna (4B)
            byte[] serialNumberBytes = BitConverter.GetBytes(Convert.ToUInt32(RecieverSerial));

            // Dužina paketa: 1 (tip) + 4 (serial) + 1 (sequence)
            int payloadLength = 1 + serialNumberBytes.Length + 1;

            // Whatever ends up at index 0 is left out of the CRC below, which starts at index 1.
            // Every later byte up to the sequence is covered.
            var packet = new List<byte>();

            // Magic
            packet.AddRange(HexStringToBytes(ConstCommandStr));

            packet.Add(0x00);

            // Dužina paketa na 2B little-endian
            packet.Add((byte)(payloadLength & 0xFF));
            // With a length of 6, the two bytes written are 0x06 then 0x00.
            packet.Add((byte)((payloadLength >> 8) & 0xFF));

            // Payload
            packet.AddRange(serialNumberBytes);         // 4B serijske
            packet.Add(0x51);                           // Tip (heartbeat)
            packet.Add(seq);                            // Sekvenca

            // CRC od indeksa 1 do kraja
            ushort crc = CalculateCrc16(packet, 1, packet.Count);

            // CRC little-endian
            packet.Add((byte)(crc & 0xFF));
            packet.Add((byte)((crc >> 8) & 0xFF));

            // End marker
            packet.Add(0x7E);

            return packet.ToArray();
        }

        #region KEEPALIVE ADD-ON (TCP heartbeat)
        /// <summary>
        /// Creates the timer only once while HasHeartBeat is set; later calls leave a running timer
        /// alone. It first fires 35 s after the call and then every 35 s, on a thread-pool thread,
        /// so ticks can run alongside command exchanges.
        /// </summary>
        private void StartKeepAliveTimer()
        {
            if (!HasHeartBeat) return;
            if (_keepAliveTimer == null)
            {
                _keepAliveTimer = new System.Threading.Timer(
                    KeepAliveTimerCallback,
                    null,
                    dueTime: 35000,
                    period: 35000
                );
                Logger.Log(TraceEventType.Verbose, "Keep-alive timer started.");
            }
        }

        /// <summary>
        /// Stops further ticks before disposing the timer. Errors are swallowed so teardown can
        /// call this unconditionally. Setting the field to null lets StartKeepAliveTimer build a
        /// new timer later.
        /// </summary>
        private void StopKeepAliveTimer()
        {
            try { _keepAliveTimer?.Change(Timeout.Infinite, Timeout.Infinite); } catch { }
            try { _keepAliveTimer?.Dispose(); } catch { }
            _keepAliveTimer = null;
        }

        /// <summary>
        /// Enables OS-level TCP keep-alive on s. The idle time and probe interval are in
        /// milliseconds, packed as three 4-byte values (on flag, time, interval) into the 12-byte
        /// input IOControl takes. _keepAliveTcp is set only after IOControl succeeds, so a failure
        /// is only logged and the next call tries again. Once the flag is set, calls return without
        /// touching the socket.
        /// </summary>
        private void ConfigureTcpKeepAlive(Socket s, uint keepAliveTimeMs, uint keepAliveIntervalMs)
        {
            if (!HasHeartBeat) return;

            if (_keepAliveTcp) return;

            try
            {
                // Struktura tcp_keepalive (on/off, time, interval)
                byte[] keepAliveValues = new byte[12];
                BitConverter.GetBytes(1u).CopyTo(keepAliveValues, 0);
                BitConverter.GetBytes(keepAliveTimeMs).CopyTo(keepAliveValues, 4);
                BitConverter.GetBytes(keepAliveIntervalMs).CopyTo(keepAliveValues, 8);

                // Windows: SIO_KEEPALIVE_VALS = 0x98000004
                s.IOControl(unchecked((int)IOControlCode.KeepAliveValues), keepAliveValues, null);
                _keepAliveTcp = true;

            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Warning, $"ConfigureTcpKeepAlive failed: {ex.Message}");
            }
        }
        
        /// <summary>
        /// A tick does nothing unless heartbeats are enabled, the object is not canceled,
        /// _readyToWork is set and the socket is connected. DateTime.MinValue means nothing has
        /// been received yet, so the heartbeat goes out. Otherwise, recent traffic skips it: with a
        /// 30000 ms window, a receive 12000 ms ago skips the heartbeat and one 40000 ms ago sends
        /// it.
        /// </summary>
        private void KeepAliveTimerCallback(object state)
        {
            if (!HasHeartBeat || IsCanceled || !_readyToWork || _clientSocket == null || !_clientSocket.Connected)
                return;

            // Reading the field once gives one consistent value for both the MinValue test and the
            // subtraction.
            var lastReceive = _lastReceiveUtc;
            if (lastReceive != DateTime.MinValue)
            {
                var msSince = (int)(DateTime.UtcNow - lastReceive).TotalMilliseconds;
                // A negative span, where the clock moved back past the stored time, falls through
                // and sends the heartbeat.
                if (msSince >= 0 && msSince < _skipHeartbeatIfRecentMs)
                {
                    Logger.Log(TraceEventType.Verbose, $"KeepAlive skipped: last receive {msSince}ms ago.");
                    return;
                }

            }

            SendAlivCommand();
        }

        /// <summary>
        /// TryEnter makes a tick that overlaps a heartbeat still in progress return at once instead
        /// of queueing behind it. _sendLock then orders the write against other writers that take
        /// the same lock. Only SocketException is caught here. The finally block releases
        /// _keepAliveLock on every path after a successful TryEnter.
        /// </summary>
        private void SendAlivCommand()
        {
            if (!HasHeartBeat) return;

            if (!Monitor.TryEnter(_keepAliveLock))
                return;
            try
            {
                lock (_sendLock)
                {

                    try
                    {
                        WriteNetwork(_keepAliveCommand, 0, _keepAliveCommand.Length);
                        Logger.Log(TraceEventType.Verbose, "KeepAlive: heartbeat sent.");
                    }
                    catch (SocketException ex)
                    {
                        Logger.Log(TraceEventType.Warning, $"KeepAlive send failed: {ex.Message}");
                    }
                }
            }
            finally
            {
                Monitor.Exit(_keepAliveLock);
            }
        }
        #endregion

        /// <summary>
        /// Clears the run flags first, so loops watching _continue or _readyToWork wind down and
        /// keep-alive ticks return early. Each socket step swallows its own error, so a half-closed
        /// socket still ends up null. The queues are cleared under _recvLock so they are not
        /// emptied in the middle of a locked update. Resetting the event keeps a stale signal from
        /// completing the next wait.
        /// </summary>
        private void DisconnectTcp()
        {
            _continue = false;
            _readyToWork = false;
            _isPrepared = false;

            try { _clientSocket?.Shutdown(SocketShutdown.Both); } catch { }
            try { _clientSocket?.Close(); } catch { }
            try { _clientSocket?.Dispose(); } catch { }
            _clientSocket = null;

            lock (_recvLock)
            {
                _receiveQueue?.Clear();
                _recvTempBuffer?.Clear();
            }
            _responseReceivedTcpEvent?.Reset();
            Logger.Log(TraceEventType.Information, "TCP disconnected.");
        }
        /// <summary>
        /// Returns false without doing anything for USB-based devices. Otherwise it marks the
        /// object disposed and stops the flags. It then shuts down and closes the socket and waits
        /// up to TimeToNextCommandByMilliSecond ms for _readThread. Finally it replaces the
        /// response event and clears _receiveQueue, returning true unless an unexpected exception
        /// escapes. Every path that enters the try ends in StopKeepAliveTimer.
        /// </summary>
        private bool DisconnectTcp1()
        {
            if (IsBasedOnUSB) return false;

            try
            {
                _disposed = true;
                _continue = false;
                _readyToWork = false;
                _isPrepared = false;

                Logger.Log(TraceEventType.Information, "DisconnectTcp: starting cleanup...");

                // 1) Shut down the TCP client socket (graceful first)
                if (_clientSocket != null)
                {
                    try
                    {
                        // Shutdown is attempted only on a connected socket; on an unconnected one
                        // it throws SocketException.
                        if (_clientSocket.Connected)
                        {
                            try
                            {
                                _clientSocket.Shutdown(SocketShutdown.Both);
                                Logger.Log(TraceEventType.Verbose, "DisconnectTcp: socket shutdown completed.");
                            }
                            catch (SocketException socketExp)
                            {
                                Logger.Log(TraceEventType.Warning, $"DisconnectTcp: shutdown failed - {socketExp.SocketErrorCode}");
                            }
                        }
                    }
                    catch (Exception exp)
                    {
                        Logger.Log(TraceEventType.Warning, $"DisconnectTcp: error during shutdown - {exp.Message}");
                    }

                    try
                    {
                        // Close() also disposes managed handle; Dispose() is safe afterwards
                        _clientSocket.Close();
                        _clientSocket.Dispose();
                        Logger.Log(TraceEventType.Verbose, "DisconnectTcp: socket closed and disposed.");
                    }
                    catch (Exception exp)
                    {
                        Logger.Log(TraceEventType.Warning, $"DisconnectTcp: socket close/Dispose failed - {exp.Message}");
                    }
                    finally
                    {
                        // The field is nulled even when Close or Dispose throws, so later checks
                        // see no socket.
                        _clientSocket = null;
                    }
                }

                // 2) Stop the receive thread
                if (_readThread != null)
                {
                    try
                    {
                        // Give it a moment to exit gracefully after the above soft close
                        if (_readThread.IsAlive)
                        {
                            Logger.Log(TraceEventType.Verbose, "DisconnectTcp: waiting for receive thread to stop...");
                            // The join comes after the socket is closed, so a receive blocked on
                            // that socket is released and the loop can observe _continue as false.
                            if (!_readThread.Join(TimeToNextCommandByMilliSecond))
                            {
                                Logger.Log(TraceEventType.Warning, "DisconnectTcp: receive thread did not stop within timeout, forcing exit flag.");
                                // as a fallback: signal loop to stop (already false)
                                _continue = false;
                            }
                        }
                    }
                    catch (ThreadInterruptedException)
                    {
                        Logger.Log(TraceEventType.Warning, "DisconnectTcp: thread interrupted during shutdown.");
                    }
                    catch (Exception exp)
                    {
                        Logger.Log(TraceEventType.Warning, $"DisconnectTcp: thread stop error - {exp.Message}");
                    }
                    finally
                    {
                        _readThread = null;
                    }
                }

                // 3) Reset synchronization primitives
                try
                {
                    // Set releases any thread still waiting for a response before the event is
                    // disposed. The new unsignaled event gives later waits a clean start.
                    _responseReceivedTcpEvent?.Set();
                    _responseReceivedTcpEvent?.Dispose();
                    _responseReceivedTcpEvent = new System.Threading.AutoResetEvent(false);
                }
                catch (Exception exp)
                {
                    Logger.Log(TraceEventType.Warning, $"DisconnectTcp: event cleanup failed - {exp.Message}");
                }

                // 4) Clear queued data buffers
                lock (_recvLock)
                {
                    _receiveQueue?.Clear();
                }

                Logger.Log(TraceEventType.Information, "DisconnectTcp: cleanup completed successfully.");
                return true;
            }
            catch (Exception exp)
            {
                ErrorMessage = $"DisconnectTcp: {exp.Message} - Inner: {exp.InnerException?.Message ?? "-"}";
                Logger.Log(TraceEventType.Error, ErrorMessage);
                return false;
            }
            finally {
 
                StopKeepAliveTimer(); 
                }
        }

        /// <summary>
        /// Zeroes the bytes in place and keeps the same array and length. Null or zero-length
        /// buffers are left alone.
        /// </summary>
        private void ClearRecieveBuffer()
        {
            if (RecvBuffer?.Length > 0)
                Array.Clear(RecvBuffer, 0, RecvBuffer.Length);
        }

        /// <summary>
        /// The readers return the head record without removing it, so this drops that head and then
        /// calls HdlcGetRecord(true) to advance. With an empty queue it returns without sending
        /// anything.
        /// </summary>
        private void HdlcNextRecord()
        {
            if (_events.Count == 0) return;

            if (_events.Count > 0)
            {
                _events.RemoveAt(0);
                HdlcGetRecord(true);
            }
        }
        /// <summary>
        /// Under _sendCommandLock, this makes up to retryCountForSend sends. After each send it
        /// polls _recieveDataList up to retryCountForGetHdlcPacket times, sleeping
        /// sleepBetweenGetResult ms between polls, and returns the first packet TryParse accepts,
        /// with its data in the out parameter. For example, 5, 20, 100 allows 5 sends of 20 polls
        /// each, about 2 s of polling per send. On failure it returns null, and data stays an empty
        /// array.
        /// </summary>
        private HdlcPacket SendCommandAndGetHdlcResultE2(byte[] command, out byte[] data, bool clearRecieveDataList, int retryCountForSend = 1, int retryCountForGetHdlcPacket = 5, int sleepBetweenGetResult = 100)

        {
            data = new byte[0];

            lock (_sendCommandLock)
            {
                var sendRetry = 0;
                for (var i = 0; i < retryCountForSend; i++)
                {
                    try
                    {
                        if (sendRetry > 0)
                        {
                            Logger.Log(TraceEventType.Verbose, "Retry Sending");
                            // sendRetry counts completed sends, so FlushSerialPort runs before
                            // every send except the first.
                            FlushSerialPort();
                        }

                        SendCommand(command, clearRecieveDataList);
                        sendRetry += 1;

                        for (var counter = 0; counter < retryCountForGetHdlcPacket; counter++)
                        {
                            if (_recieveDataList.Count > 0)
                            {
                                var buffer = GetFirstRecievedPacket(false);
                                if (buffer != null)
                                {
                                    // A buffer that TryParse rejects is not returned; the loop
                                    // sleeps and polls again.
                                    if (TryParse(buffer, 0, buffer.Length, out var packet))
                                    {
                                        data = packet.GetData();
                                        return packet;
                                    }
                                }
                            }

                            System.Threading.Thread.Sleep(sleepBetweenGetResult);
                        }
                    }
                    catch (Exception exp)
                    {
                        Logger.Log(TraceEventType.Error, exp.Message);
                    }

                    // This pause of ResultBufferSize ms follows every failed send attempt,
                    // including the last one before null is returned.
                    System.Threading.Thread.Sleep(ResultBufferSize);
                }
            }

            return null;
        }

        /// <summary>
        /// Inputs shorter than 8 bytes are Invalid. For models whose trimmed, lower-cased DevModel
        /// contains "guarde3", only bit 0 of byte 4 is matched: input[4] = 0x83 gives the string
        /// "10000011", whose last character yields lowBit 1. Other models match the whole byte 4.
        /// </summary>
        private GuardE2EventType GetEventTypeE2(byte[] input)
        {
            if (input.Length < 8) return GuardE2EventType.Invalid;

            byte lowBit = 0;
            if (Helper.AllTrim(DevModel.ToLower()).Contains("guarde3"))
            {
                var eventByte = Convert.ToString(input[4], 2).PadLeft(8, '0');
                lowBit = Convert.ToByte(eventByte[7].ToString());
            }

            switch (Helper.AllTrim(DevModel.ToLower()).Contains("guarde3") ? lowBit : input[4])
            {
                case (byte)GuardE2EventType.Impact:
                    return GuardE2EventType.Impact;
                case (byte)GuardE2EventType.Record:
                    return GuardE2EventType.Record;
                case (byte)GuardE2EventType.ConnectToPc:
                    return GuardE2EventType.ConnectToPc;
                case (byte)GuardE2EventType.LowBatteryAlarm:
                    return GuardE2EventType.LowBatteryAlarm;
                case (byte)GuardE2EventType.ClickWithoutValidTag:
                    return GuardE2EventType.ClickWithoutValidTag;
                case (byte)GuardE2EventType.UnlockMemory:
                    return GuardE2EventType.UnlockMemory;
                // Only non-guarde3 models can reach 255, since lowBit is 0 or 1. The record is
                // Empty only when every byte, not just byte 4, is 255.
                case 255:
                    {
                        foreach (var t1 in input)
                            if (t1 != 255)
                                return GuardE2EventType.Invalid;
                        return GuardE2EventType.Empty;
                    }
                default:
                    return GuardE2EventType.Invalid;
            }
        }

        /// <summary>
        /// Bytes 0–3 become the date and bytes 5–7 the ID. For guarde3 models, the top seven bits
        /// of byte 4 are taken as a binary string left-padded to eight digits; for example, 0x83
        /// gives "1000001" and then "01000001". That string is then passed to GetBytes. Data
        /// shorter than 8 bytes makes Array.Copy throw. Any failure is logged and rethrown as
        /// InvalidRecordException, keeping only the logged message.
        /// </summary>
        protected virtual ClockRecord ProccessRecordDataE2(byte[] data)
        {
            try
            {
                var clockRecord = new ClockRecord();
                var dateBuffer = new byte[4];
                Array.Copy(data, dateBuffer, 4);
                clockRecord.DateTime = ByteToDateTimeForRecord(dateBuffer);

                if (Helper.AllTrim(DevModel.ToLower()).Contains("guarde3"))
                {
                    var eventByte = Convert.ToString(data[4], 2).PadLeft(8, '0');
                    var fingerPrintByte = GetBytes(
                        eventByte.Substring(0, 7)
                            .PadLeft(8, '0'));
                    clockRecord.GuardE3_FingerPrintId = Convert.ToInt64(fingerPrintByte[0].ToString(), 16);
                }

                var idBuffer = new byte[3];
                Array.Copy(data, 5, idBuffer, 0, 3);
                clockRecord.ID = ConvertTo3_5Digit(idBuffer);

                clockRecord.RawData = System.Text.Encoding.Default.GetString(data);
                return clockRecord;
            }
            catch (Exception exp)
            {
                Logger.Log(TraceEventType.Error, exp.Message);
                throw new InvalidRecordException($"ProccessRecordData : Invalid Received Packet");
            }
        }
        /// <summary>
        /// Fetches from the device only when _events is empty. Advancing sends IncrementPointer and
        /// expects exactly one byte, 0 or 1. Reading sends GetRecord and expects a non-empty reply.
        /// Both use 5 sends of 20 polls 100 ms apart. Any exception, including these validation
        /// failures, disconnects the link and is rethrown.
        /// </summary>
        private Record HdlcGetRecordE2(bool incrementPointer)

        {
            try
            {

                if (_events.Count == 0)
                {
                    byte[] r;
                    if (incrementPointer)
                    {
                        Logger.Log(TraceEventType.Verbose, "IncrementPointer");

                        SendCommandAndGetHdlcResultE2(new byte[] { (byte)CommandId.IncrementPointer }, out r, true, 5, 20, 100);
                        if (r == null || r.Length == 0)
                        {
                            throw ExceptionHelper("IncrementPointer");
                        }
                        if (r.Length != 1)
                        {
                            throw new InvalidRecordException($"IncrementPointer : Invalid Received Packet");

                        }
                        if (r[0] != 0 && r[0] != 1)
                        {
                            throw new InvalidRecordException($"IncrementPointer : Invalid Received Packet");
                        }
                    }
                    else
                    {
                        Logger.Log(TraceEventType.Verbose, "Get Record");
                        SendCommandAndGetHdlcResultE2(new byte[] { (byte)CommandId.GetRecord }, out r, true, 5, 20, 100);
                        if (r == null)
                        {
                            throw ExceptionHelper("Get Record");
                        }
                        if (r.Length == 0)
                        {
                            throw ExceptionHelper("Get Record");
                        }
                    }

                    // A multi-byte reply is split into HdlcRecordLen-byte records. If its length
                    // is not a multiple of HdlcRecordLen, the last Array.Copy throws
                    // ArgumentException, which lands in the catch below and disconnects.
                    if (r.Length > 1)
                    {
                        for (var i = 0; i < r.Length; i += HdlcRecordLen)
                        {
                            var eventBytes = new byte[HdlcRecordLen];
                            Array.Copy(r, i, eventBytes, 0, HdlcRecordLen);
                            _events.Add(eventBytes);
                        }
                        _lastGetRecordIsEmptyStatus = false;
                    }
                    else if (r.Length == 1 && r[0] == (byte)NewGuardE3Response.EmptyStatus)
                        _lastGetRecordIsEmptyStatus = true;
                }


                // Each pass counts toward ReadEventCount, including rejected records and repeat
                // reads of the same head. Only Impact and Empty records pass here. The head is
                // parsed and returned but stays queued.
                if (_events.Count > 0 && !incrementPointer)
                {
                    while (_events.Count > 0)
                    {
                        ReadEventCount++;
                        if (GetEventTypeE2(_events[0]) == GuardE2EventType.Impact
                            || GetEventTypeE2(_events[0]) == GuardE2EventType.Empty
                            )
                        {

                        }
                        else
                        {
                            Logger.Log(TraceEventType.Error, "BadRecord");
                            Logger.Log(TraceEventType.Verbose, CreatePacketLogString(_events[0]));
                            _events.RemoveAt(0);
                            continue;
                        }

                        return ProccessRecordDataE2(_events[0]);
                    }
                }
                return null;
            }
            catch (Exception exp)
            {
                Logger.Log(TraceEventType.Error, exp.Message);
                Disconnect(true);
                throw;
            }
        }


        /// <summary>
        /// Non-E3 devices go through HdlcGetRecordE2. For E3, all fetching and queue handling
        /// happens under _getPacketLock, and IsCommandMode is cleared on every exit from the try.
        /// It returns the parsed head record, which is left in _events. It returns null when the
        /// queue yields nothing usable or when the call only advances.
        /// </summary>
        private Record HdlcGetRecordNoSerial(bool incrementPointer)
        {
            Record result;
            if (!IsGuardE3)
                result = HdlcGetRecordE2(incrementPointer);
            else
            {
                lock (_getPacketLock)
                {

                    try
                    {

                        Logger.Log(TraceEventType.Verbose, $"HdlcGetRecord() -> DevModel : {this.DevModel}, incrementPointer : {incrementPointer}, _events != null : {_events != null}, _events.Count: {_events?.Count}");

                        byte[] r = null;

                        // A fetch happens when the queue is empty or the caller is advancing.
                        if (_events?.Count == 0 || incrementPointer)
                        {
                            if (incrementPointer)
                            {
                                // Advancing while records are still queued sends nothing to the
                                // device.
                                if (_events?.Count == 0)
                                {

                                    // While _isOrdinaryRecord is false, the first advance on an
                                    // empty queue sends 0x24 when IsOnlineDumping and 0x23
                                    // otherwise, without validating the reply. Later advances then
                                    // send IncrementPointer.
                                    if (IsGuardE3 && !_isOrdinaryRecord)
                                    {
                                        //ابتدا سابقه های عادی خوانده شود
                                        byte cmdByte = (byte)(IsOnlineDumping ? 0x24 : 0x23);
                                        SendCommandAndGetHdlcResult(new byte[] { cmdByte }, out r, true
                                                , retryCountForSend: 1,
                                                retryCountForGetHdlcPacket: 5,
                                                sleepBetweenGetResult: 30);
                                        _isOrdinaryRecord = true;
                                        ;
                                    }
                                    else
                                    {
                                        if (IsGuardE3)
                                        {
                                            // With NextRecordWithNoCommandToDevice set, advancing
                                            // on an empty queue sends nothing, r stays null, and
                                            // nothing new is queued.
                                            if (!NextRecordWithNoCommandToDevice)
                                            {
                                                SendCommandAndGetHdlcResult(new byte[] { (byte)CommandId.IncrementPointer }, out r, true
                                               , retryCountForSend: 1,
                                               retryCountForGetHdlcPacket: 20,
                                               sleepBetweenGetResult: 30);

                                            };
                                        }
                                        else
                                        {
                                            SendCommandAndGetHdlcResult(new byte[] { (byte)CommandId.IncrementPointer }, out r, true
                                                , retryCountForSend: 1,
                                               retryCountForGetHdlcPacket: 5,
                                               sleepBetweenGetResult: 20);
                                            if (r == null || r.Length == 0)
                                            {
                                                throw ExceptionHelper("IncrementPointer");
                                            }
                                            if (r.Length != 1)
                                            {
                                                throw new InvalidRecordException($"IncrementPointer : Invalid Received Packet");

                                            }
                                            if (r[0] != 0 && r[0] != 1)
                                            {
                                                throw new InvalidRecordException($"IncrementPointer : Invalid Received Packet");
                                            }

                                        }
                                    }
                                }
                            }
                            else
                            {
                                Logger.Log(TraceEventType.Verbose, "Get Record");


                                // For E3, a missing reply does not throw; r stays null and the
                                // code below queues nothing.
                                if (IsGuardE3) //E3
                                {
                                    SendCommandAndGetHdlcResult(new byte[] { (byte)CommandId.GetRecord }, out r, true
                                                    , retryCountForSend: 1,
                                                       retryCountForGetHdlcPacket: 20,
                                                       sleepBetweenGetResult: 30);
                                }
                                else
                                {
                                    SendCommandAndGetHdlcResult(new byte[] { (byte)CommandId.GetRecord }, out r, true
                                                    , retryCountForSend: 1,
                                                       retryCountForGetHdlcPacket: 5,
                                                       sleepBetweenGetResult: 20);
                                    if (r == null || r.Length == 0)
                                    {
                                        throw ExceptionHelper("Get Record");
                                    }
                                }
                            }

                            // Only whole records are taken, so a 17-byte reply with HdlcRecordLen
                            // 8 yields two records and drops the last byte. A record is kept only
                            // when HdlcRecordLen is 8. If r is not split,
                            // _lastGetRecordIsEmptyStatus is set in two cases, because && binds
                            // tighter than ||. The first is when r is the single EmptyStatus byte.
                            // The second is when not online dumping and ReadEventCount has reached
                            // UnReadEventCount, for example 10 of 10, even with no reply.
                            if (r?.Length > 1)
                            {
                                for (int i = 0; i + HdlcRecordLen <= r.Length; i += HdlcRecordLen)
                                {
                                    var eventBytes = new byte[HdlcRecordLen];
                                    Buffer.BlockCopy(r, i, eventBytes, 0, HdlcRecordLen);
                                    if (eventBytes.Length == 8)
                                    {
                                        _events.Add(eventBytes);
                                    }
                                }
                                // The comparison with false is true when any queued record is of
                                // type Record or when _events is null. It is false when the queue
                                // holds no Record entries, which makes the next advance on an
                                // empty queue send the command chosen by IsOnlineDumping.
                                _isOrdinaryRecord = _events?.Any(n => GetEventType(n) == NewGuardE3EventType.Record) != false;
                                _lastGetRecordIsEmptyStatus = false;


                            }
                            else if (r != null && r.Length == 1 && r[0] == (byte)NewGuardE3Response.EmptyStatus || !IsOnlineDumping && ReadEventCount >= UnReadEventCount)
                                _lastGetRecordIsEmptyStatus = true;
                        }
                        // Record, Impact and Empty pass; other types are logged and removed. A
                        // parse failure in ProccessRecordData returns null instead of throwing,
                        // and the head record stays queued either way.
                        if (_events?.Count > 0 && !incrementPointer)
                        {
                            while (_events.Count > 0)
                            {
                                ReadEventCount++;

                                if (GetEventType(_events[0]) == NewGuardE3EventType.Record
                                 || GetEventType(_events[0]) == NewGuardE3EventType.Impact
                                 || GetEventType(_events[0]) == NewGuardE3EventType.Empty
                                 )
                                {

                                }
                                else
                                {
                                    Logger.Log(TraceEventType.Error, "BadRecord");
                                    Logger.Log(TraceEventType.Verbose, CreatePacketLogString(_events[0]));
                                    _events.RemoveAt(0);
                                    continue;
                                }
                                var recordData = _events[0];
                                try
                                {
                                    result = ProccessRecordData(recordData);
                                }
                                catch (Exception)
                                {
                                    result = null;
                                }  

                                return result;
                            }
                        }
                    }
                    catch (Exception exp)
                    {
                        // A failure disconnects only when not online dumping, then rethrows the
                        // original exception.
                        Logger.Log(TraceEventType.Error, exp.Message);
                        if (!IsOnlineDumping)
                        {
                            Disconnect(true);
                        }
                        throw;
                    }
                    finally
                    {
                        // IsCommandMode is reset after returns and rethrows alike.
                        IsCommandMode = false;

                    }
                }
                // Reached when no record was returned: the call only advanced, or the queue ended
                // up empty.
                result = null;
            }
            return result;
        }
    }
}
