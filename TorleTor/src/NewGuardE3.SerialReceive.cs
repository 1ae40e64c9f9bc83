/*
 * Collects bytes that arrive from a device over a serial port, an internal receive buffer or a TCP
 * socket. Bytes go into the shared array _recievedBytesStorage, are split into HDLC frames bounded
 * by 0x7E, and pass a CRC check. Valid frames go either to command-response handling or to
 * online-dump handling, and _responseReceivedEvent is signaled after each one. The serial event
 * handlers choose a path from IsGuardE3 and HasSerialBasedPacketGaurdE3, and each processing
 * method can hand off to a simpler one: ProcessRecievedRawData to ProcessSerialData, and that to
 * ProcessSerialDataNoSerial. On the TCP side, SendAndReceiveTcp resets the event and queue, writes
 * with WriteNetwork, then polls the socket, while ReceiveNetwork waits on
 * _responseReceivedTcpEvent and reads snapshots of _receiveQueue taken under _recvLock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

namespace TorleTor
{
    public partial class NewGuardE3 : Device
    {
        /// <summary>
        /// Serial event handler for the E2 path. It waits briefly so more of a burst can arrive,
        /// then reads everything the port holds, appends it to storage and runs
        /// ProcessRecievedDataE2 while holding _recieveDataListLock.
        /// </summary>
        private void SerialPortOnDataReceivedE2NoSerial(object sender, System.IO.Ports.SerialDataReceivedEventArgs serialDataReceivedEventArgs)
        {
            try
            {
                
                // The flag is raised before the 50 ms pause, so it is already true while this
                // handler is waiting for the rest of the burst.
                _recievebyteFlag = true;
                // The pause runs on the event thread and outside the lock, so the driver buffer
                // can fill and a single Read below picks up more of the packet.
                Thread.Sleep(50);
                lock (_recieveDataListLock)
                {
                    // A null storage becomes an empty array so that the Length read and the Resize
                    // below work.
                    if (_recievedBytesStorage == null)
                        _recievedBytesStorage = new byte[0];
                    // BytesToRead is sampled once; bytes that arrive after this point stay in the
                    // driver buffer for a later event.
                    var bytes = new byte[_serialPort.BytesToRead];
                    _serialPort.Read(bytes, 0, bytes.Length);                   
                    Logger.Log(TraceEventType.Verbose, "Byte Recieved");
                    Logger.Log(TraceEventType.Verbose, CreatePacketLogString(bytes));
                    // Grows the storage and appends the new bytes at its end. Example: 10 stored
                    // bytes plus 6 new ones give a 16-byte array, with the new bytes at indices 10
                    // to 15.
                    var currentLength = _recievedBytesStorage.Length;
                    Array.Resize(ref _recievedBytesStorage, currentLength + bytes.Length);
                    Array.Copy(bytes, 0, _recievedBytesStorage, currentLength, bytes.Length);
                    // Parsing runs inside the lock, so no other handler can change the storage
                    // while it is being parsed.
                    ProcessRecievedDataE2();                  
                }
            }
            catch (Exception exception)
            {
                // Errors are only logged and not rethrown, so whatever was already appended stays
                // in storage.
                Logger.Log(TraceEventType.Error, "Exception Generated in SerialConnection class, Read method" + Environment.NewLine + exception.Message);
            }
        }

        /// <summary>
        /// Serial event handler that dispatches the read. Only a GuardE3 device that uses
        /// serial-based packets gets the locked raw-data path; every other device goes to
        /// SerialPortOnDataReceivedNoSerial.
        /// </summary>
        private void SerialPortOnDataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs serialDataReceivedEventArgs)
        {
            // The condition reduces to "not GuardE3, or GuardE3 without serial-based packets", so
            // the else branch is reached only when both flags hold.
            if (IsGuardE3 && !HasSerialBasedPacketGaurdE3 || (!IsGuardE3))
                SerialPortOnDataReceivedNoSerial(sender, serialDataReceivedEventArgs);
            else
            {
                try
                {
                    try
                    {
                        if (IsGuardE3)
                        {
                            // If another handler keeps the lock longer than LockTimeout, this
                            // event is skipped without reading, and the unread bytes are left for
                            // a later event.
                            if (Monitor.TryEnter(_recieveDataListLock, LockTimeout))
                            {
                                try
                                {

                                    // The asterisk line and the numbered start and end markers
                                    // bracket one locked processing pass in the log.
                                    Log("******************************************");
                                    Log("1-Start_SerialPortOnDataReceived");
                                    ProcessRecievedRawData();
                                    Log("1-End_SerialPortOnDataReceived");
                                }
                                finally
                                {
                                    // Releasing the lock in finally keeps it from being held after
                                    // a throw, even though ProcessRecievedRawData catches its own
                                    // exceptions.
                                    Monitor.Exit(_recieveDataListLock);
                                }
                            }
                        }
                        else
                        {
                            _recievebyteFlag = true;
                            Thread.Sleep(50);
                            lock (_recieveDataListLock)
                            {
                                try
                                {
                                    if (_recievedBytesStorage == null)
                                        _recievedBytesStorage = new byte[0];
                                    var bytes = new byte[_serialPort.BytesToRead];
                                    _serialPort.Read(bytes, 0, bytes.Length);

                                    Logger.Log(TraceEventType.Verbose, "Byte Recieved");
                                    Logger.Log(TraceEventType.Verbose, CreatePacketLogString(bytes));
                                    var currentLength = _recievedBytesStorage.Length;
                                    Array.Resize(ref _recievedBytesStorage, currentLength + bytes.Length);
                                    Array.Copy(bytes, 0, _recievedBytesStorage, currentLength, bytes.Length);
                                    ProcessRecievedData();

                                    if (_recievedBytesStorage?.Length > 0)
                                        _responseReceivedEvent?.Set();
                                }
                                catch (Exception e)
                                {
                                    throw new Exception(e.Message);
                                }
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        // HandleException discards storage that looks like noise and logs the
                        // message; the exception does not leave the event handler.
                        HandleException(exception);
                    }
                }
                finally
                {
                }
            }
        }

        // metode that filter packet after recieved packet and then use this filter bytes
        private static byte[] FilterPacket(byte[] packet)
        {
            // Input that is null or shorter than 2 bytes gives null, the same result the caller
            // gets when nothing useful is left after filtering.
            if (packet == null || packet.Length < 2) return null;

            // Bytes from this set are dropped only when they stand next to another member of the
            // set; a single member between ordinary bytes is kept.
            var escapeBytes = new HashSet<byte>
            {
                0x1E,
                0x2E,
                0x3E,
                0x4E,
                0x5E,
                0x6E,
                0x8E,
                0x9E
            };

            var filtered = new List<byte>();

            // Neighbours are checked in the original packet, not in the filtered list, so a run of
            // any length is removed whole. Example: 7E 1E 2E 05 7E drops both 1E and 2E and gives
            // 7E 05 7E, while 7E 1E 05 keeps 1E.
            for (int i = 0; i < packet.Length; i++)
            {
                // if current token is in escapeBytes
                // and, previous bytes is in escapeBytes or next bytes is in escapeBytes
                // remove current token
                if (escapeBytes.Contains(packet[i]) && ((i > 0 && escapeBytes.Contains(packet[i - 1])) || (i < packet.Length - 1 && escapeBytes.Contains(packet[i + 1]))))
                {
                    //skip this current byte, including removing it
                }
                else
                {
                    filtered.Add(packet[i]);
                }
            }

            // if all token is 7Eh remove all
            if (filtered.All(b=>b==0x7E))
            {
                return null;
            }

            return filtered?.ToArray();
        }


        /// <summary>
        /// Pulls new bytes from the USB serial port or from RecvBuffer, appends them to storage,
        /// splits the storage into 0x7E-bounded frames and sends every frame with a valid CRC to
        /// command or online-dump processing.
        /// </summary>
        private void ProcessSerialDataNoSerial()
        {
            try
            {
                // Leftover storage is thrown away before new bytes are appended when it is null,
                // starts with 0, or holds 1 to 5 bytes starting with 0x7E. Example: a leftover 7E
                // 01 02 is cleared, but a 7-byte 7E fragment is kept and extended.
                if (_recievedBytesStorage == null || (_recievedBytesStorage.Length != 0 && _recievedBytesStorage[0] == 0) || (_recievedBytesStorage.Length != 0 && _recievedBytesStorage.Length <= 5 && (_recievedBytesStorage[0] == 0x7E)))
                {
                    _recievedBytesStorage = new byte[0];
                }

                // Without USB the whole of RecvBuffer is taken as the new data, and it is copied
                // in full below.
                var length = IsBasedOnUSB ? _serialPort.BytesToRead : RecvBuffer.Length;
                if (length > 0)
                {
                    var received = new byte[length];
                    if (IsBasedOnUSB)
                        _serialPort.Read(received, 0, received.Length);
                    else
                    
                        Buffer.BlockCopy(RecvBuffer, 0, received, 0, RecvBuffer.Length);

                    Logger.Log(TraceEventType.Verbose, "Byte Recieved: " + CreatePacketLogString(received));
                    AppendToStorage(received);

                    // SplitBytes returning null ends the call, and the appended bytes stay in
                    // storage for the next read to complete.
                    var frames = SplitBytes(_recievedBytesStorage, 0x7E);
                    if (frames == null)
                    {
                        Log("1_1_ProcessSerialData");
                        return;
                    }

                    foreach (var item in frames)
                    {
                        // The frame is converted with HdlcToBytes before the CRC check; a frame
                        // with a bad CRC is skipped and storage is not changed for it.
                        var packetBytes = HdlcPacket.HdlcToBytes(item, 0, item.Length);

                        if (!HdlcPacket.GetPacketCrcIsValid(packetBytes))
                        {
                            Log("1_2_ProcessSerialData");
                            continue;
                        }
                        // Writes the valid frame over the start of storage and leaves any bytes
                        // after it in place, so RemoveNoises scans from index 0 starting with this
                        // frame.
                        Buffer.BlockCopy(item, 0, _recievedBytesStorage, 0, item.Length);

                        // Get Source Address in Guard dump 

                        if (IsOnlineDumping)
                        {
                            if (_recievedBytesStorage != null && _recievedBytesStorage.Length > 3)
                            {
                                // In online dumping, byte 1 becomes the source address only when
                                // it is non-zero and bytes 2 and 3 are both zero. Example: 7E 05
                                // 00 00 sets _sourceAddress to 5.
                                var potentialSourceAddress = (int)_recievedBytesStorage[1];

                                if (potentialSourceAddress > 0 && _recievedBytesStorage[2] == 0 && _recievedBytesStorage[3] == 0)
                                    _sourceAddress = potentialSourceAddress;
                            }
                        }


                        // Set once for each valid frame, before the frame is handled.
                        _isReadyToGetResult = true;
                        // RemoveNoises always reports true while online dumping; in other modes it
                        // is true only when it isolated a frame in command mode.
                        var status = RemoveNoises();

                        // Online dumping in command mode handles the frame only when status is
                        // true. Online dumping outside command mode always passes the raw frame to
                        // ProcessRecievedOnlineData and clears the empty-record flag. All other
                        // modes depend on status. The event is set after each handled frame, so a
                        // waiter can wake on the first one.
                        if (IsOnlineDumping)
                        {
                            if (IsCommandMode)
                            {
                                if (status)
                                {
                                    Log("2-Start-ProcessRecievedData");
                                    ProcessRecievedData();
                                    _responseReceivedEvent?.Set();
                                    Log("2-End-ProcessRecievedData");
                                }

                            }
                            else
                            {
                                _lastGetRecordIsEmptyStatus = false;
                                Log("3-Start-ProcessRecievedOnlineData");
                                ProcessRecievedOnlineData(item);
                                _responseReceivedEvent?.Set();
                                Log("3-End-ProcessRecievedOnlineData");
                            }
                        }
                        else
                        {
                            if (status)
                            {
                                ProcessRecievedData();
                                _responseReceivedEvent?.Set();
                            }
                        }
                      
                    }
                }               
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, so a failure part way through leaves
                // storage as it was at that moment.
                Logger.Log(System.Diagnostics.TraceEventType.Error, "ProcessSerialData()->" + Environment.NewLine + ex.Message);
            }
        }

        /// <summary>
        /// Same frame pipeline as ProcessSerialDataNoSerial, but it always reads from _serialPort.
        /// A GuardE3 without serial-based packets is handed off to the NoSerial variant first.
        /// </summary>
        private void ProcessSerialData()
        {
            try
            {
                if (IsGuardE3 && !HasSerialBasedPacketGaurdE3)
                {
                    ProcessSerialDataNoSerial();
                    return;
                }

                // Same noise rule as in ProcessSerialDataNoSerial: null storage, storage starting
                // with 0, or a short fragment starting with 0x7E is dropped before new data comes
                // in.
                if (_recievedBytesStorage == null || (_recievedBytesStorage.Length != 0 && _recievedBytesStorage[0] == 0) || (_recievedBytesStorage.Length != 0 && _recievedBytesStorage.Length <= 5 && (_recievedBytesStorage[0] == 0x7E)))
                {
                    _recievedBytesStorage = new byte[0];
                }

                // This path reads only from the serial port and never looks at RecvBuffer.
                var length = _serialPort.BytesToRead;
                if (length > 0)
                {
                    var bytes = new byte[length];
                    _serialPort.Read(bytes, 0, bytes.Length);

                    Logger.Log(TraceEventType.Verbose, "Byte Recieved: " + CreatePacketLogString(bytes));
                    AppendToStorage(bytes);

                    var frames = SplitBytes(_recievedBytesStorage, 0x7E);
                    if (frames == null)
                    {
                        Log("1_1_ProcessSerialData");
                        return;
                    }

                    foreach (var item in frames)
                    {
                        var packetBytes = HdlcPacket.HdlcToBytes(item, 0, item.Length);

                        if (!HdlcPacket.GetPacketCrcIsValid(packetBytes))
                        {
                            Log("1_2_ProcessSerialData");
                            continue;
                        }
                        // As in the NoSerial variant, the valid frame overwrites the start of
                        // storage so the address check and RemoveNoises see it at index 0.
                        Buffer.BlockCopy(item, 0, _recievedBytesStorage, 0, item.Length);

                        // Get Source Address in Guard dump 

                        if (IsOnlineDumping)
                        {
                            if (_recievedBytesStorage != null && _recievedBytesStorage.Length > 3)
                            {
                                // Byte 1 is used as is, without undoing byte stuffing; the
                                // raw-data path uses GetSourceAddress for that.
                                var potentialSourceAddress = (int)_recievedBytesStorage[1];

                                if (potentialSourceAddress > 0 && _recievedBytesStorage[2] == 0 && _recievedBytesStorage[3] == 0)
                                    _sourceAddress = potentialSourceAddress;
                            }
                        }

                        _isReadyToGetResult = true;
                        var status = RemoveNoises();

                        if (IsOnlineDumping)
                        {
                            if (IsCommandMode)
                            {
                                if (status)
                                {
                                    Log("2-Start-ProcessRecievedData");
                                    ProcessRecievedData();
                                    _responseReceivedEvent?.Set();
                                    Log("2-End-ProcessRecievedData");
                                }

                            }
                            else
                            {
                                _lastGetRecordIsEmptyStatus = false;
                                Log("3-Start-ProcessRecievedOnlineData");
                                ProcessRecievedOnlineData(item);
                                _responseReceivedEvent?.Set();
                                Log("3-End-ProcessRecievedOnlineData");
                            }
                        }
                        else
                        {
                            if (status)
                            {
                                ProcessRecievedData();
                                _responseReceivedEvent?.Set();
                            }
                        }
                     
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(System.Diagnostics.TraceEventType.Error, "ProcessSerialData()->" + Environment.NewLine + ex.Message);
            }
        }

        // متد پردازش داده های بسته بندی شده
        private void ProcessRecievedRawData()
        {
            // Exceptions anywhere in the read, filter or dispatch steps are logged at the end and
            // not rethrown.
            try
            {
                // Without serial-based packets the work goes to ProcessSerialData, which may in
                // turn go to ProcessSerialDataNoSerial.
                if (!HasSerialBasedPacketGaurdE3)
                {
                    ProcessSerialData();
                    return;
                }
                // Without USB, storage is always reset, so each RecvBuffer content is parsed as a
                // fresh whole. Over USB the usual noise rule applies, and partial frames carry
                // over between reads.
                if (!IsBasedOnUSB || _recievedBytesStorage == null || (_recievedBytesStorage.Length != 0 && _recievedBytesStorage[0] == 0) || (_recievedBytesStorage.Length != 0 && _recievedBytesStorage.Length <= 5 && (_recievedBytesStorage[0] == 0x7E)))
                {
                    _recievedBytesStorage = new byte[0];
                }
                // A null RecvBuffer gives length 0, so the call does nothing.
                var length = IsBasedOnUSB ? _serialPort.BytesToRead : RecvBuffer?.Length??0;
                if (length > 0)
                {
                    var receivedData = new byte[length];
                    if (IsBasedOnUSB)
                        _serialPort.Read(receivedData, 0, receivedData.Length);
                    else
                        Array.Copy(RecvBuffer, 0, receivedData, 0, length);

                    Logger.Log(TraceEventType.Verbose, $"Byte Recieved: {CreatePacketLogString(receivedData)}");
                    AppendToStorage(receivedData);

                    // finding RepeaterId from ControlByte
                    if (receivedData != null && receivedData.Length > 4 && receivedData[0] == 0x7E && receivedData[receivedData.Length - 1] == 0x7E)
                    {
                        // The control byte is at index 3, or at index 4 when byte 1 is a stuffed
                        // pair 7D 5E or 7D 5D that takes one extra byte. Example: 7E 7D 5E 10 C9
                        // gives C9.
                        HdlcPacket.ControlByte = (receivedData[1] == 0x7D && (receivedData[2] == 0x5E || receivedData[2] == 0x5D)) ? receivedData[4] : receivedData[3];
                        // RepeaterId takes the control byte when it is at least 0xC9 and 0
                        // otherwise. Example: C9 gives C9, and 10 gives 0.
                        HdlcPacket.RepeaterId = (HdlcPacket.ControlByte >= 0xC9) ? HdlcPacket.ControlByte : (byte)0;

                        // The two bytes before the closing flag are the CRC. When the third byte
                        // from the end is 7D, the last CRC byte was stuffed, so the high byte is
                        // restored and the low byte is read one position earlier. Example: 34 7D
                        // 5E 7E gives low 34 and high 7E, and 34 12 7E gives low 34 and high 12. A
                        // 7D followed by any other byte leaves both fields unchanged.
                        if (receivedData[receivedData.Length - 3] == 0x7D)
                        {
                            if (receivedData[receivedData.Length - 2] == 0x5D)
                            {
                                HdlcPacket.LowByteOnlineWholeDumpingCRC = receivedData[receivedData.Length - 4];
                                HdlcPacket.HighByteOnlineWholeDumpingCRC = 0x7D;
                            }
                            else if (receivedData[receivedData.Length - 2] == 0x5E)
                            {
                                HdlcPacket.LowByteOnlineWholeDumpingCRC = receivedData[receivedData.Length - 4];
                                HdlcPacket.HighByteOnlineWholeDumpingCRC = 0x7E;
                            }
                        }
                        else
                        {
                            HdlcPacket.LowByteOnlineWholeDumpingCRC = receivedData[receivedData.Length - 3];
                            HdlcPacket.HighByteOnlineWholeDumpingCRC = receivedData[receivedData.Length - 2];
                        }
                    }

                    //   ذخیره بایتهای دریافتی قبل از فیلتر
                    var cleanedData = FilterPacket(_recievedBytesStorage);
                    // اگر همه بایت‌ها حذف شدند → از این read رده­گذری می‌شود
                    if (cleanedData == null || cleanedData.Length == 0) return;


                    // From here on, storage holds the filtered copy, so its length can be shorter
                    // than before.
                    _recievedBytesStorage = new byte[cleanedData.Length];
                    Array.Copy(cleanedData, _recievedBytesStorage, cleanedData.Length);

                    var frames = SplitBytes(_recievedBytesStorage, 0x7E);
                    // When no frames are found, the CRC bytes captured above are reset to 0.
                    if (frames == null || frames.Count == 0)
                    {
                        HdlcPacket.LowByteOnlineWholeDumpingCRC = 0;
                        HdlcPacket.HighByteOnlineWholeDumpingCRC = 0;
                        Log("1_1_ProcessSerialData");
                        return;
                    }

                    foreach (var item in frames)
                    {
                        var packetBytes = HdlcPacket.HdlcToBytes(item, 0, item.Length);

                        if (!HdlcPacket.GetPacketCrcIsValid(packetBytes))
                        {
                            Log("1_2_ProcessSerialData");
                            continue;
                        }
                        Buffer.BlockCopy(item, 0, _recievedBytesStorage, 0, item.Length);

                        // Get Source Address in Guard dump 

                        if (IsOnlineDumping)
                        {
                            if (_recievedBytesStorage != null && _recievedBytesStorage.Length > 3)
                            {
                                // GetSourceAddress undoes the stuffing of the address byte, so a
                                // source of 7E or 7D is read correctly.
                                var potentialSourceAddress = GetSourceAddress(_recievedBytesStorage);
                                if (potentialSourceAddress > 0)
                                {
                                    // When the address was stuffed into two bytes, the repeater id
                                    // sits one byte later. Example: 7E 05 00 C9 gives address 5
                                    // and repeater C9 from index 3.
                                    _repeaterId = (potentialSourceAddress == 0x7E || potentialSourceAddress == 0x7D) ? _recievedBytesStorage[4] : _recievedBytesStorage[3];
                                    _packetGuardId = potentialSourceAddress;
                                    // _packetGuardId is recorded for every non-zero address, but
                                    // _sourceAddress changes only when the address equals _guardId
                                    // and byte 2 or byte 3 is zero.
                                    if ((_recievedBytesStorage[2] == 0 || _recievedBytesStorage[3] == 0) && potentialSourceAddress == _guardId)
                                    {
                                        _sourceAddress = potentialSourceAddress;
                                    }
                                }
                            }
                        }

                        _isReadyToGetResult = true;
                        var status = RemoveNoises();

                        if (IsOnlineDumping)
                        {
                            if (IsCommandMode)
                            {
                                if (status)
                                {
                                    Log("2-Start-ProcessRecievedData");
                                    ProcessRecievedData();
                                    _responseReceivedEvent?.Set();
                                    Log("2-End-ProcessRecievedData");
                                }

                            }
                            else
                            {
                                _lastGetRecordIsEmptyStatus = false;
                                Log("3-Start-ProcessRecievedOnlineData");
                                ProcessRecievedOnlineData(item);
                                _responseReceivedEvent?.Set();
                                Log("3-End-ProcessRecievedOnlineData");
                            }
                        }
                        else
                        {
                            if (status)
                            {
                                ProcessRecievedData();
                                _responseReceivedEvent?.Set();
                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, "ProcessSerialData()->" + Environment.NewLine + ex.Message);
            }
        }

        private byte GetSourceAddress(byte[] recievedBytesStorage)
        {
            // The array must not be null. With fewer than 3 bytes the result is 0, which callers
            // treat as "no address".
            if (recievedBytesStorage.Length < 3) return (byte)0;

            // Undoes HDLC byte stuffing for the address at index 1. Example: 7E 7D 5E gives 7E, 7E
            // 7D 5D gives 7D, and 7E 12 gives 12.
            if (recievedBytesStorage[1] == 0x7D && recievedBytesStorage[2] == 0x5E) return (byte)0x7E;//(126);
            if (recievedBytesStorage[1] == 0x7D && recievedBytesStorage[2] == 0x5D) return (byte)0x7D;//(125);

            return recievedBytesStorage[1];
        }

        /// <summary>
        /// Appends bytes to the shared storage. When storage is null, the passed array itself
        /// becomes the storage and is not copied, so later changes to storage also change the
        /// caller's array.
        /// </summary>
        private void AppendToStorage(byte[] recievedBytes)
        {
            try
            {
                if (_recievedBytesStorage == null)
                {
                    _recievedBytesStorage = recievedBytes;
                }
                else
                {
                    // Example: 4 stored bytes and 3 received give a 7-byte storage, with the new
                    // bytes at indices 4 to 6. Errors are logged and not rethrown.
                    var currentLen = _recievedBytesStorage.Length;
                    // افزایش ظرفیت امن
                    Array.Resize(ref _recievedBytesStorage, currentLen + recievedBytes.Length);

                    // کپی امن
                    Buffer.BlockCopy(recievedBytes, 0, _recievedBytesStorage, currentLen, recievedBytes.Length);
                }
            }
            catch (Exception exception)
            {
                Logger.Log(TraceEventType.Error, "AppendToStorage()->" + Environment.NewLine + exception.Message);
            }
        }

        /// <summary>
        /// Loads storage from a hex text file next to the entry assembly: Packet.bin while online
        /// dumping, PacketC.bin otherwise. ParseHexData turns the text into bytes, and when the
        /// file does not exist storage is left unchanged.
        /// </summary>
        private void ManageFiles()
        {
            var path = System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            var packetFileName = path + "\\Packet.bin";
            var packetCFileName = path + "\\PacketC.bin";

            if (IsOnlineDumping)
            {
                if (System.IO.File.Exists(packetFileName))
                {
                    var hexString = System.IO.File.ReadAllText(packetFileName); //در این فایل بسته های دانلود آنلاین هست
                    _recievedBytesStorage = ParseHexData(hexString);
                }
            }
            else
            {
                if (System.IO.File.Exists(packetCFileName))
                {
                    var hexString = System.IO.File.ReadAllText(packetCFileName); //در این فایل بسته کامند هست
                    _recievedBytesStorage = ParseHexData(hexString);
                }
            }
        }

        /// <summary>
        /// Applies the noise rule used by the processing methods but sets storage to null instead
        /// of an empty array; every reader above turns null back into an empty array before using
        /// it.
        /// </summary>
        private void HandleException(Exception e)
        {
            if (_recievedBytesStorage == null || (_recievedBytesStorage.Length != 0 && _recievedBytesStorage[0] == 0) || (_recievedBytesStorage.Length != 0 && _recievedBytesStorage.Length <= 5 && (_recievedBytesStorage[0] == 0x7E)))
            {
                _recievedBytesStorage = null;
            }
            // Only the exception message is logged, not the stack trace.
            Logger.Log(TraceEventType.Error, "Exception Generated in SerialConnection class, Read method" + Environment.NewLine + e.Message);
        }

        /// <summary>
        /// Outside online dumping, cuts the first 0x7E-bounded frame out of storage. In command
        /// mode it keeps only that frame, zero-padded at the front of storage, and returns true;
        /// otherwise it zeroes storage and returns false. Online dumping returns true without
        /// touching storage.
        /// </summary>
        private bool RemoveNoises()
        {
            if (IsOnlineDumping)
                return true;

            try
            {
                var list = new List<int>();
                for (var i = 0; i < _recievedBytesStorage.Length; i++)
                {
                    if (_recievedBytesStorage[i] == 0x7E)
                    {
                        // A 0x7E at index 0 counts as an opening flag only when storage is longer
                        // than 3 bytes, so a bare 7E 01 7E cannot form a frame from its leading
                        // flag.
                        if (i == 0)
                        {
                            if (_recievedBytesStorage.Length > 3)
                            {
                                list.Add(i);
                            }
                        }
                        else
                        {
                            list.Add(i);
                        }
                    }
                }
                if (list.Count > 1)
                {
                    // The frame runs from the first flag to the second, both included. Example: 7E
                    // 01 02 03 7E 00 gives positions 0 and 4, length 5, and the frame 7E 01 02 03
                    // 7E.
                    var frameStart = list[0];
                    var frameEnd = list[1];
                    var frameLength = frameEnd - frameStart + 1;
                    var bytes = new byte[frameLength];
                    Buffer.BlockCopy(_recievedBytesStorage, frameStart, bytes, 0, frameLength);

                    if (IsCommandMode && bytes.Length > 3)
                    {
                        // Storage keeps its length: it is zeroed and the frame is copied back to
                        // index 0, so every byte after the frame reads as 0.
                        Array.Clear(_recievedBytesStorage, 0, _recievedBytesStorage.Length);
                        Buffer.BlockCopy(bytes, 0, _recievedBytesStorage, 0, bytes.Length);
                        return true;
                    }

                }

                // When no frame was isolated, the contents are zeroed but the length is kept, so
                // the next noise check sees a leading 0 and resets storage.
                Array.Clear(_recievedBytesStorage, 0, _recievedBytesStorage.Length);

            }
            catch (Exception)
            {
            }

            // Exceptions, such as a null storage, are swallowed here and reported as false.
            return false;
        }

        private byte[] GetFirstRecievedPacket(bool isFordump = false)
        {
            // Returns null for an empty list. With isFordump true the head packet is left in
            // place, so the call only peeks.
            if (_recieveDataList.Count == 0) return null;

            var result = _recieveDataList[0];
            lock (_recieveDataListLock)
            {
                if (!isFordump)
                    _recieveDataList.RemoveAt(0);
            }
            return result;
        }

        /// <summary>
        /// Finds the first queued packet whose bytes starting at startIndex equal compareArray,
        /// removes it and returns it. Example: startIndex 2 with 10 20 matches 7E 01 10 20 and so
        /// on. Returns null when nothing matches or when the lock is not obtained within
        /// LockTimeout.
        /// </summary>
        private byte[] GetSpecificRecievedPacket(int startIndex, byte[] compareArray)
        {
            byte[] result = null;
            if (Monitor.TryEnter(_recieveDataListLock, LockTimeout))
            {
                try
                {
                    foreach (var recieved in _recieveDataList)
                    {
                        var bytes = new byte[compareArray.Length];
                        // A packet shorter than startIndex plus compareArray.Length makes
                        // Array.Copy throw; the exception leaves the method after finally releases
                        // the lock.
                        Array.Copy(recieved, startIndex, bytes, 0, bytes.Length);
                        var matches = true;
                        for (var i = 0; i < bytes.Length; i++)
                        {
                            if (compareArray[i] == bytes[i]) continue;

                            matches = false;
                            break;
                        }
                        if (!matches) continue;

                        result = recieved;
                        // Removing while the foreach is running is followed straight away by
                        // break, so the list is not enumerated again after it changes.
                        _recieveDataList.Remove(recieved);
                        break;
                    }
                }
                finally
                {
                    Monitor.Exit(_recieveDataListLock);
                }
            }

            return result;
        }

        /// <summary>
        /// Empties storage and the packet list under the lock, then clears the transport. For USB
        /// it discards the driver's input and output buffers three times, 20 ms apart, so bytes
        /// that arrive during the pauses are dropped as well; otherwise it calls
        /// ClearRecieveBuffer.
        /// </summary>
        private void FlushSerialPort()
        {
            try
            {
                lock (_recieveDataListLock)
                {
                    _recievedBytesStorage = new byte[0];
                    _recieveDataList.Clear();
                }
            }
            catch (Exception e)
            {
                Logger.Log(TraceEventType.Error, e.Message);
            }
            finally
            {
                if (IsBasedOnUSB)
                {
                    for (int i = 0; i < 3; i++)
                    {
                        // The open check runs on every pass, so a port that closes part way
                        // through is not touched again.
                        if (_serialPort != null && _serialPort.IsOpen)
                        {
                            _serialPort.DiscardInBuffer();
                            _serialPort.DiscardOutBuffer();
                            _serialPort.BaseStream.Flush();
                            Thread.Sleep(20);
                        }
                    }
                }
                else
                    ClearRecieveBuffer();
            }
        }

        /// <summary>
        /// Waits for a complete TCP response in _receiveQueue. The timeout has a floor of 800 ms,
        /// so a request for 300 ms waits up to 800 ms. On timeout it returns false, but response
        /// holds the last partial snapshot. The queue itself is never cleared here.
        /// </summary>
        private bool ReceiveNetwork(int timeoutMs, out byte[] response)
        {
            response = new byte[0];
            timeoutMs = System.Math.Max(timeoutMs, 800);

            // Gives up at once with an empty response when the device is not ready or the socket
            // is missing or disconnected.
            if (!_readyToWork || _clientSocket == null || !_clientSocket.Connected)
            {
                Logger.Log(TraceEventType.Warning, "ReceiveNetwork: device not ready or disconnected.");
                return false;
            }

            try
            {
                var sw = Stopwatch.StartNew();
                byte[] last = new byte[0];

                // Clearing _continue from elsewhere ends the wait early, and the result then
                // counts as a timeout.
                while (sw.ElapsedMilliseconds < timeoutMs && _continue)
                {
                    var remaining = (int)(timeoutMs - sw.ElapsedMilliseconds);
                    if (remaining <= 0) break;

                    // Each wait lasts at most 200 ms, so the queue is checked at least that often
                    // even without a signal. A null event counts as not signaled.
                    var signaled = _responseReceivedTcpEvent?.WaitOne(System.Math.Min(remaining, 200)) ?? false;
                    Logger.Log(TraceEventType.Verbose, $"ReceiveNetwork: WaitOne({System.Math.Min(remaining, 200)}) -> {(signaled ? "signaled" : "timeout")}, elapsed={sw.ElapsedMilliseconds}ms");

                    byte[] snapshot;
                    lock (_recvLock)
                    {
                        // The copy is taken under _recvLock so the receiving side can keep adding
                        // to the queue while this loop examines a stable array.
                        snapshot = _receiveQueue.ToArray();
                    }

                    if (snapshot.Length > 0)
                    {
                        last = snapshot;
                        // IsPacketComplete decides when the bytes gathered so far make up a whole
                        // response.
                        if (IsPacketComplete(snapshot))
                        {
                            response = snapshot;
                            Logger.Log(TraceEventType.Information, $"ReceiveNetwork: got complete response ({snapshot.Length} bytes) after {sw.ElapsedMilliseconds}ms.");
                            return true;
                        }
                        else
                        {
                            Logger.Log(TraceEventType.Verbose, $"ReceiveNetwork: partial data ({snapshot.Length} bytes) — waiting for completion.");
                        }
                    }

                    // The 10 ms sleep after an unsignaled wait keeps the loop from spinning when
                    // the event is missing.
                    if (!signaled)
                        System.Threading.Thread.Sleep(10);
                }

                Logger.Log(TraceEventType.Warning, $"ReceiveNetwork: TIMEOUT after {sw.ElapsedMilliseconds}ms (lastData={last.Length} bytes).");

                if (last.Length > 0)
                    response = last;

                return false;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, "ReceiveNetwork Exception: " + ex.Message);
                response = new byte[0];
                return false;
            }
        }

        /// <summary>
        /// Sends bytes over the TCP socket. It returns silently for a null or empty buffer or a
        /// disconnected socket, uses one Send when count is at most MaxPacketSize, and otherwise
        /// sends chunks with 5 ms pauses. Example: with a limit of 512, sending 1200 bytes takes
        /// sends of 512, 512 and 176.
        /// </summary>
        private void WriteNetwork(byte[] buffer, int offset, int count)
        {
            try
            {
                if (buffer == null || buffer.Length == 0 || _clientSocket == null || !_clientSocket.Connected)
                    return;

                Logger.Log(TraceEventType.Verbose, "Write on Network");
                try
                {
                    // A failure while building the log string is ignored so that it cannot stop
                    // the send.
                    Logger.Log(TraceEventType.Verbose, CreatePacketLogString(buffer));
                }
                catch { /* ignore log failures */ }

                // اگر بافر کوچکتر از حد مجاز است، فقط یکبار ارسال کن
                if (count <= MaxPacketSize)
                {
                    var sent = _clientSocket.Send(buffer, offset, count, SocketFlags.None);
                    // A single send that moves fewer bytes than requested is only logged; the rest
                    // is not sent again on this path.
                    if (sent != count)
                    {
                        Logger.Log(TraceEventType.Warning, $"WriteNetwork: sent {sent}/{count} bytes (single send).");
                    }
                }
                else
                {
                    int totalSent = 0;
                    while (totalSent < count)
                    {
                        int chunkSize = System.Math.Min(MaxPacketSize, count - totalSent);
                        int sent = _clientSocket.Send(buffer, offset + totalSent, chunkSize, SocketFlags.None);

                        // A send of 0 or fewer bytes ends the loop, and the shortfall is logged
                        // after it.
                        if (sent <= 0)
                        {
                            Logger.Log(TraceEventType.Warning, $"WriteNetwork: Socket send returned 0, connection might be lost.");
                            break;
                        }

                        if (sent != chunkSize)
                        {
                            Logger.Log(TraceEventType.Warning, $"WriteNetwork: sent {sent}/{chunkSize} bytes in chunk.");
                        }

                        // The position advances by the bytes actually sent, so the unsent part of
                        // a short chunk goes out at the start of the next chunk.
                        totalSent += sent;

                        // تاخیر کوتاه بین چانک‌ها
                        if (totalSent < count)
                            System.Threading.Thread.Sleep(5);
                    }

                    if (totalSent < count)
                    {
                        Logger.Log(TraceEventType.Warning, $"WriteNetwork: Incomplete send. Total {totalSent}/{count} bytes sent.");
                    }
                }
            }
            catch (SocketException sex)
            {
                // A socket error resets the connection with Disconnect(true) before being
                // rethrown; other exceptions are rethrown without disconnecting.
                Logger.Log(TraceEventType.Error, "SocketException in WriteNetwork: " + Environment.NewLine + sex.Message);
                Disconnect(true); // <--- Reset لازم
                throw;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, "Exception in WriteNetwork: " + Environment.NewLine + ex.Message + Environment.NewLine + ex?.ToString());
                throw;
            }
        }

        /// <summary>
        /// Writes to the serial port only for USB devices; for other devices it returns without
        /// writing anything. Null or empty buffers are ignored.
        /// </summary>
        private void WriteNoSerial(byte[] buffer, int offset, int count)
        {
            try
            {
                if (buffer == null || buffer.Length == 0 || (IsBasedOnUSB && _serialPort==null)) return;
                if (IsBasedOnUSB)
                {
                        Logger.Log(TraceEventType.Verbose, "Write on Port");
                        Logger.Log(TraceEventType.Verbose, CreatePacketLogString(buffer));
                        // Counts below MaxPacketSize go out in one Write. Larger counts go out in
                        // MaxPacketSize chunks with 5 ms pauses. Example: with a limit of 512,
                        // 1200 bytes are written as 512, 512 and 176.
                        if (count < MaxPacketSize)
                            _serialPort.Write(buffer, offset, count); // Stream
                        else
                        {
                            var startIndex = 0;
                            while (true)
                            {
                                if (startIndex + MaxPacketSize <= count)
                                {
                                    _serialPort.Write(buffer, offset + startIndex, MaxPacketSize);
                                    startIndex += MaxPacketSize;
                                }
                                else
                                {
                                    _serialPort.Write(buffer, offset + startIndex, count - startIndex);
                                    break;
                                }

                                // Reduced delay between chunks for better performance
                                Thread.Sleep(5);
                            }
                        }
                }
            }
            catch (TimeoutException ee)
            {
                // Timeouts and other errors are logged and rethrown, so the caller sees the write
                // failure.
                Logger.Log(TraceEventType.Error, "TimeoutException Generated in SerialConnection class, Write method: " + Environment.NewLine + ee.Message);
                throw;
            }
            catch (Exception e)
            {
                Logger.Log(TraceEventType.Error, "Exception Generated in SerialConnection class, Write method: " + Environment.NewLine + e.Message + "\n E : " + e?.ToString());
                throw;
            }
        }

        /// <summary>
        /// True only when the socket exists, reports Connected and the device is ready to work.
        /// </summary>
        public bool TcpConnectd => _clientSocket != null && _clientSocket.Connected && _readyToWork;

        /// <summary>
        /// Sends a command over TCP and waits up to timeoutMs for a reply. The connection is
        /// checked and reconnected when needed. Buffers, the event and the queue are cleared before
        /// writing so that older data cannot pass as the reply. With sendCommand false it only
        /// waits. Any exception disconnects and returns false.
        /// </summary>
        private bool SendAndReceiveTcp(byte[] commandBytes, int timeoutMs, out byte[] response, bool sendCommand = true)
        {
            response = null;

            if (!IsTcpConnected())
            {
                Logger.Log(TraceEventType.Warning, "SendAndReceiveTcp: not connected, reconnecting...");
                if (!ReconnectTcp())
                {
                    Logger.Log(TraceEventType.Error, "SendAndReceiveTcp: reconnect failed.");
                    return false;
                }
            }

            try
            {
                // ✅ فقط تمیز کردن قبل از ارسال
                ClearTcpBuffers();

                // ✅ ریست ایونت و کیو قبل از ارسال
                _responseReceivedTcpEvent?.Reset();
                // The queue is cleared under _recvLock, the same lock the response check below
                // uses.
                lock (_recvLock) _receiveQueue?.Clear();
                if (sendCommand)
                {
                    //ارسال پکت امن
                    WriteNetwork(commandBytes, 0, commandBytes.Length);
                    Logger.Log(TraceEventType.Verbose,
                        $"Sent {commandBytes.Length} bytes via TCP: {BitConverter.ToString(commandBytes)}");
                }
                // حلقه انتظار با چک مداوم
                var sw = Stopwatch.StartNew();
                // Bytes read across loop passes build up in this list, and
                // ExtractCompletePacketsForTcp gets the same list each time, so a packet split
                // over several reads can be completed.
                var incomingBuffer = new List<byte>();
                var responseFound = false;

                while (sw.ElapsedMilliseconds < timeoutMs && !responseFound)
                {
                    // چک کردن بافر سوکت مستقیم
                    if (_clientSocket?.Available > 0)
                    {
                        // Each read is capped at 4096 bytes, and larger backlogs are drained over
                        // several passes.
                        var available = new byte[System.Math.Min(4096, _clientSocket.Available)];
                        var rcv = _clientSocket.Receive(available, 0, available.Length, SocketFlags.None);
                        if (rcv > 0)
                        {
                            incomingBuffer.AddRange(available.Take(rcv));
                            ExtractCompletePacketsForTcp(incomingBuffer);
                        }
                    }

                    // چک سیگنال
                    if (_responseReceivedTcpEvent?.WaitOne(10) ?? false)
                    {
                        lock (_recvLock)
                        {
                            // A signal alone is not enough: the queue must also be non-empty. The
                            // reply is taken and the queue emptied in one locked step.
                            if (_receiveQueue?.Count > 0)
                            {
                                response = _receiveQueue?.ToArray();
                                _receiveQueue?.Clear();
                                responseFound = true;
                                Logger.Log(TraceEventType.Information,
                                    $"Response received ({response.Length} bytes) after {sw.ElapsedMilliseconds}ms: {BitConverter.ToString(response)}");
                            }
                        }
                    }

                    // اگر داده نرسیده، کوتاه بخواب
                    if (_clientSocket?.Available == 0)
                    {
                        // The 15 ms sleep happens only when the socket has no data waiting, so a
                        // flow of bytes is read without delay.
                        Thread.Sleep(15);
                    }
                }

                if (!responseFound)
                {
                    // On timeout, the count of bytes collected but never queued as a reply is
                    // logged to help with diagnosis.
                    Logger.Log(TraceEventType.Warning, $"Timeout after {sw.ElapsedMilliseconds}ms. Buffer state: {incomingBuffer.Count} bytes pending");
                    if (incomingBuffer.Count > 0)
                    {
                        Logger.Log(TraceEventType.Verbose, $"Remaining buffer: {BitConverter.ToString(incomingBuffer.ToArray())}");
                    }
                }

                return responseFound;
            }
            catch (SocketException sex)
            {
                Logger.Log(TraceEventType.Error, $"Socket error in SendAndReceiveTcp: {sex.SocketErrorCode} - {sex.Message}");
                Disconnect(true);
                return false;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, "SendAndReceiveTcp failed: " + ex.Message);
                Disconnect(true);
                return false;
            }
        }

        private bool IsTcpConnected()
        {
            try
            {
                // A socket that Poll reports readable but that has 0 bytes available has been
                // closed by the peer, so it counts as disconnected. Any exception from Poll gives
                // false.
                return _readyToWork && _clientSocket != null && _clientSocket.Connected &&
                       !(_clientSocket.Poll(TimeToNextCommandByMilliSecond, SelectMode.SelectRead) && _clientSocket.Available == 0);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Closes the socket, waits 100 ms and reopens it with PrepareListener, returning its
        /// result. Exceptions are logged and give false.
        /// </summary>
        private bool ReconnectTcp()
        {
            try
            {
                Disconnect(true);
                Thread.Sleep(100);
                return PrepareListener(); // باز کردن مجدد سوکت
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, "ReconnectTcp failed: " + ex.Message);
                return false;
            }
        }


    }
}
