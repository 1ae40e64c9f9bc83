/*
 * Sends encoded commands to the device and collects its parsed HDLC replies over either a TCP link
 * or a serial/USB port. SendCommandAndGetHdlcResult is the public entry. It branches on
 * HasSerialBasedPacketGaurdE3 and, for non-serial devices, on IsBasedOnUSB, and each variant
 * retries in a loop. Every send goes through SendCommand, which takes _sendCommandLock, encodes
 * the command and calls Write; the variants then wait on _responseReceivedEvent and parse the
 * first packet taken from _recieveDataList with TryParse. On TCP, ExtractCompletePacketsForTcp
 * cuts 0x7E-delimited frames out of raw bytes, stores the latest one in _receiveQueue under
 * _recvLock and signals _responseReceivedTcpEvent. The _sendOnce field, the events and the receive
 * lists are shared by all of these paths, and the file also holds firmware-file validation,
 * event-type decoding and command pacing helpers.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Collections.Generic;
using System.Threading;
using System.Net.Sockets;
using System.Linq;
using TorleTor.Utilities;

namespace TorleTor {
    public partial class NewGuardE3 : Device {

        /// <summary>
        /// Try to clear buffered TCP data and any stale packet data.
        /// Safe to call even if no socket is open.
        /// </summary>
        private void ClearTcpBuffers()
        {
            try {
                // Clear the internal receive queue and recv buffer
                lock (_recvLock) {
                    // The queue is cleared under _recvLock because ExtractCompletePacketsForTcp
                    // fills it under the same lock; a null queue is skipped.
                    _receiveQueue?.Clear();
                }

                // If socket is open and has pending data, drain it to a discard buffer
                if (_clientSocket != null && _clientSocket.Connected) {
                    byte[] discard = new byte[1024];
                    // Avoid long blocking: read available chunks only
                    int reads = 0;
                    // The number of reads is capped by TimeToNextCommandByMilliSecond, used here
                    // as a count and not as a time, and Available is checked again on each pass.
                    // For example, 3000 pending bytes are drained as 1024, 1024 and 952.
                    while (_clientSocket != null && _clientSocket.Available > 0 && reads < TimeToNextCommandByMilliSecond) {
                        int toRead = Math.Min(_clientSocket.Available, discard.Length);
                        int r = _clientSocket.Receive(discard, toRead, SocketFlags.None);
                        reads++;
                        // A zero-byte Receive ends the drain, since nothing more can be read on
                        // this pass.
                        if (r <= 0) break;
                        Logger.Log(TraceEventType.Verbose, $"Cleared {r} bytes from TCP buffer");
                    }
                }

                // Reset the response event
                _responseReceivedTcpEvent?.Reset();
            }
            catch (System.Net.Sockets.SocketException sex) {
                // Socket errors are logged and swallowed, so a caller that clears buffers before a
                // new command carries on even if the drain failed.
                Logger.Log(TraceEventType.Warning, $"ClearTcpBuffers socket error: {sex.SocketErrorCode} - {sex.Message}");
            }
            catch (ObjectDisposedException) {
                // Socket disposed - nothing to do
                Logger.Log(TraceEventType.Verbose, "ClearTcpBuffers called on disposed socket.");
            }
            catch (Exception ex) {
                Logger.Log(TraceEventType.Warning, "ClearTcpBuffers failed: " + ex.Message);
            }
        }
        /// <summary>
        /// Returns true only for a 13-byte frame with 0x7E at both ends, zero bytes at offsets 1
        /// and 2, 0x0A at offset 3 and 0x04 at offset 4; null, other lengths or any other byte
        /// there give false, and any exception also yields false.
        /// </summary>
        private bool IsHeartbeatResponse(byte[] packet)
        {
            try {
                // Accept heartbeat only if exact structure matches
                if (packet == null || packet.Length != 13) return false;
                if (packet[0] != 0x7E || packet[12] != 0x7E) return false;
                if (packet[3] != 0x0A) return false; // must be 0A
                if (packet[1] != 0x00 || packet[2] != 0x00) return false; // reserved must be 0

                return packet[2] == 0x00 && packet[3] == 0x0A && packet[4] == 0x04;
            }
            catch (Exception) { }

            return false;
        }

        /// <summary>
        /// Scans 'buffer' for complete HDLC frames (starting and ending with 0x7E)
        /// and removes them from the buffer after extraction. drop junk until a
        /// valid start marker is found.
        /// </summary>
        private void ExtractCompletePacketsForTcp(List<byte> buffer)
        {
            // At least two bytes are needed to hold both a start flag and an end flag.
            if (buffer == null || buffer.Count < 2) return;

            int index = 0;
            while (true) {
                // find start marker 0x7E
                index = buffer.FindIndex(index, b => b == 0x7E);
                if (index < 0) break; // no start -> nothing to extract

                // find end marker after start
                int endIndex = buffer.FindIndex(index + 1, b => b == 0x7E);
                if (endIndex < 0) break; // incomplete frame - keep buffer as-is

                // candidate frame length
                int len = endIndex - index + 1;
                byte[] packet = new byte[len];
                buffer.CopyTo(index, packet, 0, len);

                // ignore heartbeat quickly
                if (IsHeartbeatResponse(packet)) {
                    Logger.Log(TraceEventType.Verbose, "Ignored heartbeat response (0x06).");
                    // remove the heartbeat frame from buffer and continue scanning
                    buffer.RemoveRange(0, endIndex + 1);
                    index = 0;
                    continue;
                }

                // valid response packet -> enqueue and signal once
                Logger.Log(TraceEventType.Verbose, "Extracted packet: " + BitConverter.ToString(packet).Replace("-", " "));
                // The queue is cleared before adding, so it only ever holds the most recent frame;
                // an earlier frame that nobody read is replaced. _lastReceiveUtc records when it
                // arrived.
                lock (_recvLock) {
                    // keep only the last packet (avoid accumulation)
                    _receiveQueue?.Clear();
                    _receiveQueue?.AddRange(packet);
                    _lastReceiveUtc = DateTime.UtcNow;
                }

                // The event is set after the lock is released, so a waiter that wakes finds the
                // frame already in the queue.
                _responseReceivedTcpEvent?.Set();

                // Remove the processed bytes from buffer and continue scanning
                buffer.RemoveRange(0, endIndex + 1);
                index = 0; // restart scanning from beginning of updated buffer
                // When frames are back to back, the trailing 0x7E of one frame is consumed with
                // it, and the next frame is found by its own leading flag.
                if (buffer.Count == 0) break;
            }
        }
        /// <summary>
        /// Write with TCP/IP
        /// </summary>
        private void Write(byte[] buffer, int offset, int count)
        {
            // A null or empty buffer returns without writing or throwing; offset and count are
            // used as given.
            if (buffer == null || buffer.Length == 0) {
                return;
            }

            try {
                // Non-serial devices either hand off to WriteNoSerial on USB or do a synchronous
                // TCP exchange below. Serial-based devices skip straight to the port write.
                if (!HasSerialBasedPacketGaurdE3) // For TCP/IP-Based Communication
                {
                    if (IsBasedOnUSB) {

                        WriteNoSerial(buffer, offset, count);
                        return;
                    }
                    // TCP: send once and wait for response synchronously.
                    int tout = (buffer.Length >= 6 && buffer[6] != 0x23 && (buffer[4] == 0x02 || (buffer[3] == 0x00 && buffer[4] == 0x01))) ? 15000
                                   : IsOnlineDumping ? 15000 : 7000; // 15 sec per command , 7 sec for basic

                    byte[] response;
                    // A successful reply is placed in RecvBuffer and handed to
                    // OnDataReceivedNoSerial_Tcp. If the exchange fails, control falls to the
                    // logging below, and because the link is not USB nothing more is written and
                    // no exception is raised.
                    bool success = SendAndReceiveTcp(buffer, tout, out response, true);
                    if (success && response != null && response.Length > 0) {
                        RecvBuffer = response;
                        OnDataReceivedNoSerial_Tcp();
                        // Sleeping after each TCP exchange spaces consecutive commands by
                        // TimeToNextCommandByMilliSecond.
                        Thread.Sleep(TimeToNextCommandByMilliSecond);
                        return;
                    }
                }

                if (IsBasedOnUSB) {
                    // The serial port is opened lazily on the first write if it is closed.
                    if (_serialPort?.IsOpen == false) _serialPort?.Open();
                }

                Logger.Log(TraceEventType.Verbose, "Write on Port");
                Logger.Log(TraceEventType.Verbose, CreatePacketLogString(buffer));
                if (IsBasedOnUSB) {
                    // Writes of MaxPacketSize or more are split into chunks. With count 150 and a
                    // chunk size of 64, the writes are 64, 64 and then the remaining 22 bytes.
                    if (count < MaxPacketSize) {
                        _serialPort?.Write(buffer, offset, count);
                    }
                    else {
                        int index = 0;
                        while (true) {
                            if (index + MaxPacketSize <= count) {
                                _serialPort?.Write(buffer, offset + index, MaxPacketSize);
                                index += MaxPacketSize;
                            }
                            else {
                                _serialPort?.Write(buffer, offset + index, count - index);
                                break;
                            }
                            // The 5 ms pause between chunks spaces out successive writes to the
                            // port.
                            Thread.Sleep(5);
                        }
                    }
                }
            }
            catch (TimeoutException e) {
                // Both handlers log and rethrow; SendCommand catches the rethrown exception and
                // turns it into a false result.
                Logger.Log(TraceEventType.Error, "TimeoutException in SerialConnection.Write: " + Environment.NewLine + e.Message);
                throw;
            }
            catch (Exception e) {
                Logger.Log(TraceEventType.Error, "Exception in SerialConnection.Write: " + Environment.NewLine + e.Message + "\n E : " + e?.ToString());
                throw;
            }
        }

        /// <summary>
        /// Sends HDLC via TCP and waits on a ManualResetEvent until a response arrives (or timeout).
        /// </summary>
        private HdlcPacket SendCommandAndGetHdlcResultNoSerial_Tcp(
            byte[] command,
            out byte[] data,
            bool clearRecieveDataList,
            int retryCountForSend,
            int retryCountForGetHdlcPacket,
            int sleepBetweenGetResult,
            bool sendOnce) {
            // On every failure path the caller gets an empty array, never null, in data.
            data = new byte[0];

            // The 2000/15000 ms wait is replaced by TimeToNextCommandByMilliSecond once the
            // online-dumping branch below runs.
            int timeoutMs = IsInUpdateFirmwareMode ? 2000 : 15000;
            int sendAttempt = 0;

            for (int attempt = 0; attempt < retryCountForSend; attempt++) {
                try {
                    // Cancellation stops further attempts, and the method returns null.
                    if (IsCanceled) break;
                    if (sendAttempt > 0) {
                        Logger.Log(TraceEventType.Verbose, "Retry Sending (TCP)");
                        // Drain previous buffered frames
                        lock (_recvLock) {
                            // Frames left over from the previous attempt are discarded so a stale
                            // reply isn't taken as the answer to the retry.
                            _receiveQueue.Clear();
                        }
                    }

                    // ===== Send (only if needed) =====
                    if (!ShouldSkipSendCommand(command)) {
                        // Reset response event or create a new one
                        try {
                            // The event is created on first use and otherwise reset, so a later
                            // WaitOne only returns for a reply to this send.
                            if (_responseReceivedEvent == null)
                                _responseReceivedEvent = new ManualResetEvent(false);
                            else
                                _responseReceivedEvent.Reset();
                        }
                        catch (Exception) { }

                        // A false from SendCommand means a null or empty command, or an exception
                        // while encoding or writing. No further attempts are made and the method
                        // returns null.
                        if (!SendCommand(command, clearRecieveDataList)) {
                            // SendCommand should log details
                            break; // give up if CRC/IO failure already logged
                        }

                        // Since this method is only reached for non-USB links, this delay does not
                        // apply here.
                        if (IsBasedOnUSB) Thread.Sleep(sleepBetweenGetResult);

                        sendAttempt++;
                        if (sendOnce) _sendOnce = true;
                    }

                    // ===== Proactive receive path (skip the wait below if this succeeds) =====
                    byte[] last = null;
                    bool tcpOk = false;
                    // During online dumping the command is sent again through SendAndReceiveTcp
                    // with a short timeout. A reply is pushed straight into RecvBuffer and the
                    // receive handler, then followed by the usual command gap.
                    if (!HasSerialBasedPacketGaurdE3
                        && IsOnlineDumping && !IsCanceled) {
                        timeoutMs = TimeToNextCommandByMilliSecond; // 1000 ms
                        tcpOk = SendAndReceiveTcp(command, timeoutMs, out last, false);
                        if (tcpOk && last != null && last.Length > 0) {
                            RecvBuffer = last;
                            OnDataReceivedNoSerial_Tcp();
                            Thread.Sleep(TimeToNextCommandByMilliSecond);
                        }
                    }


                    // ===== Wait for response using event or poll =====
                    if (!sendOnce && sendAttempt > 0 && !IsCanceled && !IsOnlineDumping)
                        _responseReceivedEvent?.WaitOne(timeoutMs);

                    // ===== Pull response from internal receive list =====
                    if (_recieveDataList.Count > 0) {
                        byte[] rawPacket = GetFirstRecievedPacket(IsGuardE3 && command[0] == (byte)CommandId.GetRecord);
                        if (rawPacket != null) {
                            HdlcPacket parsedPacket;
                            if (TryParse(rawPacket, 0, rawPacket.Length, out parsedPacket)) {
                                data = parsedPacket.GetData();
                                // The event is reset only after a successful parse, leaving it
                                // ready for the next transaction; with sendOnce it is left as is.
                                if (!sendOnce) {
                                    // Reset event for next transaction
                                    if (_responseReceivedEvent == null)
                                        _responseReceivedEvent = new ManualResetEvent(false);
                                    else
                                        _responseReceivedEvent.Reset();
                                }
                                return parsedPacket;
                            }
                        }
                    }
                    else {
                        // This warning is logged when the receive list is empty, not when a packet
                        // fails to parse.
                        Logger.Log(TraceEventType.Warning, "Received data is not a valid HDLC packet.");
                    }

                    // No pause follows the final attempt. Otherwise the wait is
                    // sleepBetweenGetResult during online dumping and ResultBufferSize, treated as
                    // milliseconds, in other cases.
                    if (attempt < retryCountForSend - 1) {
                        // insert between-attempt wait for folks to receive properly
                        Thread.Sleep(IsOnlineDumping ? sleepBetweenGetResult : ResultBufferSize);
                    }
                }
                catch (Exception ex) {
                    // Exceptions stop only the current attempt; the loop continues after a
                    // ResultBufferSize pause unless this was the last try.
                    Logger.Log(TraceEventType.Error, "TCP SendCommandAndGetHdlcResult error: " + ex.Message);
                    if (attempt < retryCountForSend - 1)
                        Thread.Sleep(ResultBufferSize);
                }
            }

            // Null means every attempt ended without a packet that TryParse accepted.
            return null;
        }
        /// <summary>
        /// Sends a command over TCP and processes the response.
        /// This method specializes the non-serial command handling for TCP connections.
        /// </summary>
        public HdlcPacket SendCommandAndGetHdlcResultNoSerial(byte[] command,
                                                          out byte[] data,
                                                          bool clearRecieveDataList,
                                                          int retryCountForSend = 1,
                                                          int retryCountForGetHdlcPacket = 5,
                                                          int sleepBetweenGetResult = 100,
                                                          bool sendOnce = false)
        {
            // Non-USB links take the TCP variant; USB and other devices use the serial-style loop
            // below.
            data = new byte[0];
            // If TCP link then use the TCP specific path
            if (!IsBasedOnUSB) // TCP Based Device
            {
                return SendCommandAndGetHdlcResultNoSerial_Tcp(command, out data, clearRecieveDataList, retryCountForSend, retryCountForGetHdlcPacket, sleepBetweenGetResult, sendOnce);
            }
            else {
                // fallback to the original logic for serial/fake devices
                if (command != null && command.Length > 0 && command[0] == (byte)CommandId.BulkGetEvent) {
                    return SendCommandAndGetHdlcResultOld(command, out data, clearRecieveDataList, retryCountForSend, retryCountForGetHdlcPacket, sleepBetweenGetResult, sendOnce);
                }
                int timeoutMs = IsInUpdateFirmwareMode ? 2000 : 15000;
                int sendAttempt = 0;

                for (int attempt = 0; attempt < retryCountForSend; attempt++) {
                    try {
                        if (sendAttempt > 0) {
                            Logger.Log(TraceEventType.Verbose, "Retry Sending");
                            // On a retry the serial port is flushed so leftovers from the failed
                            // attempt are not parsed.
                            FlushSerialPort();
                        }

                        // Once _sendOnce has been set by an earlier sendOnce call, no further
                        // sends happen here and the loop only reads what arrives.
                        if (!_sendOnce && !ShouldSkipSendCommand(command)) {
                            // Prepare event exactly once
                            _responseReceivedEvent = _responseReceivedEvent ?? new ManualResetEvent(false);
                            _responseReceivedEvent.Reset();

                            SendCommand(command, clearRecieveDataList);

                            // A fixed pause of sleepBetweenGetResult follows each send before
                            // waiting on the event.
                            Thread.Sleep(sleepBetweenGetResult);

                            sendAttempt++;
                            if (sendOnce) _sendOnce = true;

                        }

                        // The wait is skipped when sendOnce is set, when nothing was sent in this
                        // call, or after cancellation.
                        if (!sendOnce && sendAttempt > 0 && !IsCanceled)
                            _responseReceivedEvent?.WaitOne(timeoutMs);

                        if (_recieveDataList.Count > 0) {
                            byte[] rawPacket = GetFirstRecievedPacket(IsGuardE3 && command[0] == (byte)CommandId.GetRecord);
                            if (rawPacket != null) {
                                HdlcPacket parsedPacket;
                                if (TryParse(rawPacket, 0, rawPacket.Length, out parsedPacket)) {
                                    data = parsedPacket.GetData();
                                    if (!sendOnce) {
                                        if (_responseReceivedEvent == null)
                                            _responseReceivedEvent = new ManualResetEvent(false);
                                        else
                                            _responseReceivedEvent.Reset();
                                    }
                                    return parsedPacket;
                                }
                            }
                        }

                        // The pause before the next attempt depends on the device:
                        // sleepBetweenGetResult for USB online dumping, ResultBufferSize for
                        // devices that are not GuardE3, and none for GuardE3 otherwise.
                        if (IsBasedOnUSB && IsOnlineDumping)
                            Thread.Sleep(sleepBetweenGetResult);
                        else if (!IsGuardE3)
                            Thread.Sleep(ResultBufferSize);

                    }
                    catch (Exception ex) {
                        // Errors are logged by message only, followed by a ResultBufferSize pause
                        // before the next attempt.
                        Logger.Log(TraceEventType.Error, ex.Message);
                        Thread.Sleep(ResultBufferSize);
                    }
                }

                return null;
            }

        }


        /// <summary>
        /// For useing when : server is sending to client but clietn dont receive it , and recieveDataQueue is null
        /// </summary>
        public HdlcPacket SendCommandAndGetHdlcResultNoSerial1(byte[] command, out byte[] data, bool clearRecieveDataList,
                                                              int retryCountForSend = 1, int retryCountForGetHdlcPacket = 5,
                                                              int sleepBetweenGetResult = 100, bool sendOnce = false)
        {
            // This variant polls _receiveQueue directly for server-side online dumping on TCP,
            // instead of relying only on the response event.
            data = new byte[0];

            int sendAttempt = 0;

            for (int i = 0; i < retryCountForSend; i++) {
                try {
                    if (sendAttempt > 0) {
                        Logger.Log(TraceEventType.Verbose, "Retry Sending");
                        FlushSerialPort();
                    }

                    //  Send command (either first time or retry)
                    if (!_sendOnce && !ShouldSkipSendCommand(command)) {
                        // STEP 1: Reset event
                        if (!sendOnce) _responseReceivedEvent?.Reset();

                        // STEP 2: Send command
                        SendCommand(command, clearRecieveDataList);

                        // STEP 3: Wait with timeout (simple sleep, no WaitOne)
                        if (IsBasedOnUSB)
                            Thread.Sleep(sleepBetweenGetResult);


                        // STEP 4: Count the attempt and remember a single send
                        sendAttempt++;
                        // Setting _sendOnce makes later calls skip sending while the flag stays
                        // set.
                        if (sendOnce) _sendOnce = true;
                    }


                    //  For Server
                    if (!HasSerialBasedPacketGaurdE3
                        && IsOnlineDumping && !IsCanceled
                        && !IsBasedOnUSB

                        ) {
                        // totalWait is 2000 ms in firmware update mode and 10000 ms otherwise, and
                        // it bounds both the poll loop and the event wait that follows.
                        int totalWait =
                            IsInUpdateFirmwareMode
                            ? 2000
                            : 10000;

                        _responseReceivedEvent?.Reset(); // Reset event 
                        int waited = 0;
                        // Polling every 10 ms against a 10000 ms limit gives at most 1000 checks
                        // before giving up.
                        int pollInterval =
                            10; // ms
                        int maxWait = totalWait; // must receive within totalWait on offline/basic
                        byte[] lastResponse = null;

                        while (waited < maxWait && !IsCanceled) {
                            lock (_recvLock) {
                                if (_receiveQueue.Count > 0) {
                                    // The whole queue is copied and cleared under _recvLock, so
                                    // each frame is taken by one poll only.
                                    lastResponse = _receiveQueue.ToArray();
                                    _receiveQueue.Clear();
                                }
                            }
                            if (lastResponse != null && lastResponse.Length > 0) {
                                RecvBuffer = new byte[lastResponse.Length];
                                // RecvBuffer gets its own copy before OnDataReceivedNoSerial_Tcp
                                // processes it.
                                Array.Copy(lastResponse, RecvBuffer, lastResponse.Length);
                                OnDataReceivedNoSerial_Tcp();
                                break; // Got data -> return
                            }
                            Thread.Sleep(pollInterval);
                            waited += pollInterval;
                        }

                        // fallback to original event wait for compatibility, unless canceled
                        if (!sendOnce && !IsCanceled) {
                            // Unless sendOnce is set, the event is still awaited after polling,
                            // for up to totalWait more.
                            _responseReceivedEvent.WaitOne(totalWait); // this will only return after full timeout OR event set
                        }
                    }


                    //  Wait for event that response received
                    if (!sendOnce && sendAttempt > 0 && !IsCanceled)
                        _responseReceivedEvent?.WaitOne(10000);

                    //  Check for any received data after waiting
                    if (_recieveDataList.Count > 0) {
                        // Records get special extraction only for GuardE3 GetRecord commands.
                        byte[] rawPacket = GetFirstRecievedPacket(IsGuardE3 ? command[0] == (byte)CommandId.GetRecord : false);
                        if (rawPacket != null) {
                            HdlcPacket parsedPacket;
                            if (TryParse(rawPacket, 0, rawPacket.Length, out parsedPacket)) {
                                data = parsedPacket.GetData();
                                if (!sendOnce)
                                    _responseReceivedEvent?.Reset();
                                return parsedPacket;
                            }
                        }
                    }


                    // Same pause rules as the USB loop above before the next attempt.
                    if (IsBasedOnUSB && IsOnlineDumping)
                        Thread.Sleep(sleepBetweenGetResult);
                    else if (!IsGuardE3)
                        Thread.Sleep(ResultBufferSize);
                }
                catch (Exception ex) {
                    // An exception ends only this attempt; the loop retries after
                    // ResultBufferSize.
                    Logger.Log(TraceEventType.Error, ex.Message);
                    Thread.Sleep(ResultBufferSize);
                }

            }

            // All retries exhausted - return null
            return null;
        }

        /// <summary>
        /// Sends a command to the NewGuardE3 device and retrieves the HDLC result.
        /// </summary>
        /// <param name="command">The command data to send, if passed null or empty the command will not be sent.</param>
        /// <param name="data">The data received from the device.</param>
        /// <param name="clearRecieveDataList">Flag indicating whether to clear the received data buffer.</param>
        /// <param name="retryCountForSend">The number of retries for sending the command.</param>
        /// <param name="retryCountForGetHdlcPacket">The number of retries for getting the HDLC packet.</param>
        /// <param name="sleepBetweenGetResult">The sleep time between each attempt to get the result, in milliseconds.</param>
        /// <param name="sendOnce">Flag indicating whether to send the command only once.</param>
        /// <returns>The HDLC packet received from the device.</returns>

        public HdlcPacket SendCommandAndGetHdlcResult(byte[] command, out byte[] data,
            bool clearRecieveDataList, int retryCountForSend = 1, int retryCountForGetHdlcPacket = 5,
            int sleepBetweenGetResult = 100, bool sendOnce = false)
        {
            // Non-serial devices always take the NoSerial path with sendOnce forced to false,
            // whatever the caller passed.
            if (HasSerialBasedPacketGaurdE3 == false) {

                return SendCommandAndGetHdlcResultNoSerial(command, out data, clearRecieveDataList, retryCountForSend, retryCountForGetHdlcPacket, sleepBetweenGetResult, false);
            }
            else {
                var isPass = false;
                // isPass is true only when the first command byte is 0x64, and it is passed on to
                // GetData below.
                if (command != null && command.Length > 0 && command[0] == 0x64) isPass = true;
                data = new byte[0];
                int sendAttempt = 0;
                // The event wait is 2500 ms in firmware update mode and 10000 ms otherwise.
                int timeoutMs = IsInUpdateFirmwareMode ? 2500 : 10000;
                for (int i = 0; i < retryCountForSend; i++) {
                    try {
                        if (sendAttempt > 0) {
                            Logger.Log(TraceEventType.Verbose, "Retry Sending");
                            FlushSerialPort();
                        }
                        // The comment below explains why the reset is skipped when sendOnce is
                        // set: one send may be followed by several awaited replies.
                        if (!_sendOnce && !ShouldSkipSendCommand(command)) {
                            //in case of sending multiple messages and waiting for their from one event handler (now just used for up hex because it's working on threads)
                            if (!sendOnce) _responseReceivedEvent?.Reset();
                            SendCommand(command, clearRecieveDataList);
                            Thread.Sleep(sleepBetweenGetResult);
                            sendAttempt++;
                            if (sendOnce) _sendOnce = true;
                        }

                        // The event wait happens only after a send in this call, and not for
                        // sendOnce or after cancellation.
                        if (!sendOnce && sendAttempt > 0 && !IsCanceled) _responseReceivedEvent?.WaitOne(timeoutMs);

                        if (_recieveDataList.Count > 0) {
                            byte[] rawPacket = GetFirstRecievedPacket(IsGuardE3 ? command[0] == (byte)CommandId.GetRecord : false);
                            HdlcPacket packet;
                            if (rawPacket != null && TryParse(rawPacket, 0, rawPacket.Length, out packet)) {
                                // The parsed packet is given the device's repeater flag and, when
                                // any are known, a copy of the valid serials before its data is
                                // decoded.
                                packet.IsRepeater = IsRepeater;
                                if (ValidSerialsList?.Count > 0) {
                                    packet.ValidSerialsList?.Clear();
                                    packet.ValidSerialsList?.AddRange(ValidSerialsList);
                                }
                                // GetRecord during online dumping decodes with the receiver serial
                                // and guard id and keeps the packet's own guard id in
                                // _packetGuardId; the four-byte out value is discarded.
                                if (command[0] == (byte)CommandId.GetRecord && IsOnlineDumping) {
                                    var out4Bytes = new byte[4];
                                    data = packet.GetData(_guardSerial, _guardId, RecieverSerial, out out4Bytes);
                                    _packetGuardId = packet.PacketGuardId;
                                }

                                else {
                                    // Commands 0x23 and 0x24 during online dumping decode against
                                    // RecieverSerial; all other commands use _guardSerial.
                                    var serial = (command[0] == 0x23 || command[0] == 0x24) && IsOnlineDumping ?
                                                  RecieverSerial : _guardSerial;
                                    // A 0x13 command longer than two bytes updates _guardId from
                                    // its second byte before decoding, so the id applies to this
                                    // reply and later ones.
                                    if (command != null && command.Length > 2 && command[0] == 0x13)
                                        _guardId = command[1];
                                    data = packet.GetData(serial, _guardId, isPass);


                                }

                                // Resetting after a successful parse readies the event for the
                                // next transaction unless replies are still expected from a single
                                // send.
                                if (!sendOnce) _responseReceivedEvent?.Reset();
                                return packet;
                            }
                        }

                        // Between attempts, online dumping pauses sleepBetweenGetResult, devices
                        // that are not GuardE3 pause ResultBufferSize, and GuardE3 outside dumping
                        // goes again at once.
                        if (IsOnlineDumping)
                            Thread.Sleep(sleepBetweenGetResult);
                        else if (!IsGuardE3)
                            Thread.Sleep(ResultBufferSize);
                    }
                    catch (Exception ex) {
                        Logger.Log(TraceEventType.Error, ex.Message);
                        Thread.Sleep(ResultBufferSize);
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Older send loop, used on USB for BulkGetEvent: each attempt sends at most once, then
        /// polls the receive list up to retryCountForGetHdlcPacket times before retrying. Data is
        /// decoded plainly for non-serial devices and with the guard serial and destination address
        /// otherwise.
        /// </summary>
        private HdlcPacket SendCommandAndGetHdlcResultOld(byte[] command, out byte[] data,
            bool clearRecieveDataList, int retryCountForSend = 1, int retryCountForGetHdlcPacket = 5,
            int sleepBetweenGetResult = 100, bool sendOnce = false) {
            data = new byte[0];
            int sendAttempt = 0;
            for (int i = 0; i < retryCountForSend; i++) {
                try {
                    if (sendAttempt > 0) {
                        Logger.Log(TraceEventType.Verbose, "Retry Sending");
                        FlushSerialPort();
                    }

                    // When _sendOnce is already set, the send block is skipped entirely and the
                    // attempt only polls the receive list.
                    if (!_sendOnce) {
                        if (!ShouldSkipSendCommand(command)) {
                            // The event is prepared only for TCP devices that are not
                            // serial-based, the only case that waits on it below.
                            if (IsBasedOnUSB == false && !HasSerialBasedPacketGaurdE3) {
                                if (_responseReceivedEvent == null) _responseReceivedEvent = new ManualResetEvent(false);
                                _responseReceivedEvent?.Reset();
                            }
                            SendCommand(command, clearRecieveDataList);
                            // During online dumping no pause follows the send.
                            if (!IsOnlineDumping)
                                Thread.Sleep(sleepBetweenGetResult);

                            sendAttempt++;
                        }

                        // Only TCP devices that are not serial-based block on the event, for up to
                        // 10000 ms; other links rely on the polling loop below.
                        if (!IsBasedOnUSB && !HasSerialBasedPacketGaurdE3 && sendAttempt > 0 && !IsCanceled) {
                            if (_responseReceivedEvent == null) _responseReceivedEvent = new ManualResetEvent(false);
                            _responseReceivedEvent?.WaitOne(10000);
                        }

                        // _sendOnce is set after the first send and wait, so retries and later
                        // calls only poll.
                        if (sendOnce)
                            _sendOnce = true;

                    }
                    // The list is polled retryCountForGetHdlcPacket times, sleeping only when it
                    // is empty: 1 ms during online dumping, otherwise sleepBetweenGetResult. With
                    // the defaults of 5 and 100, that is up to about 500 ms per attempt.
                    for (int k = 0; k < retryCountForGetHdlcPacket; k++) {
                        if (_recieveDataList.Count > 0) {
                            byte[] rawPacket = GetFirstRecievedPacket(IsGuardE3 ? command[0] == (byte)CommandId.GetRecord : false);
                            HdlcPacket packet;
                            if (rawPacket != null && TryParse(rawPacket, 0, rawPacket.Length, out packet)) {
                                // Non-serial devices take the plain payload; serial-based ones
                                // decode with _guardSerial and the destination address.
                                if (!HasSerialBasedPacketGaurdE3)
                                    data = packet.GetData();
                                else
                                    data = packet.GetData(_guardSerial, (byte)_destinationAddress, false);
                                return packet;
                            }
                        }
                        else
                            Thread.Sleep(IsOnlineDumping ? 1 : sleepBetweenGetResult);
                    }

                }
                catch (Exception ex) {
                    Logger.Log(TraceEventType.Error, ex.Message);
                    Thread.Sleep(ResultBufferSize);
                }
            }
            return null;
        }

        /// <summary>
        /// GetRecord is not sent while a GuardE3 is online dumping; callers then only read replies
        /// already arriving. command[0] is read only when both flags are true.
        /// </summary>
        private bool ShouldSkipSendCommand(byte[] command) => IsGuardE3 && IsOnlineDumping && command[0] == (byte)CommandId.GetRecord;

        /// <summary>
        /// Simplest loop: send unless the GuardE3 GetRecord dumping case applies, then sleep and
        /// check the receive list retryCountForGetHdlcPacket times. With the defaults that is 5
        /// checks at 100 ms each per attempt.
        /// </summary>
        private HdlcPacket SendCommandAndGetHdlcResultMain(byte[] command, out byte[] data,
            bool clearRecieveDataList, int retryCountForSend = 1,
            int retryCountForGetHdlcPacket = 5, int sleepBetweenGetResult = 100) {
            data = new byte[0];
            int sendAttempt = 0;
            for (int i = 0; i < retryCountForSend; i++) {
                try {
                    if (sendAttempt > 0) {
                        Logger.Log(TraceEventType.Verbose, "Retry Sending");
                        FlushSerialPort();
                    }

                    // This condition is the inverse of ShouldSkipSendCommand; in the skip case the
                    // attempt just pauses before polling.
                    if (!IsGuardE3 || !IsOnlineDumping || command[0] != (byte)CommandId.GetRecord) {
                        SendCommand(command, clearRecieveDataList);
                        sendAttempt++;
                    }
                    else
                        Thread.Sleep(sleepBetweenGetResult);

                    for (int k = 0; k < retryCountForGetHdlcPacket; k++) {
                        Thread.Sleep(sleepBetweenGetResult);
                        if (_recieveDataList.Count > 0) {
                            byte[] rawPacket = GetFirstRecievedPacket(IsGuardE3 ? command[0] == (byte)CommandId.GetRecord : false);
                            HdlcPacket packet;
                            if (rawPacket != null && TryParse(rawPacket, 0, rawPacket.Length, out packet)) {
                                data = packet.GetData(_guardSerial, (byte)_destinationAddress, false);
                                return packet;
                            }
                        }

                    }

                }
                catch (Exception ex) {
                    Logger.Log(TraceEventType.Error, ex.Message);
                }
                // ResultBufferSize is slept after every attempt that did not return, including
                // ones that threw.
                Thread.Sleep(ResultBufferSize);
            }
            return null;
        }

        /// <summary>
        /// Encodes the command and writes it while holding _sendCommandLock, so two threads cannot
        /// interleave packets on the link.
        /// </summary>
        private bool SendCommand(byte[] command, bool clearRecieveDataList = false) {
            if (command == null || command.Length == 0)
                return false;

            // Flushing before the send drops earlier received data when the caller asks for a
            // clean receive list.
            if (clearRecieveDataList) {
                FlushSerialPort();
            }

            bool lockTaken = false;

            try {
                // Waits at most LockTimeout for the send lock. If it is not obtained, only a
                // warning is logged and nothing is written.
                Monitor.TryEnter(_sendCommandLock, LockTimeout, ref lockTaken);

                if (lockTaken) {
                    // IsCommandMode is set before every write made through this method.
                    IsCommandMode = true;
                    byte[] packet = EncodePacket(command);
                    Write(packet, 0, packet.Length);
                }
                else {
                    Logger.Log(TraceEventType.Warning, "Could not obtain lock within the specified timeout.");
                }
            }
            catch (Exception ex) {
                // Exceptions from EncodePacket or Write, including those Write rethrows, turn into
                // false; the finally block still releases the lock.
                Logger.Log(TraceEventType.Error, "Exception in SendCommand: " + ex.Message);
                return false;
            }
            finally {
                if (lockTaken) {
                    Monitor.Exit(_sendCommandLock);
                }
            }

            // True is returned both after a write and when the lock timed out; only null or empty
            // input and exceptions give false.
            return true;
        }

        /// <summary>
        /// Searches through the data received by the device and looks for an information set with the expected computer address
        /// </summary>
        private HdlcPacket GetResultNoSerial(out byte[] buffer, int retryCountForHdlcPacket = 1, int sleepBetweenGetResult = 100, int searchStartIndex = 0, byte[] compareArray = null) {
            // buffer stays an empty array when no packet is found.
            buffer = new byte[0];

            // The sleep comes before each check, so even an immediate reply is read only after
            // sleepBetweenGetResult.
            for (int i = 0; i < retryCountForHdlcPacket; i++) {
                Thread.Sleep(sleepBetweenGetResult);
                if (_recieveDataList != null && _recieveDataList.Count > 0) {
                    // Without compareArray, the first received packet is taken; with it,
                    // GetSpecificRecievedPacket searches from searchStartIndex for a matching
                    // packet.
                    byte[] rawPacket = compareArray == null ? GetFirstRecievedPacket(false) : GetSpecificRecievedPacket(searchStartIndex, compareArray);
                    if (rawPacket != null) {
                        HdlcPacket packet;
                        if (TryParse(rawPacket, 0, rawPacket.Length, out packet)) {
                            buffer = packet.GetData();
                            return packet;
                        }
                    }
                }
            }
            return null;
        }

        private HdlcPacket GetResult(out byte[] buffer, int retryCountForHdlcPacket = 1, int sleepBetweenGetResult = 100, int searchStartIndex = 0, byte[] compareArray = null) {
            // Non-serial devices use the plain-payload variant; the loop below decodes with
            // _guardSerial and the destination address.
            if (HasSerialBasedPacketGaurdE3 == false) return GetResultNoSerial(out buffer, retryCountForHdlcPacket, sleepBetweenGetResult, searchStartIndex, compareArray);
            buffer = new byte[0];
            for (int i = 0; i < retryCountForHdlcPacket; i++) {
                Thread.Sleep(sleepBetweenGetResult);
                if (_recieveDataList != null && _recieveDataList.Count > 0) {
                    byte[] rawPacket = compareArray == null ? GetFirstRecievedPacket(false) : GetSpecificRecievedPacket(searchStartIndex, compareArray);
                    if (rawPacket != null) {
                        HdlcPacket packet;
                        if (TryParse(rawPacket, 0, rawPacket.Length, out packet)) {
                            buffer = packet.GetData(_guardSerial, (byte)_destinationAddress, false);
                            return packet;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Maps the event-type byte at offset 4 to NewGuardE3EventType; inputs shorter than 8 bytes
        /// are Invalid.
        /// </summary>
        private NewGuardE3EventType GetEventType(byte[] input) {
            if (input.Length < 8)
                return NewGuardE3EventType.Invalid;
            byte value = 0;
            // Any model whose lower-cased, trimmed name contains guarde3 takes this branch,
            // including longer names that embed it.
            bool isGuarde3 = DevModel.ToLower().AllTrim().Contains("guarde3");
            if (isGuarde3) {
                // For these models only the lowest bit of byte 4 counts. With 0x05 the padded bits
                // are 00000101, bits[7] is 1, and the result is Record; such devices can only
                // yield Impact or Record.
                string bits = Convert.ToString(input[4], 2).PadLeft(8, '0');
                value = Convert.ToByte(bits[7].ToString());
            }
            // Other models switch on the whole byte, so values above 0x05 other than 0xFF are
            // Invalid.
            switch (isGuarde3 ? value : input[4]) {
                case 0x00:
                    return NewGuardE3EventType.Impact;
                case 0x01:
                    return NewGuardE3EventType.Record;
                case 0x02:
                    return NewGuardE3EventType.ConnectToPc;
                case 0x03:
                    return NewGuardE3EventType.LowBatteryAlarm;
                case 0x04:
                    return NewGuardE3EventType.ClickWithoutValidTag;
                case 0x05:
                    return NewGuardE3EventType.UnlockMemory;
                // 0xFF means Empty only if every byte of input is 0xFF; one other byte makes it
                // Invalid.
                case 0xFF:
                    foreach (var b in input) {
                        if (b != 0xFF) return NewGuardE3EventType.Invalid;
                    }
                    return NewGuardE3EventType.Empty;
                default:
                    return NewGuardE3EventType.Invalid;
            }
        }

        /// <summary>
        /// Returns the first item containing itemName with an ordinal, case-sensitive match, or an
        /// empty string if none does.
        /// </summary>
        private static string GetDevInfoItem(
            IList<string> items,
            string itemName) {
            return items.FirstOrDefault(
                item => item.IndexOf(itemName, StringComparison.Ordinal) >= 0) ?? string.Empty;

        }
        /// <summary>
        /// Same ordinal first-match search as GetDevInfoItem, written as an explicit loop.
        /// </summary>
        private static string GetDevInfoItemMain(
            IList<string> items,
            string itemName) {
            for (int i = 0; i < items.Count; i++) {
                if (items[i].IndexOf(itemName, StringComparison.Ordinal) >= 0)
                    return items[i];
            }
            return string.Empty;
        }

        /// <summary>
        /// When bytes were received, _recievebyteFlag selects an invalid-data exception; otherwise
        /// it selects a no-data hardware exception, with the description as prefix.
        /// </summary>
        private Exception ExceptionHelper(string description) {
            if (_recievebyteFlag)
                return new InvalidRecordException(description + " : Invalid Received Data");
            else
                return new HardwareException(description + " : No Data");
        }

        /// <summary>
        /// Builds a space-separated list of decimal byte values with a leading space. For 7E 01 the
        /// result is " 126 1"; a null packet yields an empty string through the catch.
        /// </summary>
        private string CreatePacketLogString(byte[] packet) {
            string debugPacket = string.Empty;
            try {
                foreach (var t in packet) {
                    debugPacket = string.Format("{0} {1}", debugPacket, t);
                }
                return debugPacket;
            }
            catch (Exception) {
                return string.Empty;
            }
        }

        /// <summary>
        /// Splits the file into a 256-byte header and the data after it, and accepts it only if the
        /// header's dash-separated fields carry the expected tag, an accepted device type and a
        /// CRC16 equal to that of the data.
        /// </summary>
        public bool IsValidFirmwareFile(byte[] inputFile)
        {
            try
            {
                if (inputFile.Length < 256)
                    return false;
                // A file of exactly 256 bytes passes the length check with an empty data part,
                // whose CRC is then compared.
                byte[] dataFile = new byte[inputFile.Length - 256];
                Byte[] header = new byte[256];
                Array.Copy(inputFile, header, 256);
                Array.Copy(inputFile, 256, dataFile, 0, inputFile.Length - 256);

                // The header is decoded with code page 1252 (Windows-1252) and split on '-'. Field
                // 0 is the tag, field 3 the device type and field 4 the CRC.
                string[] values = System.Text.Encoding.GetEncoding(1252).GetString(header).Split('-');

                // The tag must match exactly and is case-sensitive, while the device type below is
                // compared after ToUpper.
                if (values[0].Equals("Dorvinex"))
                {
                    if ((values[3].ToUpper().Equals("REPEATER") || values[3].ToUpper().Equals("NEWGUARDE3") || values[3].ToUpper().Equals("GUARDE3") || values[3].ToUpper().Equals("GUARDE2")))
                    {
                        // Asterisks and spaces are stripped before the CRC text is parsed as
                        // decimal. For example, field 4 "4660 **" becomes 4660.
                        string crc = values[4].Replace("*", string.Empty).Replace(" ", string.Empty);
                        int crcInHeader = Convert.ToInt32(crc);
                        ushort crcOfData = CreateCrc16(dataFile, 0, dataFile.Length);
                        if (crcOfData == crcInHeader)
                            return true;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                // Too few fields or a non-numeric CRC throw here. The error is logged, the
                // connection is dropped with Disconnect(true), and the exception is rethrown.
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect(true);
                throw;
            }
        }



        /// <summary>
        /// Same header and CRC check as the public overload, but it also returns the data part
        /// after the header and accepts one more device-type name.
        /// </summary>
        private bool IsValidFirmwareFile(byte[] inputFile, out byte[] dataFile)
        {
            try
            {
                if (inputFile.Length < 256)
                {
                    // dataFile is set on every return path: empty for short files, otherwise the
                    // data after the header.
                    dataFile = new byte[0];
                    return false;
                }
                dataFile = new byte[inputFile.Length - 256];
                Byte[] header = new byte[256];
                Array.Copy(inputFile, header, 256);
                Array.Copy(inputFile, 256, dataFile, 0, inputFile.Length - 256);

                string[] values = System.Text.Encoding.GetEncoding(1252).GetString(header).Split('-');

                if (values[0].Equals("Dorvinex"))
                {
                    if ((values[3].ToUpper().Equals("REPEATER") || values[3].ToUpper().Equals("NEWGUARDE3") || values[3].ToUpper().Equals("GUARDE3") || values[3].ToUpper().Equals("GUARDE2") || values[3].ToUpper().Equals("GATEWAY")))
                    {
                        string crc = values[4].Replace("*", string.Empty).Replace(" ", string.Empty);
                        int crcInHeader = Convert.ToInt32(crc);
                        ushort crcOfData = CreateCrc16(dataFile, 0, dataFile.Length);
                        if (crcOfData == crcInHeader)
                            return true;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect(true);
                throw;
            }
        }


        /// <summary>
        /// Enforces a gap between commands. If less than TimeToNextCommandByMilliSecond has passed,
        /// it sleeps the full interval, not the remainder: with 1000 and a command 300 ms ago, the
        /// gap becomes about 1300 ms.
        /// </summary>
        private void CheckNeededTimeout() {
            if ((DateTime.Now - _CurrentCommandTime).TotalMilliseconds < TimeToNextCommandByMilliSecond)
                System.Threading.Thread.Sleep(TimeToNextCommandByMilliSecond);
            // The timestamp is taken after any sleep, in local time, and marks the start of the
            // next command.
            _CurrentCommandTime = DateTime.Now;
        }



    }
}
