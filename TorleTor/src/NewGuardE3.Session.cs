/*
 * Implements the device-session side of a GuardE3-style controller: opening and closing an HDLC
 * session over a serial port or TCP, sending single-opcode commands and checking the shape of each
 * reply, and a few helpers that talk to a receiver on a separate serial port. Connect builds the
 * session-request packet, resends it until a reply arrives or the retry count runs out, and marks
 * the device connected only on an Ack with a session flag. Almost every command goes through
 * SendCommandAndGetHdlcResult, checks the reply length, and on any failure logs, calls Disconnect
 * (which ends with Dispose) and rethrows, so the caller must Connect again. Each command also
 * clears IsCommandMode in its finally block. The receiver helpers close the shared port, use their
 * own temporary SerialPort, and reopen the shared port afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TorleTor
{
    public partial class NewGuardE3 : Device
    {
        /// <summary>
        /// Sends opcode 0x0B and expects a two-byte reply: byte 0 becomes the result through
        /// FindEnumValue and byte 1 becomes deletedId, so a reply of { s, 7 } gives deletedId 7. A
        /// repeater returns UnDefinedError without sending anything. A non-GuardE3 device throws
        /// before the try, so that path does not disconnect.
        /// </summary>
        public HdlcGaudE3Results DeleteFingerPrintByScan(out int deletedId)
        {
            deletedId = 0;
            if (IsRepeater)
                return HdlcGaudE3Results.UnDefinedError;
            if (!IsGuardE3)
                throw new InvalidRecordException("*** DeleteFingerPrintByScan() error -> this command exists only for GuardE3 ***");
            try
            {
                byte[] receive;
                var command = new byte[] { 0x0B };
                // The reply is taken only from the out buffer; the method does not look at the
                // returned result object, so only the length check below decides whether the
                // exchange worked.
                SendCommandAndGetHdlcResult(command, out receive, true, 1, 5, TimeToNextCommandByMilliSecond, false);
                if (receive == null || receive.Length != 2)
                    throw ExceptionHelper("*** DeleteFingerPrintByScan Or Invalid packet lenght ***");
                deletedId = Convert.ToInt32(receive[1]);
                return FindEnumValue(receive[0]);
            }
            catch (Exception exception)
            {
                Logger.Log(TraceEventType.Error, exception.Message);
                Disconnect();
                throw exception;
            }
            finally
            {
                IsCommandMode = false;
            }
        }

        /// <summary>
        /// Same exchange as the overload above, but chooses opcode 0x33 when isDuress is set and
        /// 0x0B otherwise. It also passes ReadTimeout where the other overload passes
        /// TimeToNextCommandByMilliSecond.
        /// </summary>
        public HdlcGaudE3Results DeleteFingerPrintByScan(bool isDuress, out int deletedId)
        {
            deletedId = 0;
            if (IsRepeater)
                return HdlcGaudE3Results.UnDefinedError;
            if (!IsGuardE3)
                throw new InvalidRecordException("*** DeleteFingerPrintByScan() error -> this command exists only for GuardE3 ***");
            try
            {
                byte[] receive;
                var startCommand = (byte) (isDuress ? 0x33: 0x0B);
                var command = new [] { startCommand };
                SendCommandAndGetHdlcResult(command, out receive, true, 1, 5, ReadTimeout, false);
                if (receive == null || receive.Length != 2)
                    throw ExceptionHelper("*** DeleteFingerPrintByScan Or Invalid packet lenght ***");
                deletedId = Convert.ToInt32(receive[1]);
                return FindEnumValue(receive[0]);
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                // Any failure, including a reply that is not exactly two bytes, has already torn
                // down the connection through Disconnect before it is rethrown here.
                throw ex;
            }
            finally
            {
                IsCommandMode = false;
            }
        }

        /// <summary>
        /// Sends a two-byte command, either { 0x0D, id } or { 0x34, id } when isDuress is set, and
        /// expects a one-byte status that FindEnumValue maps to the result. Deleting id 5 sends {
        /// 0x0D, 0x05 }.
        /// </summary>
        public HdlcGaudE3Results DeleteFingerPrintById(byte id, bool isDuress = false)
        {
            if (IsRepeater)
                return HdlcGaudE3Results.UnDefinedError;
            if (!IsGuardE3)
                throw new InvalidRecordException("*** DeleteFingerPrintById() error -> this command exists only for GuardE3 ***");
            try
            {
                if (id > 255 || id < 0)
                    throw ExceptionHelper("*** DeleteFingerPrintById()-> Id range is invalid ***");
                byte[] receive;
                var startCommand = (byte)(isDuress ? 0x34 : 0x0D);
                var command = new[] { startCommand,id };
                // Unlike the by-scan variants, a successful reply carries no id, so the caller
                // learns only the status byte.
                SendCommandAndGetHdlcResult(command, out receive, true, 1, 5, TimeToNextCommandByMilliSecond, false);
                if (receive == null || receive.Length != 1)
                    throw ExceptionHelper("*** DeleteFingerPrintById Or Invalid packet lenght ***");
                return FindEnumValue(receive[0]);
            }
            catch (Exception exception)
            {
                Logger.Log(TraceEventType.Error, exception.Message);
                Disconnect();
                throw exception;
            }
            finally
            {
                IsCommandMode = false;
            }
        }

        #region Connect, DisConnect, Initial and Others
       
        /// <summary>
        /// Attaches or detaches SerialPortOnDataReceived on the current port and returns false only
        /// when no port exists. Events allow duplicate subscriptions, so calling it with true while
        /// the handler is already attached makes the handler run twice for each receive.
        /// </summary>
        public bool SerialDataReceivingActivate(bool activate)
        {
            if (_serialPort == null)
                return false;
            if (activate)
                _serialPort.DataReceived += SerialPortOnDataReceived;
            else
                _serialPort.DataReceived -= SerialPortOnDataReceived;
            return true;
        }

        /// <summary>
        /// Tests whether the serial port is available.
        /// </summary>
        /// <returns><c>true</c> if the port is available, and we have permission to access it, and it's open;
        /// <c>false</c> otherwise.</returns>
        public bool IsPortAlive
        {
            // Counts the port as alive only when its name is still listed by the OS (compared
            // case-insensitively) and the SerialPort object reports itself open. Any exception
            // during the check yields false.
            get
            {
                if (_serialPort == null)
                    return false;

                var portExists = false;

                var portIsOpen = false;

                try
                {
                    // Test for existence: is our port still listed as an available port?

                    portExists = SerialPort.GetPortNames().Any(x => x.ToLower().Equals(_portName.ToLower()));

                    if (portExists)
                        portIsOpen = _serialPort.IsOpen;
                }
                catch
                {
                    /* Absorb and fall through to returning "false". */
                }

                return (portExists && portIsOpen);
            }
        }

        /// <summary>
        /// Poll with SelectRead is true both when data is waiting and when the peer has closed the
        /// connection. Readable with zero bytes available therefore means closed, and everything
        /// else counts as connected. A null socket is reported as disconnected.
        /// </summary>
        private bool IsSocketConnected(Socket socket)
        {
            if (socket == null)
                return false;
            return !(socket.Poll(1, SelectMode.SelectRead) && socket.Available == 0);
        }

        /// <summary>
        /// <para>Connects to BrirariaDevice through a serial port (USB/Virtual COM)</para>
        /// <para>Sets the needed parameters, requests an hdlc session and opens it if approved by device server.</para>
        /// </summary>
        /// <returns>Returns <c>true</c> if connection is setup an opened, false otherwise.</returns>
        /// <exception cref="HardwareException">Throws a HardwareException/Exception if an error occurs within the communication process.</exception>
        public bool Connect(bool openSession = true)
        {
            try
            {
                // Always rebuilds the transport first, even when openSession is false. In that
                // case the method only reports whether the fresh port is open or the socket is
                // connected.
                InitializeConnectionSettings();

                if (!openSession)
                {
                    if (IsBasedOnUSB)
                        _connected = _serialPort?.IsOpen ?? false;
                    else
                        _connected = IsSocketConnected(_clientSocket);

                    return _connected;
                }                
                // Resets the guard id that HdlcPacket validates against before a new session is
                // negotiated.
                HdlcPacket.PacketValidGuardId = 0;
                var receivedInvalidPacket = false;
                // Serial-based GuardE3 packets add the guard serial and id and use _guardId as the
                // destination byte, while other devices use _destinationAddress. Either way the
                // source byte is _sourceAddress while online dumping and _originalSourceAddress
                // otherwise.
                var sessionRequestPacket = HasSerialBasedPacketGaurdE3 ?
                        Hdlc.GetSessionRequestPacket(Convert.ToByte(IsOnlineDumping ? _sourceAddress : _originalSourceAddress),Convert.ToByte(_guardId), EncryptionMode.None, _guardSerial, _guardId)
                            : Hdlc.GetSessionRequestPacket(Convert.ToByte(IsOnlineDumping ? _sourceAddress : _originalSourceAddress), Convert.ToByte(_destinationAddress), EncryptionMode.None);
                var executeLoop = false;
                // USB attempts are numbered 0 to _retryCountConnect and TCP attempts 1 to
                // _retryCountConnect. With a count of 3, USB gets four attempts and TCP three. The
                // attempt number is also the inner resend count for USB, so attempt 0 sends
                // nothing.
                for (int i = IsBasedOnUSB ? 0 : 1; i <= _retryCountConnect; i++)
                {
                    if (IsGuardE3)
                    {
                        // executeLoop is never reset to false, so after one attempt gets a
                        // wake-up, every later attempt also tries to read a reply.
                        if (ExecuteGuardE3ConnectionLoop(sessionRequestPacket, i)) executeLoop = true;
                    }
                    else
                    {
                        SendCommand(sessionRequestPacket);
                        executeLoop = true;                        
                    }

                    if (IsCanceled)
                        return false;

                    Logger.Log(TraceEventType.Error,"8");

                    // TryReceivePacket returns true only on a successful session, and outResult is
                    // then true as well. On the last attempt it throws instead of returning false,
                    // so falling out of the loop happens only when the last attempt never reads a
                    // reply.
                    if ((executeLoop) && TryReceivePacket(i, ref receivedInvalidPacket, out bool outResult))
                    {
                        return outResult;
                    }

                    if (IsBasedOnUSB)
                        Thread.Sleep(ResultBufferSize);
                }                
                // Reaching here means no attempt produced a session, so the transport is released
                // and false is returned instead of throwing.
                Dispose();
                return false;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw;
            }
        }

        /// <summary>
        /// Replaces both wait handles with fresh, unsignalled instances, a manual-reset one for
        /// serial replies and an auto-reset one for TCP, so no signal from an earlier exchange
        /// carries over.
        /// </summary>
        private void InitManualResetEvent()
        {
            if (_responseReceivedEvent != null)
            {
                _responseReceivedEvent.Dispose();
                _responseReceivedEvent = null;
            }
            if (_responseReceivedEvent == null)
                _responseReceivedEvent = new ManualResetEvent(false);
            if (_responseReceivedTcpEvent != null)
            {
                _responseReceivedTcpEvent.Dispose();
                _responseReceivedTcpEvent = null;
            }
            if (_responseReceivedTcpEvent == null)
                _responseReceivedTcpEvent = new AutoResetEvent(false);
        }

        /// <summary>
        /// Must run before any packet is sent. It clears the ready and cancel flags, leaves
        /// online-dumping mode, rebuilds the serial port or calls PrepareListener, recreates the
        /// reply event, and opens the port with its handlers attached.
        /// </summary>
        private void InitializeConnectionSettings()
        {
            _isReadyToGetResult = false;
            IsCanceled = false;
            Logger.Log(TraceEventType.Verbose, "Connect");
            IsOnlineDumping = false;
            if (IsBasedOnUSB)
            {
                // The old port is closed and disposed before it is replaced, so repeated Connect
                // calls do not leave the COM port held by an earlier instance.
                if (_serialPort != null)
                {
                    _serialPort?.Close();
                    _serialPort?.Dispose();
                }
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
            }
            else
                PrepareListener();

            // A new unsignalled event is created for every connection, so a signal left over from
            // a previous session cannot satisfy a wait in this one.
            if (_responseReceivedEvent != null)
            {
                _responseReceivedEvent.Dispose();
                _responseReceivedEvent = null;
            }
            _responseReceivedEvent = new ManualResetEvent(false);

            if (IsBasedOnUSB)
            {
                // Initialize the serial port event handlers and open it
                _serialPort.ErrorReceived += SerialPortOnErrorReceived;
                _serialPort.DataReceived += SerialPortOnDataReceived;
                // The handlers are attached before Open so that bytes arriving right after opening
                // are not missed.
                _serialPort.Open();
            }         
        }

        /// <summary>
        /// Treats a buffer as a whole frame when it has at least two bytes and starts and ends with
        /// 0x7E, the HDLC flag byte. A single 0x7E or an empty or null buffer is incomplete.
        /// </summary>
        private bool IsPacketComplete(byte[] data)
        {
            if (data == null || data.Length == 0)
                return false;

            if (data.Length >= 2 &&
                data[0] == 0x7E &&
                data[data.Length - 1] == 0x7E)
                return true;            
            return false;
        }

        /// <summary>
        /// Sends the session request and waits for _isReadyToGetResult. It returns true as soon as
        /// that flag is set, clearing it for the next exchange, and false when the loop ends
        /// without it. On USB it resends on each pass and sleeps in between. On TCP it sends once
        /// and then keeps checking the flag for up to 100 passes with no sleep.
        /// </summary>
        private bool ExecuteGuardE3ConnectionLoop(byte[] command, int loopCount)
        {
            var sendCommandFlag = false;
            loopCount = IsBasedOnUSB ? loopCount : 100; // for tcp/ip just send one time to avoid the mass producing as well as caching of incoming packets
            for (var j = 0; j < loopCount; j++)
            {
                if (!_isReadyToGetResult) // SerialPortOnDataReceived wakes us here.
                {
                    if (IsBasedOnUSB || ( !IsBasedOnUSB && !sendCommandFlag))
                    {
                        SendCommand(command);
                        sendCommandFlag = true;
                    }
                    if (IsBasedOnUSB)
                        Thread.Sleep(GuardE3FingerDetectionDurationBySecond);
                }
                else
                {
                    //Wake-up with a packet.
                    _isReadyToGetResult = false;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads one reply for a connect attempt. success and the return value are both true only
        /// for an Ack without Nack or Busy and with the Session flag. Earlier attempts swallow
        /// their errors after logging. The last attempt (counter equal to _retryCountConnect)
        /// throws, and the catch rethrows it.
        /// </summary>
        private bool TryReceivePacket(int counter, ref bool receivedInvalidPacket, out bool success)
        {
            success = false;

            try
            {
                byte[] data;
                var result = IsGuardE3 ? GetResult(out data, 10, ResultBufferSize) : GetResult(out data, 10, 100);
                // receivedInvalidPacket is passed by ref and only ever set, so an empty or missing
                // reply on any earlier attempt makes the final failure report an invalid packet
                // rather than a plain connect error.
                if (counter != _retryCountConnect)
                {
                    if (result == null || data == null || data.Length == 0)
                        receivedInvalidPacket = true;
                }
                if (result != null && result.Ack && !result.Nack && !result.Busy && result.Session)
                {
                    _connected = true;
                    Logger.Log(TraceEventType.Verbose, "Connect, Opening HDLC Session Completed Successfully.");
                    success = true;
                    return true;
                }
                if (counter == _retryCountConnect)
                {
                    _connected = false;
                    if (receivedInvalidPacket)
                        throw new InvalidRecordException("Connect: Invalid Received Packet");
                    throw ExceptionHelper("Connect");
                }
                if (!IsGuardE3)
                    Thread.Sleep(100);
            }
            catch (Exception ex)
            {
                _connected = false;
                Logger.Log(TraceEventType.Error, ex.Message);
                if (counter == _retryCountConnect)
                    throw;
            }
            return false;
        }

        /// <summary>
        /// Re-subscribes the data handler and reopens the port if it has closed. Removing the
        /// handler before adding it keeps a single existing subscription from becoming two.
        /// </summary>
        private void SerialPortOnErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            if (_serialPort != null)
            {
                _serialPort.DataReceived -= SerialPortOnDataReceived;
                _serialPort.DataReceived += SerialPortOnDataReceived;
                if (!_serialPort.IsOpen)
                    _serialPort.Open();
            }
        }

        /// <summary>
        /// <para>Disconnects from BrirariaDevice through a serial port (USB/Virtual COM).</para>
        /// <para>Sends a close hdlc session command to device and closes the communication port.</para>
        /// </summary>
        public void Disconnect(bool closeSession = true)
        {
            // Any error while closing the session is only logged, never rethrown, so Disconnect is
            // always safe to call from the catch blocks of the command methods.
            try
            {
                // It is possible we're here before we entered "command mode" at all...(or after it was cancelled...)
                Logger.Log(TraceEventType.Verbose, "Disconnect");
                if (closeSession)
                {                    
                    byte[] data;
                    // Builds the close packet with the same builder Connect uses for its request.
                    // In the serial-based branch it passes _destinationAddress as the destination
                    // byte, where Connect passes _guardId.
                    var disconnectCommand = HasSerialBasedPacketGaurdE3 ?
                        Hdlc.GetSessionRequestPacket(Convert.ToByte(IsOnlineDumping ? _sourceAddress : _originalSourceAddress), Convert.ToByte(_destinationAddress), EncryptionMode.None, _guardSerial, _guardId)
                            : Hdlc.GetSessionRequestPacket(Convert.ToByte(IsOnlineDumping ? _sourceAddress : _originalSourceAddress), Convert.ToByte(_destinationAddress), EncryptionMode.None);
                    var result = SendCommandAndGetHdlcResult(disconnectCommand, out data, true, 1,10, 100, false);
                    if (result != null && result.Ack && !result.Nack && !result.Busy && result.Session)
                    {
                        Logger.Log(TraceEventType.Verbose, "Connection, Openning Hdlc Session Compelted Successfully.");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
            }
            finally
            {
                if (_responseReceivedEvent != null)
                {
                    _responseReceivedEvent.Dispose();
                    _responseReceivedEvent = null;
                }
                Dispose();
                // IsCanceled set here makes a Connect loop that is still running return false on
                // its next check.
                IsCanceled = true;
                IsCommandMode = false;
            }
        }

        /// <summary>
        /// Prepares to close down the serial port.
        /// </summary>
        public void Dispose()
        {
            // Flushes before the handlers are detached and the port is closed. A TCP connection is
            // released through DisconnectTcp instead, and in both cases _connected ends up false.
            FlushSerialPort();
            Logger.Log(TraceEventType.Verbose, "Dispose enter");
            if (IsBasedOnUSB)
            {
                if (_serialPort != null)
                {
                    _serialPort.DataReceived -= SerialPortOnDataReceived;
                    _serialPort.ErrorReceived -= SerialPortOnErrorReceived;

                    // Kill the port now, there's nothing more we need to say to the device or get back from it (its' not even online any more).
                    _serialPort.Close();
                    _serialPort.Dispose();
                }
            }
            else
                DisconnectTcp();
            _connected = false;
            Logger.Log(TraceEventType.Verbose, "Dispose end");
        }

        #endregion

        #region Send/Receive

        /// <summary>
        /// <paramref name="returnValue">Returns device date and time on a device (clock) using an existing HDLC session</paramref>
        /// <exception cref="Exception">Throws an exception if Get date approved by device server, returns false</exception>        
        /// </summary>
        public override DateTime GetDateTime()
        {
            // data starts as a one-byte array so the catch can always log something. The out
            // argument replaces it, and the log shows the reply bytes in decimal separated by
            // spaces.
            var data = new byte[1];
            try
            {
                if (IsRepeater)
                    return DateTime.MinValue;

                Logger.Log(TraceEventType.Verbose, "GetDateTime");
                // Both branches send { 0x03, 0 }; only the numeric timing arguments differ between
                // GuardE3 and other devices.
                if (IsGuardE3)
                    SendCommandAndGetHdlcResult(new byte[] { 0x03, 0 }, out data, true, 1, TimeToNextCommandByMilliSecond, 100, false);
                else
                    SendCommandAndGetHdlcResult(new byte[] { 0x03, 0 }, out data, true, 1, 5, 100, false);
                if (data == null || data.Length == 0)
                    throw ExceptionHelper("GetDateTime");
                // A reply must be exactly seven bytes for Hdlc.BytesToDateTime. Empty is reported
                // through ExceptionHelper and any other length as an invalid packet.
                if (data.Length != 7)
                    throw new InvalidRecordException("GetDateTime : Invalid Received Packet");
                return Hdlc.BytesToDateTime(data);
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, "Error : " + ex.Message + "\n" + string.Join(" ", (data ?? new byte[0]).ToArray()));
                Disconnect();
                throw;
            }
            finally
            {
                IsCommandMode = false;
            }
        }

        /// <summary>
        /// Sets the device's date and time: 0x04 and the date as DateTimeToBytesNewGuardE3 gives it; the reply is Success.
        /// </summary>
        public override void SetDateTime(DateTime dateTime)
        {
            if (IsRepeater)
                return;
            try
            {
                byte[] data;
                // The command is opcode 0x04 followed by the bytes from DateTimeToBytesNewGuardE3.
                // Any reply other than the single Success byte throws, and the connection is
                // dropped.
                SendCommandAndGetHdlcResult(new byte[] { 0x04 }.Concat(DateTimeToBytesNewGuardE3(dateTime)).ToArray(), out data, true, 1, TimeToNextCommandByMilliSecond, 100, false);
                if (data == null || data.Length == 0)
                    throw ExceptionHelper("SetDateTime");
                if (data.Length != 1 || data[0] != (byte)ResponseId.Success)
                    throw new InvalidRecordException("SetDateTime : Invalid Received Packet");
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw;
            }
            finally
            {
                IsCommandMode = false;
            }
        }

        /// <summary>
        /// Each call does a full ReadDevInfo exchange with the device rather than returning a
        /// cached value.
        /// </summary>
        public override string GetModel()
        {
            ReadDevInfo();
            return DevModel;
        }

        /// <summary>
        /// Like GetModel, this always re-reads the device info, so calling both costs two round
        /// trips.
        /// </summary>
        public override string GetFirmwareVersion()
        {
            ReadDevInfo();
            return DevVersion;
        }

        /// <summary>
        /// False while fetched events wait in the queue; otherwise fetches the next ones and tells whether the device
        /// answered that none is left.
        /// </summary>
        public override bool IsEmpty()
        {
            // Answers false while fetched events remain in _events. Otherwise it fetches through
            // HdlcGetRecord and returns whatever _lastGetRecordIsEmptyStatus holds after that
            // call.
            if (_events.Count > 0)
                return false;
            HdlcGetRecord(false);
            return _lastGetRecordIsEmptyStatus;
        }

        public override Record GetRecord()
        {
            return HdlcGetRecord(false);
        }

        public override void NextRecord()
        {
            HdlcNextRecord();
        }

        /// <summary>
        /// <paramref name="returnValue">Returns device serial a device (clock) using an existing HDLC session</paramref>
        /// <exception cref="HardwareException">Throws a HardwareException/Exception
        ///     if Get serial number command returns false</exception>
        /// <exception cref="Exception">Throws an Exception  otherwise.</exception>
        /// </summary>
        public long GetSerialNumber()
        {
            try
            {
                byte[] data;
                // Only the timing arguments differ between device types. Unlike most commands, a
                // null result object is checked here, and it produces an ExceptionHelper
                // exception.
                var result = IsGuardE3 ? SendCommandAndGetHdlcResult(new byte[] { 0x05 }, out data, true, 1, TimeToNextCommandByMilliSecond, 100, false)
                    : SendCommandAndGetHdlcResult(new byte[] { 0x05 }, out data, true, 1, 10, 100, false);
                if (result == null)
                    throw ExceptionHelper("GetSerialNumber");
                // Any reply that is not exactly four bytes is rejected, so the check after it
                // always sees four bytes.
                if (data == null || data.Length == 0 || data.Length != 4)
                    throw new InvalidRecordException("GetSerialNumber : Invalid Received Packet");
                if (data != null && data.Length != 0)
                {
                    var res = Hdlc.BytesToInt64(data);
                    // A four-byte reply of all ones (0xFFFFFFFF) is returned as -1 rather than as
                    // a serial number. Any other value is returned as decoded.
                    if (res != 0xFFFFFFFF)
                        return res;
                }
                return -1;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw;
            }
            finally
            {
                IsCommandMode = false;
            }
        }

        public int GetGuardInternalRecieverSeriaNumber()
        {
            try
            {
                byte[] data;
                // Same four-byte reply rules as GetSerialNumber, but the value is decoded as Int32
                // with no special case for all ones.
                var result = SendCommandAndGetHdlcResult(new byte[] { (byte) BrirariaLatestCommands.GetInternalRecieverSeriaNumber }, out data, true, 1,TimeToNextCommandByMilliSecond, 100, false);
                if (result == null)
                    throw ExceptionHelper("GetGuardInternalReciverSeriaNumber");
                if (data == null || data.Length == 0 || data.Length != 4)
                    throw new InvalidRecordException("GetGuardInternalReciverSeriaNumber : Invalid Received Packet");
                if (data != null && data.Length != 0)
                    return Hdlc.BytesToInt32(data);
                return 0;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw;
            }
            finally
            {
                IsCommandMode = false;
            }
        }
        
        public int GetDeviceAddress()
        {
            if (IsRepeater)
                return -1;
            try
            {
                byte[] data;
                // Sends opcode 0x07 and expects a two-byte reply, decoded with Hdlc.BytesToInt32.
                // A repeater gets -1 without sending anything.
                SendCommandAndGetHdlcResult(new byte[] { 0x7 }, out data, true, 1, 5, 100, false);
                if (data == null || data.Length == 0)
                    throw ExceptionHelper("GetDeviceAddress");
                if (data.Length != 2)
                    throw new InvalidRecordException("GetDeviceAddress : Invalid Received Packet");
                return Hdlc.BytesToInt32(data);
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw;
            }
            finally
            {
                IsCommandMode = false;
            }
        }

        /// <summary>
        ///<para> Pick log data from the device.</para> 
        /// <para>One of the "Cardholder", "Administrator" or "all logs" can be chosen by passing logInputType  value</para>
        /// </summary> 
        /// <param name="typeInput">Determines which types of log are being requested</param>
        /// <returns>Returns true on success</returns>
        /// <exception cref="HardwareException">Throws a HardwareException/Exception
        /// if Pick log data command returns false or the device does not have a log</exception>
        /// <exception cref="Exception">Throws an Exception otherwise.</exception>
        public bool GetLog(int typeInput = 0)
        {
            if (IsRepeater)
                return true;
            try
            {
                // MaxPointer is needed below to compute the wrap-around count, so the device info
                // is read first when it has not been read yet.
                if (MaxPointer == 0)
                    ReadDevInfo();
                byte logInput;
                // Only 0 and 1 are accepted and are sent as they are; any other value throws and,
                // through the catch, disconnects.
                if (typeInput == 0)
                    // Log_Input_Cardholder
                    logInput = 0;
                else if (typeInput == 1)
                    // log_Input_Administrator
                    logInput = 1;
                else
                    throw new HardwareException("GetLog : Invalid Input");
                var command = new byte[] { 0x9, logInput };
                byte[] data;
                if (IsGuardE3)
                    SendCommandAndGetHdlcResult(command, out data, true, 3, 100, ReadTimeout, false);
                else
                    SendCommandAndGetHdlcResult(command, out data, true, 1, 100, 100, false);
                if (data == null || data.Length == 0)
                    throw ExceptionHelper("GetLog");
                // The 32-byte reply is fixed: bytes 0-1 read index, 2-3 write index, then counters
                // at 4, 6, 8, 12, 16, durations at 18 and 22, backup count at 26 and power at 28,
                // which together fill all 32 bytes.
                if (data.Length != 32)
                    throw new InvalidRecordException("GetLog : Invalid Received Packet");
                if (data.Length == 32)
                {
                    ReadIndex = Hdlc.BytesToInt32(data, 0, 2);
                    WriteIndex = Hdlc.BytesToInt32(data, 2, 2);
                    // The log is a ring of MaxPointer slots. With read 10 and write 20 the count
                    // is 10. With MaxPointer 1000, read 990 and write 5, the write index has
                    // wrapped, giving 5 + 1 + (1000 - 990) = 16.
                    if (WriteIndex >= ReadIndex)
                        UnReadEventCount = WriteIndex - ReadIndex;
                    else
                        UnReadEventCount = WriteIndex + 1 + (MaxPointer - ReadIndex);
                    ConnectToPcCount = Hdlc.BytesToInt32(data, 4, 2);
                    LowBattery = Hdlc.BytesToInt32(data, 6, 2);
                    ClickCount = Hdlc.BytesToInt32(data, 8, 4);
                    TagReadCount = Hdlc.BytesToInt32(data, 12, 4);
                    UnlockCount = Hdlc.BytesToInt32(data, 16, 2);
                    ClickDuration = Hdlc.BytesToInt64(data, 18, 4);
                    ConnectionDuration = Hdlc.BytesToInt64(data, 22, 4);
                    BackupLogCount = Hdlc.BytesToInt32(data, 26, 2);
                    PowerConsumption = Hdlc.BytesToInt64(data, 28, 4);
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Log(TraceEventType.Error, e.Message);
                Disconnect();
                throw;
            }
            finally
            {
                IsCommandMode = false;
            }
        }
        
        public bool UnlockDevice()
        {
            if (IsRepeater)
                return true;
            try
            {
                byte[] data;
                // Sends opcode 0x62. A one-byte reply of 0 or 1 counts as success and both return
                // true; other values throw and disconnect.
                SendCommandAndGetHdlcResult(new byte[] { 0x62 }, out data, true, 1, 5, 100, false);
                if (data == null || data.Length == 0)
                    throw ExceptionHelper("UnlockDevice");
                if (data.Length != 1)
                    throw new InvalidRecordException("UnlockDevice : Invalid Received Packet");
                if (data[0] != 0x00 && data[0] != 0x01)
                    throw new InvalidRecordException("UnlockDevice : Invalid Received Packet");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw;
            }
            finally
            {
                IsCommandMode = false;
            }
        }

        /// <summary>
        /// <para>After a successful open session command, this function acquires the device information.</para>
        /// <para>sets maxPointer,Capacity and DEV Model By device information; </para>
        /// <exception cref="HardwareException">Throws a HardwareException/Exception 
        /// if device sends an invalid response to getDevInfo Command, </exception>
        /// <exception cref="Exception">Throws an Exception otherwise.</exception>
        /// </summary>
        public bool ReadDevInfo()
        {
            try
            {
                byte[] data;
                // The GuardE3 path passes far larger numeric arguments than the other path, and
                // the reply is a text record rather than fixed binary.
                if (IsGuardE3)
                    SendCommandAndGetHdlcResult(new byte[] { 0x1 }, out data, true, 100, TimeToNextCommandByMilliSecond, 15000, false);
                else
                    SendCommandAndGetHdlcResult(new byte[] { 0x1 }, out data, true, 1, 5, 100, false);
                if (data == null || data.Length == 0)
                    throw ExceptionHelper("ReadDevInfo");

                // The reply is decoded as code page 1252 text and split on semicolons. Field 0 is
                // the model, GetMaxPointer and GetDevInfoItem read the other fields, and Capacity
                // is set to the same value as MaxPointer.
                var devInfo = System.Text.Encoding.GetEncoding(1252).GetString(data).Split(';');
                DevModel = devInfo[0] ?? string.Empty;
                MaxPointer = GetMaxPointer(devInfo);
                Capacity = MaxPointer;
                // When a GuardE3 reply has more than nine fields, field 9 is appended in
                // parentheses. A repeater uses DevModelRepeater as the base name, giving for
                // example "X (Y)".
                if (devInfo.Length > 9 && IsGuardE3)
                    DevModel = (IsRepeater ? DevModelRepeater : DevModel) + " (" + devInfo[9] + ")";
                DevVersion = GetDevInfoItem(devInfo, "Ver");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw;
            }
            finally
            {
                IsCommandMode = false;
            }
        }

        /// <summary>
        /// <para>After a successful open session command, this function gets record tag status (Enable/Disable) from the device</para>
        /// </summary> 
        /// <returns>Returns 1 if record tag is enabled, 0 otherwise</returns>
        /// <exception cref="InvalidRecordException">Throws a AccessDeniedException/Exception if it could not get the record tag status</exception>
        /// <exception cref="Exception">Throws an Exception otherwise.</exception>
        public string GetRecordTagStatus()
        {
            if (IsRepeater)
                return string.Empty;
            if (!IsGuardE3)
                throw new InvalidRecordException("*** GetRecordTagStatus() error -> this command exists only for GuardE3 ***");
            try
            {
                byte[] data;
                SendCommandAndGetHdlcResult(new byte[] { 0x11 }, out data, true, 1, 5, TimeToNextCommandByMilliSecond, false);
                if (data == null || data.Length != 1)
                    throw ExceptionHelper("GetRecordTagStatus");
                // Returns the single reply byte as decimal text, so a byte of 1 gives "1". Any
                // reply that is not exactly one byte throws and disconnects.
                return data[0].ToString().Trim();
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw;
            }
            finally
            {
                IsCommandMode = false;
            }
        }

        /// <summary>
        /// <para>After a successful open session command, this function sets record tag status on the device (enable/disable).</para>
        /// <para>The status parameter determines the new state (Enable or Disable)</para>
        /// </summary>
        /// <param name="status">New record tag status. 0= Disable, 1 = Enable</param>
        /// <returns>Returns true if status is set successfully, false otherwise</returns>
        /// <exception cref="InvalidRecordException">Throws a InvalidRecordException/Exception if it could not enable record tag</exception>
        /// <exception cref="Exception">Throws an Exception otherwise.</exception>
        public bool SetRecordTagStatus(int status)
        {
            if (IsRepeater)
                return false;
            if (!IsGuardE3)
                throw new InvalidRecordException("*** SetRecordTagStatus() error -> this command exists only for GuardE3 ***");
            try
            {
                byte[] data;
                byte[] cmd = new byte[2];
                cmd[0] = 0x12;
                // The int is cast to a byte without a range check, so values wrap; 257 is sent as
                // 1.
                cmd[1] = (byte)status;
                SendCommandAndGetHdlcResult(cmd, out data, true, 1, 5, TimeToNextCommandByMilliSecond, false);
                if (data == null || data.Length == 0)
                    throw ExceptionHelper("SetRecordTagStatus");
                // The reply must be one byte equal to 0 or 1. The method then returns whether the
                // device now reports the requested status, so asking for 1 and getting 0 returns
                // false rather than throwing.
                if (data.Length != 1 || data[0] != 1 && data[0] != 0)
                    throw new InvalidRecordException("SetRecordTagStatus : Invalid Received Packet");
                return data[0] == (byte)status;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw;
            }
            finally
            {
                IsCommandMode = false;
            }
        }

        /// <summary>
        /// <para>After a successful open session command, this function gets Long Range Status (Enable/Disable) from the device</para>
        /// </summary> 
        /// <returns>Returns 1 if Long Range Status is enabled, 0 otherwise</returns>
        /// <exception cref="InvalidRecordException">Throws a AccessDeniedException/Exception if it could not get the Long Range Status</exception>
        /// <exception cref="Exception">Throws an Exception otherwise.</exception>
        public string GetLongRangeStatus()
        {
            if (IsRepeater)
                return string.Empty;
            if (!IsGuardE3)
                throw new InvalidRecordException("*** GetLongRangeStatus() error -> this command exists only for GuardE3 ***");
            try
            {
                byte[] data;
                // Same pattern as GetRecordTagStatus with opcode 0x17: exactly one reply byte,
                // returned as decimal text.
                SendCommandAndGetHdlcResult(new byte[] { 0x17 }, out data, true, 1, 5, TimeToNextCommandByMilliSecond, false);
                if (data == null || data.Length != 1)
                    throw ExceptionHelper("GetLongRangeStatus");
                return data[0].ToString().Trim();
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw;
            }
            finally
            {
                IsCommandMode = false;
            }
        }

        /// <summary>
        /// Reset reciever using packet from CANDA to send to DOC & DEN(USB or TCP\IP)
        /// </summary>
        /// <returns>Returns true if Reset reciever is set successfully, false otherwise</returns>
        public bool ResetRecieverNoSerial(string comport)
        {
            if (!IsGuardE3)
                throw new InvalidRecordException("*** ResetReciever() error -> this command exists only for GuardE3 ***");
            if (string.IsNullOrEmpty(comport))
                throw new Exception("Serial port is not defined...");
            // Opens its own port at 9600 baud, 8 data bits, no parity and one stop bit with RTS
            // on, writes a fixed frame and returns true once the write completes. No reply is
            // read, and the shared _serialPort is not closed first.
            using (SerialPort mySerialPort = new SerialPort(comport))
            {
                mySerialPort.BaudRate = 9600;
                mySerialPort.Parity = Parity.None;
                mySerialPort.StopBits = StopBits.One;
                mySerialPort.DataBits = 8;
                mySerialPort.Handshake = Handshake.None;
                mySerialPort.RtsEnable = true;
                try
                {
                    mySerialPort.Open();
                    if (!mySerialPort.IsOpen)
                        throw new Exception("Serial port is not opened");
                    byte[] frame = ConvertHexStringToByteArray("8e 14 00 00 02 00 18 02 c5 78 8e");
                    mySerialPort.Write(frame, 0, frame.Length);
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.Log(TraceEventType.Error, ex.Message);
                    throw;
                }

            }
        }

        /// <summary>
        /// Reset reciever using packet from CANDA to new DOC(USB only)
        /// </summary>
        /// <returns>Returns true if Reset reciever is set successfully, false otherwise</returns>
        public bool ResetReciever(string comport)
        {
            // When the device lacks serial-based packets, the no-serial frame is sent first and
            // execution then continues, so the frame below is sent as well.
            if (!HasSerialBasedPacketGaurdE3)
                ResetRecieverNoSerial(comport);
            if (!IsGuardE3)
                throw new InvalidRecordException("*** ResetReciever() error -> this command exists only for GuardE3 ***");
            if (string.IsNullOrEmpty(comport))
                throw new Exception("Serial port is not defined...");

            // The shared port is closed so the temporary port can be opened, and it is reopened in
            // the finally block only if it had been open on entry.
            bool portWasOpened = false;
            if (_serialPort != null && _serialPort.IsOpen)
            {
                portWasOpened = true;
                _serialPort.Close();
            }

            using (SerialPort mySerialPort = new SerialPort(comport))
            {
                SetRecieverPortParams(mySerialPort);
                try
                {
                    mySerialPort.Open();
                    if (!mySerialPort.IsOpen)
                        throw new Exception("Serial port is not opened");
                    // Unlike the no-serial variant, this port is set up by SetRecieverPortParams
                    // and is closed explicitly in the finally block before the shared port is
                    // reopened.
                    byte[] frame = ConvertHexStringToByteArray("8e 7e 7e 7e 7e 28 00 00 02 00 18 02 76 62 8e");
                    mySerialPort.Write(frame, 0, frame.Length);
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.Log(TraceEventType.Error, ex.Message);
                    throw;
                }
                finally
                {
                    if (mySerialPort != null && mySerialPort.IsOpen)
                        mySerialPort.Close();
                    if ( portWasOpened && _serialPort != null)
                        _serialPort.Open();
                }
            }
        }

        public int GetRecieverSerial(string comport)
        {
            if (!IsGuardE3)
                throw new InvalidRecordException("*** GetRecieverSerial() error -> this command exists only for GuardE3 ***");
            // Over TCP the method returns 0 immediately without opening any port.
            if (!IsBasedOnUSB)
                return 0;
            if (string.IsNullOrEmpty(comport))
                throw new Exception("Serial port is not defined...");

            bool portWasOpened = false;
            if (IsBasedOnUSB && _serialPort != null && _serialPort.IsOpen)
            {
                portWasOpened = true;
                _serialPort.Close();
            }

            using (SerialPort mySerialPort = new SerialPort(comport))
            {
                SetRecieverPortParams(mySerialPort);

                List<byte> receivedData = new List<byte>();

                // The handler runs on a serial-port thread, so the list is locked both here and in
                // the polling loop. Read errors are only logged, and the loop then keeps waiting.
                mySerialPort.DataReceived += (sender, args) =>
                {
                    try
                    {
                        int bytesToRead = mySerialPort.BytesToRead;
                        byte[] buffer = new byte[bytesToRead];
                        mySerialPort.Read(buffer, 0, bytesToRead);

                        lock (receivedData)
                        {
                            receivedData.AddRange(buffer);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Log(TraceEventType.Error, $"DataReceived GetRecieverSerial() error: {ex.Message}");
                    }
                };

                try
                {
                    mySerialPort.Open();
                    if (!mySerialPort.IsOpen)
                        throw new Exception("Serial port is not opened");

                    byte[] frame = ConvertHexStringToByteArray("8e 7e 7e 7e 7e 28 00 00 01 00 06 f5 3e 8e");
                    mySerialPort.Write(frame, 0, frame.Length);

                    // Wait up to 5 seconds
                    int timeoutMs = 5000;

                    Stopwatch sw = Stopwatch.StartNew();
                    // Checks the collected bytes every 50 ms for up to 5000 ms. Waiting the full
                    // time without a usable reply ends in a warning and a return of 0.
                    while (sw.ElapsedMilliseconds < timeoutMs)
                    {
                        lock (receivedData)
                        {
                            if (receivedData.Count > 0)
                            {
                                byte[] response = receivedData.ToArray();
                                // A reply shorter than 6 bytes waits for the rest. A longer one
                                // throws, and the catch below swallows that exception, so the
                                // method returns 0.
                                if ( receivedData != null && receivedData.Count == 6)
                                {
                                    // A six-byte reply must pass the packet CRC check. The first
                                    // four bytes are then the serial, and four 0xFF bytes are
                                    // returned as 0.
                                    if (!HdlcPacket.GetPacketCrcIsValid(response))
                                        throw new InvalidDataInRecordException($"GetRecieverSerial() -> invalid packet crc : {Encoding.GetEncoding(1252).GetString(response)}");
                                    byte[] recievedSerialByte = receivedData.Take(4).ToArray();
                                    if (recievedSerialByte.Length == 4)
                                    {
                                        if (recievedSerialByte.All(b => b == 0xFF))
                                        {
                                            return 0;
                                        }
                                        return Hdlc.BytesToInt32(recievedSerialByte);
                                    }
                                } else if (receivedData.Count > 6) throw new InvalidDataInRecordException($"GetRecieverSerial() -> invalid packet : {Encoding.GetEncoding(1252).GetString(response)}");
                            }
                        }
                        Thread.Sleep(50);
                    }

                    Logger.Log(TraceEventType.Warning, $"GetRecieverSerial() -> No response received within timeout.");
                }
                catch (Exception ex)
                {
                    // Errors are logged and not rethrown, so a timeout, a bad CRC, a reply that is
                    // too long or a failure to open the port all end in a return of 0.
                    Logger.Log(TraceEventType.Error, ex.Message);
                }
                finally
                {
                    // Runs on every exit, including the early returns inside the lock, so the
                    // shared port is reopened whenever it was open on entry.
                    if (mySerialPort != null && mySerialPort.IsOpen)
                        mySerialPort.Close();
                    if (portWasOpened && _serialPort != null)
                        _serialPort.Open();
                }
            }
            return 0;
        }

        /// <summary>
        /// Settings shared by ResetReciever and GetRecieverSerial: 9600 baud, 8 data bits, no
        /// parity, one stop bit, no handshake, DTR on and RTS off. ResetRecieverNoSerial sets RTS
        /// on and leaves DTR at its default.
        /// </summary>
        private void SetRecieverPortParams(SerialPort mySerialPort)
        {
            mySerialPort.BaudRate = 9600;
            mySerialPort.Parity = Parity.None;
            mySerialPort.StopBits = StopBits.One;
            mySerialPort.DataBits = 8;
            mySerialPort.DtrEnable = true;
            mySerialPort.Handshake = Handshake.None;
            mySerialPort.RtsEnable = false;
        }

        #endregion
    }
}
