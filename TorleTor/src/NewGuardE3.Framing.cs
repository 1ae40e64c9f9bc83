/*
 * Moves the device's event records and frames between raw bytes and usable values. It encodes
 * outgoing commands as 0x7E-delimited frames. It splits incoming bytes held in
 * _recievedBytesStorage into complete frames, appends them to _recieveDataList and shrinks the
 * storage. It checks frame headers, declared sizes and CRCs. HdlcGetRecord sends a command through
 * SendCommandAndGetHdlcResult, cuts the reply into fixed-size chunks queued in _events, and hands
 * the head chunk to ProccessRecordData to build a ClockRecord. Many methods have a NoSerial twin
 * that runs when HasSerialBasedPacketGaurdE3 is false, and the record and online-receive paths
 * take the same _getPacketLock.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using TorleTor.Utilities;

namespace TorleTor
{
    public partial class NewGuardE3 : Device
    {
        /// <summary>
        /// Fetches from the device when _events is empty or when incrementPointer is set, and
        /// returns the head of _events as a record only when incrementPointer is false. A returned
        /// record's bytes stay at _events[0]; this method removes only entries of an unrecognised
        /// type. An advance call always ends by returning null.
        /// </summary>
        private Record HdlcGetRecord(bool incrementPointer)
        {
            // The non-serial twin handles devices whose packets carry no serial.
            if (!HasSerialBasedPacketGaurdE3) return HdlcGetRecordNoSerial(incrementPointer);

            // The online receive parsers take the same lock, so a record read never interleaves
            // with frame parsing.
            lock (_getPacketLock)
            {
                try
                {
                    Logger.Log(TraceEventType.Verbose, $"HdlcGetRecord() -> DevModel : {DevModel}, incrementPointer : {incrementPointer}, _events != null : {_events != null}, _events.Count: {_events?.Count}");
                    byte[] bytes = null;

                    // Fetching happens on an empty queue or on an advance request. On an advance
                    // with events still queued, no command is sent and the block only updates the
                    // empty-status flag.
                    if (_events?.Count == 0 | incrementPointer)
                    {
                        if (incrementPointer)
                        {
                            if (_events?.Count == 0)
                            {
                                // بررسی واقعی بودن پکت به صورت دستوری هنگام ارسال پکت رویداد
                                if (IsGuardE3 && !_isOrdinaryRecord && (!IsOnlineDumping || IsRecieverSerialValid))
                                {
                                    byte command = (byte)(IsOnlineDumping ? 0x24 : 0x23);

                                    // During online dumping the receiver gets the fixed
                                    // pre-command frame before the dump request.
                                    if (IsOnlineDumping) SetConstCommandToReciever(DUMP_RESPONSE_PRECOMMAND);
                                    SendCommandAndGetHdlcResult(new[] { command }, out bytes,true, 1, 5, 30);
                                    // Setting this makes the next advance send IncrementPointer
                                    // instead, unless the reply parsed below resets it.
                                    _isOrdinaryRecord = true;
                                }
                                else
                                {
                                    if (IsGuardE3)
                                    {
                                        // With NextRecordWithNoCommandToDevice set, nothing is
                                        // sent and bytes stays null.
                                        if (!NextRecordWithNoCommandToDevice && (!IsOnlineDumping || IsRecieverSerialValid))
                                        {

                                            if (IsOnlineDumping) SetConstCommandToReciever(DUMP_RESPONSE_PRECOMMAND);
                                            SendCommandAndGetHdlcResult(new byte[] { (byte)CommandId.IncrementPointer }, out bytes,true, 1, 20, 30);
                                        }

                                    }
                                    else
                                    {
                                        // A non-GuardE3 device must answer IncrementPointer with
                                        // exactly one byte of 0 or 1. Anything else throws, and
                                        // the outer catch logs the error, disconnects unless
                                        // online dumping, and rethrows.
                                        SendCommandAndGetHdlcResult(new byte[] { (byte)CommandId.IncrementPointer }, out bytes,true, 1, 5, 20);
                                        if (bytes == null || bytes.Length == 0)
                                        {
                                            throw ExceptionHelper("IncrementPointer");
                                        }

                                        if (bytes.Length != 1) throw new InvalidRecordException("IncrementPointer : Invalid Received Packet");
                                        if (bytes[0] != 0 && bytes[0] != 1) throw new InvalidRecordException("IncrementPointer : Invalid Received Packet");
                                    }
                                }
                            }
                        }
                        else
                        {
                            Logger.Log(TraceEventType.Verbose, "Get Record");

                            if (IsGuardE3)
                            {
                                // A GuardE3 gets GetRecord only while the receiver serial is
                                // valid; otherwise bytes stays null and nothing is queued.
                                if (IsRecieverSerialValid) SendCommandAndGetHdlcResult(new byte[] { (byte)CommandId.GetRecord }, out bytes,true, 1, 20, 30);
                            }
                            else
                            {
                                SendCommandAndGetHdlcResult(new byte[] { (byte)CommandId.GetRecord }, out bytes,true, 1, 5, 20);
                                if (bytes == null || bytes.Length == 0)
                                {
                                    throw ExceptionHelper("Get Record");
                                }
                            }
                        }

                        // A reply longer than one byte is a batch of fixed-size events. With
                        // HdlcRecordLen 8, a 20-byte reply queues chunks starting at 0 and 8, and
                        // the trailing 4 bytes are dropped.
                        if (bytes?.Length > 1)
                        {
                            int cur = 0;
                            while (cur + HdlcRecordLen <= bytes.Length)
                            {
                                var curData = new byte[HdlcRecordLen];
                                System.Buffer.BlockCopy(bytes, cur, curData, 0, HdlcRecordLen);
                                // Only 8-byte chunks are queued, so ProccessRecordData can read
                                // indexes 0 to 7.
                                if (curData.Length == 8) _events.Add(curData);
                                cur += HdlcRecordLen;
                            }
                            // The batch counts as ordinary if any queued event is of type Record,
                            // or if _events is null. This choice picks the command for the next
                            // advance at the top of this method.
                            _isOrdinaryRecord = _events?.Any(n => GetEventType(n) == NewGuardE3EventType.Record) ?? true;
                            _lastGetRecordIsEmptyStatus = false;
                        }
                        else if ((bytes != null && bytes.Length == 1 && bytes[0] == (byte)NewGuardE3Response.EmptyStatus) || (!IsOnlineDumping && ReadEventCount >= UnReadEventCount))
                        {
                            // A single EmptyStatus byte, or, outside online dumping,
                            // ReadEventCount reaching UnReadEventCount, marks the last read as
                            // empty.
                            _lastGetRecordIsEmptyStatus = true;
                        }
                    }

                    // Records are handed out only on a read call; an advance call never returns
                    // data.
                    if (_events?.Count > 0 && !incrementPointer)
                    {
                        while (_events.Count > 0)
                        {
                          // The counter rises for every head examined. This includes skipped bad
                          // events and a head returned again on a later call.
                          ReadEventCount++;
                          
                            // Record, Impact and Empty events decode the same way.
                            switch (GetEventType(_events[0]))
                            {
                                case NewGuardE3EventType.Record:
                                case NewGuardE3EventType.Impact:
                                case NewGuardE3EventType.Empty:
                                    {

                                        var data = _events[0];
                                        try
                                        {
                                            return ProccessRecordData(data);
                                        }
                                        catch
                                        {
                                            // A decode failure yields null and leaves the event at
                                            // the head of the queue.
                                            return null;
                                        }
                                    }
                                // An unknown event type is logged with its bytes and dropped, and
                                // the loop moves to the next one.
                                default:
                                    Logger.Log(TraceEventType.Error, "BadRecord");
                                    Logger.Log(TraceEventType.Verbose, CreatePacketLogString(_events[0]));
                                    _events.RemoveAt(0);
                                    continue;
                            }
                        }
                    }
                }
                catch (Exception err)
                {
                    Logger.Log(TraceEventType.Error, err.Message);
                    // Outside online dumping, a failure tears down the connection before the
                    // exception goes back to the caller.
                    if(!IsOnlineDumping) Disconnect();
                    throw;
                }
                finally
                {
                    // Runs on every exit, including the early returns inside the lock.
                    IsCommandMode = false;
                }

                // Reached when nothing was queued, on an advance call, or when every queued event
                // was dropped.
                return null;
            }
        }

        /// <summary>
        /// Decodes an 8-byte event. Bytes 0 to 3 give the time through ByteToDateTimeForRecord,
        /// byte 4 gives the fingerprint for guarde3 models, and bytes 5 to 7 give the ID through
        /// ConvertTo3_5Digit. Any failure saves the bytes as hex in BadRecordsBytesString and
        /// surfaces as InvalidRecordException.
        /// </summary>
        protected virtual ClockRecord ProccessRecordData(byte[] data)
        {
            try
            {
                // Cleared on every call, so the property reflects only the latest failed decode.
                BadRecordsBytesString = string.Empty;
                var record = new ClockRecord { DateTime = ByteToDateTimeForRecord(data.Take(4).ToArray()) };

                // Matches any model name that contains guarde3 once lower-cased and passed through
                // Helper.AllTrim.
                if (Helper.AllTrim(DevModel.ToLower()).Contains("guarde3"))
                {
                    record.GuardE3_FingerPrintId = 0;
                    // Byte 4 as eight binary digits, for example 0x85 gives 10000101. The value
                    // 0xFF (all ones) leaves the fingerprint id at 0.
                    var scanMode = Convert.ToString(data[4], 2).PadLeft(8, '0');
                    if (!scanMode.Equals("11111111"))
                    {
                        // The first seven digits padded back to eight give byte 4 shifted right by
                        // one. For 0x85, 1000010 becomes 01000010, which is 66.
                        var bit = GetBytes(scanMode.Substring(0, 7).PadLeft(8, '0'));
                        // Printing the byte in decimal and parsing it back in base 10 only widens
                        // it to Int64.
                        record.GuardE3_FingerPrintId = Convert.ToInt64(bit[0].ToString(), 10);
                    }

                    // A positive _packetGuardId wins; otherwise the source address taken from the
                    // last parsed frame header is used.
                    record.GuardE3_Id = _packetGuardId > 0 ? _packetGuardId : _sourceAddress;
                    record.Repeater_Id = _repeaterId;
                }

                record.ID = ConvertTo3_5Digit(data.Skip(5).Take(3).ToArray());
                // RawData is the 8 bytes decoded with the platform's default encoding.
                record.RawData = Encoding.Default.GetString(data);

                return record;
            }
            catch (Exception err)
            {
                var byteStr = string.Empty;
                if (data != null && data.Length != 0)
                {
                    // The hex dump takes the form 0A 1F 7E, with two upper-case digits per byte
                    // separated by spaces.
                    var bytes = data.Select(b => b.ToString("X2")).ToArray();
                    byteStr = string.Join(" ", bytes);
                    BadRecordsBytesString = byteStr;
                }
                Logger.Log(TraceEventType.Error, err.Message + "\r\n*** Data bytes : " + byteStr);
                // The original exception text reaches only the log; callers see a fixed message.
                throw new InvalidRecordException("ProccessRecordData : Invalid Received Packet");
            }

        }

        /// <summary>
        /// Cuts the bit string into 8-digit groups from the left, parses each in base 2 and returns
        /// the bytes in reverse order. Digits beyond the last full group are ignored. For example,
        /// 0100001000000001 parses to 0x42, 0x01 and returns 0x01, 0x42.
        /// </summary>
        private static byte[] GetBytes(string bitString)
        {
            byte[] byteList = Enumerable.Range(0, bitString.Length / 8)
                                        .Select(pos => Convert.ToByte(bitString.Substring(pos * 8, 8), 2))
                                        .ToArray();
            List<byte> arrayList = new List<byte>();
            for (int i = byteList.Length - 1; i >= 0; i--)
            {
                arrayList.Add(byteList[i]);
            }
            return arrayList.ToArray();
        }

        /// <summary>
        /// Wraps a command in an HdlcPacket frame addressed to _destinationAddress.
        /// </summary>
        private byte[] EncodePacketNoSerial(byte[] command)
        {
            try
            {
                // پکت و ارسال توسط کدینگ خام ارسال شده
                if (command.Length > 0 && command[0] == 0x7e && command[command.Length - 1] == 0x7e) return command;

                // The source is _sourceAddress during online dumping and _originalSourceAddress
                // otherwise. Convert.ToByte throws for values outside 0 to 255, which ends in the
                // catch and a null result.
                var hdlcPacket = new HdlcPacket(command, Convert.ToByte(IsOnlineDumping ? _sourceAddress : _originalSourceAddress), Convert.ToByte(_destinationAddress));
                return hdlcPacket.GetHdlcBytes();
            }
            catch (Exception err)
            {
                Logger.Log(TraceEventType.Error, "Exception in EncodePacket: " + err.Message);
            }

            return null;
        }

        /// <summary>
        /// Builds the frame in the form that carries a serial, choosing destination and serial by
        /// whether the command is meant for the receiver. Any exception, such as an empty command
        /// at command[0], is logged and gives null.
        /// </summary>
        private byte[] EncodePacket(byte[] command)
        {
            try
            {
                if (!HasSerialBasedPacketGaurdE3) return EncodePacketNoSerial(command);

                // پکت و ارسال توسط کدینگ خام ارسال شده
                if (command.Length > 0 && command[0] == 0x7e && command[command.Length - 1] == 0x7e) return command;

                // These are the two command bytes HdlcGetRecord sends to the receiver. Every other
                // command goes to the guard at _guardId.
                var isSentToReceiver = command[0] == 0x23 || command[0] == 0x24;
                var hdlcPacket = new HdlcPacket(command, Convert.ToByte(IsOnlineDumping ? _sourceAddress : _originalSourceAddress), Convert.ToByte(isSentToReceiver ? _destinationAddress : _guardId));
                hdlcPacket.IsRepeater = IsRepeater;

                // The receiver's serial is used only for receiver-bound commands during online
                // dumping; everything else carries _guardSerial.
                var serial = isSentToReceiver && IsOnlineDumping ? RecieverSerial : _guardSerial;

                return hdlcPacket.GetHdlcBytes(serial, _guardId, IsOnlineDumping);
            }
            catch (Exception err)
            {
                Logger.Log(TraceEventType.Error, "Exception in EncodePacket: " + err.Message);
            }

            return null;
        }

        /// <summary>
        /// For GuardE3 devices, moves each flag-delimited frame from _recievedBytesStorage into
        /// _recieveDataList. Other devices go to ProcessRecievedDataE2.
        /// </summary>
        private void ProcessRecievedDataNoSerial()
        {
            try
            {
                if (IsGuardE3)
                {
                    // Null or empty storage is left untouched.
                    if (_recievedBytesStorage == null || _recievedBytesStorage.Length == 0) return;

                    var flagCount = 0;
                    foreach (var n in _recievedBytesStorage) { if (n == 0x7e) flagCount++; }
                    // Fewer than two flags cannot bound a frame, so the storage is zeroed in place
                    // with its length kept, which leaves no 0x7E to find later.
                    if (flagCount <= 1)
                    {
                        Array.Clear(_recievedBytesStorage, 0, _recievedBytesStorage.Length);
                        return;
                    }
                }
                else
                {
                    ProcessRecievedDataE2();
                    return;
                }

                // Find Start Index of Each Packet (7E) to Process Data Packet
                var sevenEBytesIndexes = new List<int>();
                // Flag positions are collected once. The loop below keeps them in step with the
                // storage as it shrinks.
                for (var i = 0; i < _recievedBytesStorage.Length; i++)
                {
                    if (_recievedBytesStorage[i] == 0x7e) sevenEBytesIndexes.Add(i);
                }


                // Flags are taken in pairs as opening and closing flags, both kept in the copied
                // frame. With an odd count, the last flag stays in storage for a later call.
                while (sevenEBytesIndexes.Count > 1)
                {
                    // For example, flags at 2, 6, 7 and 9 in a 10-byte storage give a first frame
                    // of bytes 2 to 6, which is 5 bytes.
                    var buffer = new byte[sevenEBytesIndexes[1] - sevenEBytesIndexes[0] + 1];
                    Buffer.BlockCopy(_recievedBytesStorage, sevenEBytesIndexes[0], buffer, 0, buffer.Length);
                    _recieveDataList.Add(buffer);
                    _recievebyteFlag = false;

                    // Remove Current Packet And Save Remaining Packets in _recievedBytesStorage
                    var start = sevenEBytesIndexes[0];
                    // beforeMessageCount counts the bytes after the closing flag. In the example
                    // that is 10 - 6 - 1 = 3, so the new storage is bytes 0, 1, 7, 8 and 9.
                    var beforeMessageCount = _recievedBytesStorage.Length - sevenEBytesIndexes[1] - 1;
                    var startMessage = new byte[start + beforeMessageCount];
                    if (start > 0)
                    {
                        Buffer.BlockCopy(_recievedBytesStorage, 0, startMessage, 0, start);
                    }
                    if (beforeMessageCount > 0)
                    {
                        Buffer.BlockCopy(_recievedBytesStorage, sevenEBytesIndexes[1] + 1, startMessage, start,
                            beforeMessageCount);
                    }
                    _recievedBytesStorage = startMessage;

                    sevenEBytesIndexes.RemoveAt(0);
                    sevenEBytesIndexes.RemoveAt(0);

                    // Indexes are for prevoiuse packets. We have to reduce that.
                    for (var i = 0; i < sevenEBytesIndexes.Count; i++)
                    {
                        // Later flags all lie past the removed frame, so each moves left by the
                        // frame length. In the example, 7 and 9 become 2 and 4.
                        sevenEBytesIndexes[i] -= buffer.Length;
                    }
                }
            }
            catch (Exception err)
            {
                // Callers see a plain Exception that carries only the message.
                throw new Exception(err.Message);
            }
        }

        /// <summary>
        /// Does the same pair-wise frame split as ProcessRecievedDataNoSerial, but for serial-based
        /// GuardE3 devices and for any non-GuardE3 device. It checks the flag count only for
        /// GuardE3.
        /// </summary>
        private void ProcessRecievedData()
        {
            try
            {
                if (IsGuardE3 && !HasSerialBasedPacketGaurdE3)
                {
                    ProcessRecievedDataNoSerial();
                    return;
                }

                if (IsGuardE3)
                {
                    if (_recievedBytesStorage == null || _recievedBytesStorage.Length == 0) return;

                    var flagCount = 0;
                    foreach (var n in _recievedBytesStorage) { if (n == 0x7e) flagCount++; }
                    if (flagCount <= 1)
                    {
                        Array.Clear(_recievedBytesStorage, 0, _recievedBytesStorage.Length);
                        return;
                    }
                }

                // Find Start Index of Each Packet (7E) to Process Data Packet
                var sevenEBytesIndexes = new List<int>();
                for (var i = 0; i < _recievedBytesStorage.Length; i++)
                {
                    if (_recievedBytesStorage[i] == 0x7e) sevenEBytesIndexes.Add(i);
                }

                while (sevenEBytesIndexes.Count > 1)
                {
                    var buffer = new byte[sevenEBytesIndexes[1] - sevenEBytesIndexes[0] + 1];
                    Buffer.BlockCopy(_recievedBytesStorage, sevenEBytesIndexes[0], buffer, 0, buffer.Length);
                    _recieveDataList.Add(buffer);
                    _recievebyteFlag = false;

                    // Remove Current Packet And Save Remaining Packets in _recievedBytesStorage
                    var start = sevenEBytesIndexes[0];
                    var beforeMessageCount = _recievedBytesStorage.Length - sevenEBytesIndexes[1] - 1;
                    var startMessage = new byte[start + beforeMessageCount];
                    if (start > 0)
                    {
                        Buffer.BlockCopy(_recievedBytesStorage, 0, startMessage, 0, start);
                    }
                    if (beforeMessageCount > 0)
                    {
                        Buffer.BlockCopy(_recievedBytesStorage, sevenEBytesIndexes[1] + 1, startMessage, start,
                            beforeMessageCount);
                    }
                    _recievedBytesStorage = startMessage;

                    sevenEBytesIndexes.RemoveAt(0);
                    sevenEBytesIndexes.RemoveAt(0);

                    // Indexes are for prevoiuse packets. We have to reduce that.
                    for (var i = 0; i < sevenEBytesIndexes.Count; i++)
                    {
                        sevenEBytesIndexes[i] -= buffer.Length;
                    }
                }
            }
            catch (Exception err)
            {
                throw new Exception(err.Message);
            }
        }

        /// <summary>
        /// Produces the same split as ProcessRecievedData, but rebuilds the remaining storage from
        /// two temporary arrays with Array.Resize.
        /// </summary>
        private void ProcessRecievedDataMain()
        {
            try
            {
                if (IsGuardE3)
                {
                    if (_recievedBytesStorage == null || _recievedBytesStorage.Length == 0) return;

                    var flagCount = _recievedBytesStorage.Count(n => n == 0x7e);
                    if (flagCount <= 1)
                    {
                        Array.Clear(_recievedBytesStorage, 0, _recievedBytesStorage.Length);
                        return;
                    }
                }

                // Find Start Index of Each Packet (7E) to Process Data Packet
                var sevenEBytesIndexes = new List<int>();
                for (var i = 0; i < _recievedBytesStorage.Length; i++)
                {
                    if (_recievedBytesStorage[i] == 0x7e) sevenEBytesIndexes.Add(i);
                }

                while (sevenEBytesIndexes.Count > 1)
                {
                    var buffer = new byte[sevenEBytesIndexes[1] - sevenEBytesIndexes[0] + 1];
                    Array.Copy(_recievedBytesStorage, sevenEBytesIndexes[0], buffer, 0, sevenEBytesIndexes[1] - sevenEBytesIndexes[0] + 1);
                    _recieveDataList.Add(buffer);
                    _recievebyteFlag = false;

                    // Remove Current Packet And Save Remaining Packets in _recievedBytesStorage
                    var startMessage = new byte[0];
                    var beforeMessage = new byte[0];
                    if (sevenEBytesIndexes[0] > 0)
                    {
                        startMessage = new byte[sevenEBytesIndexes[0]];
                        Array.Copy(_recievedBytesStorage, 0, startMessage, 0, startMessage.Length);
                    }
                    // Bytes after the closing flag exist only when that flag is not the last byte
                    // of storage.
                    if (sevenEBytesIndexes[1] < _recievedBytesStorage.Length - 1)
                    {
                        beforeMessage = new byte[_recievedBytesStorage.Length - 1 - sevenEBytesIndexes[1]];
                        Array.Copy(_recievedBytesStorage, sevenEBytesIndexes[1] + 1, beforeMessage, 0, beforeMessage.Length);
                    }
                    _recievedBytesStorage = new byte[0];
                    if (startMessage.Length != 0)
                    {
                        Array.Resize(ref _recievedBytesStorage, startMessage.Length);
                        Array.Copy(startMessage, 0, _recievedBytesStorage, 0, startMessage.Length);
                    }
                    if (beforeMessage.Length != 0)
                    {
                        var end = _recievedBytesStorage.Length;
                        Array.Resize(ref _recievedBytesStorage, end + beforeMessage.Length);
                        Array.Copy(beforeMessage, 0, _recievedBytesStorage, end, beforeMessage.Length);
                    }
                    sevenEBytesIndexes.RemoveAt(0);
                    sevenEBytesIndexes.RemoveAt(0);

                    // Indexes are for prevoiuse packets. We have to reduce that.
                    for (var i = 0; i < sevenEBytesIndexes.Count; i++)
                    {
                        sevenEBytesIndexes[i] -= buffer.Length;
                    }
                }
            }
            catch (Exception err)
            {
                throw new Exception(err.Message);
            }
        }

        /// <summary>
        /// Zeroes every byte and keeps the length, so a later flag scan finds nothing until new
        /// data is written.
        /// </summary>
        private void ClearReceivedBytesStorage()
        {
            Array.Clear(_recievedBytesStorage, 0, _recievedBytesStorage.Length);
        }

        /// <summary>
        /// Accepts a flag at i as a frame start when byte i+2 is 0 or byte i+1 is the escape 0x7D,
        /// and when byte i+3 is 0 or byte i+2 is 0x5E or 0x5D. For example, 7E 05 00 00 passes, and
        /// so does 7E 7D 5E 00 with an escaped guard id.
        /// </summary>
        private bool IsValid7EHeaderNoSerial(int i)
        {
            return i + 3 <= _recievedBytesStorage.Length &&
                   (_recievedBytesStorage[i + 2] == 0x00 || _recievedBytesStorage[i + 1] == 0x7d) &&
                   (_recievedBytesStorage[i + 3] == 0x00 || _recievedBytesStorage[i + 2] == 0x5e || _recievedBytesStorage[i + 2] == 0x5d);
        }

        /// <summary>
        /// Checks the header at index i of _recievedBytesStorage, not of the array the online
        /// parsers scan, so their indexes line up only when the two hold the same bytes. Besides a
        /// zero at i+2 or i+3, the guard id in the header must match this device's guard, its
        /// repeater, or, at i 0, an entry in ValidSerialsList.
        /// </summary>
        private bool IsValid7EHeader(int i)
        {
            if (!HasSerialBasedPacketGaurdE3) return IsValid7EHeaderNoSerial(i);

            var isFrameHaveMinimumNeededBytes = i + 3 <= _recievedBytesStorage.Length;
            var checkGuardId = false;


            // HdlcPacket.PacketValidGuardId is static and is reset at the start of each buffer
            // scan. It is set again only when a listed guard id is accepted below.
            if (i == 0)
                HdlcPacket.PacketValidGuardId = 0;

            // به دلیل حل مشکل ذخیره سازی ناقص دیتا در هنگام کپی مستقیم باید برای اعتبارسجی هدر به منظور جلوگیری از پرش انتطاری تمامی کد گارد هایی که امکان پاسخ به درخواست برای هدر جاری دارند محاسبه  گردد
            // گارد ساید و تکرار ساید و کاربر
            if (isFrameHaveMinimumNeededBytes)
            {
                if (_recievedBytesStorage[i + 1] == _guardId || _recievedBytesStorage[i + 1] == _repeaterId) checkGuardId = true;
                // A 7D 5E or 7D 5D pair is the escaped form of 0x7E or 0x7D. It matches only if
                // _guardId is that value, and it overrides a match made above on the raw 0x7D
                // byte.
                if (_recievedBytesStorage[i + 1] == 0x7d && _recievedBytesStorage[i + 2] == 0x5e) checkGuardId = _guardId == 0x7e;
                else if (_recievedBytesStorage[i + 1] == 0x7d && _recievedBytesStorage[i + 2] == 0x5d) checkGuardId = _guardId == 0x7d;
                // بررسی و تعیین پکت های با کد گارد غلط اشتباه جاری
                if (i == 0 && !checkGuardId)
                {
                    // Only the first header in the buffer may belong to another guard, and only
                    // one that ValidSerialsList knows.
                    var tempGuardId = _recievedBytesStorage[i + 1];
                    if (_recievedBytesStorage[i + 1] == 0x7d && _recievedBytesStorage[i + 2] == 0x5e) tempGuardId = 0x7e;
                    else if (_recievedBytesStorage[i + 1] == 0x7d && _recievedBytesStorage[i + 2] == 0x5d) tempGuardId = 0x7d;

                    if (!checkGuardId && ValidSerialsList?.Count > 0 && ValidSerialsList.Any(n => n.GuardId == tempGuardId))
                    {
                        HdlcPacket.PacketValidGuardId = tempGuardId;
                        checkGuardId = true;
                    }
                }
            }

            return isFrameHaveMinimumNeededBytes && (_recievedBytesStorage[i + 2] == 0x00 || _recievedBytesStorage[i + 3] == 0x00) && checkGuardId;
        }

        /// <summary>
        /// Reads the guard id after the flag at i. An escaped pair returns 0x7E or 0x7D and adds
        /// one to offset, so the size read by GetDataSize shifts past the extra byte. For example,
        /// 7E 7D 5E gives 0x7E with offset 1. Null storage gives 0.
        /// </summary>
        private int GetGuardId(int i,ref int offset)
        {
            if (_recievedBytesStorage == null) return 0;

            if (i + 1 <= _recievedBytesStorage.Length)
            {
                // به دلیل چک نشدن اعتباری پکت هنگامی که بصورت دسته 126 ارسال می شو فقط فرم دوم کد گارد و دیتا سایر پکت ها چک میشود
                // مشکل گاهی بصورت ریسیوور کد گارد را 127 ارسال می کرد
                if (_recievedBytesStorage[i + 1] == 0x7d && (
                    _recievedBytesStorage[i + 2] == 0x5e || _recievedBytesStorage[i + 2] == 0x5d))
            {
                offset++;
                if (_recievedBytesStorage[i + 2] == 0x5e) return 0x7e;
                if (_recievedBytesStorage[i + 2] == 0x5d) return 0x7d;
            }
            else
            {
                return _recievedBytesStorage[i + 1];
            }
            }
            return 0;
        }

        /// <summary>
        /// Reads the data length as a little-endian 16-bit value at i+4+offset (low byte) and
        /// i+5+offset (high byte). It must be a multiple of the 8-byte event size, otherwise the
        /// result is -1. For example, 10 00 gives 16, while 0C 00 gives 12 and so -1.
        /// </summary>
        private int GetDataSizeNoSerial(int i, int offset)
        {
            if (i + 4 <= _recievedBytesStorage.Length)
            {
                var packetLength = ((_recievedBytesStorage[i + 5 + offset] << 8) | _recievedBytesStorage[i + 4 + offset]);
                if (packetLength % 8 != 0)
                {
                    return -1;
                }
                return packetLength;
            }

            return -1;
        }

        /// <summary>
        /// The serial-based length includes 4 extra bytes, so only length minus 4 must be a
        /// multiple of 8. For example, 20 passes and returns 20, while 16 fails with -1.
        /// </summary>
        private int GetDataSize(int i, int offset)
        {

            if (!HasSerialBasedPacketGaurdE3) return GetDataSizeNoSerial(i, offset);

            if (i + 4 <= _recievedBytesStorage.Length)
            {
                // The escape test reads absolute positions 1 and 2, so it follows the first frame
                // in storage. It then replaces whatever offset was passed in with 1.
                if (_recievedBytesStorage[1] == 0x7d && (_recievedBytesStorage[2] == 0x5e || _recievedBytesStorage[2] == 0x5d))
                    offset = 1;
                var packetLength = ((_recievedBytesStorage[i + 5 + offset] << 8) | _recievedBytesStorage[i + 4 + offset]);
                if ((packetLength - 4) % 8 != 0)
                {
                    return -1;
                }
                return packetLength;
            }

            return -1;
        }

        private bool IsPacketSizeValid(int i, int dataSize)
        {
            // For example, a data size of 16 needs 6 + 16 + 2 + 1 = 25 bytes. The check is against
            // the part of the buffer from i on.
            var packetSize = 6 /*Packet Header*/ + dataSize + 2 /*Packet Crc*/ + 1 /*Packet Tail*/;
            return i + packetSize <= _recievedBytesStorage.Length;
        }

        private void LogBadPacketDataSize()
        {
            // Dumps the whole storage in hex to the log file, before the caller clears it.
            var hex = _recievedBytesStorage.Select(b => b.ToString("X2")).ToArray();
            Logger.LogIntoFile(TraceEventType.Information, "Bad packet data size " + Environment.NewLine + string.Join(" ", hex));
        }

        private void LogBadPacketCrc()
        {
            var hex = _recievedBytesStorage.Select(b => b.ToString("X2")).ToArray();
            Logger.LogIntoFile(TraceEventType.Information, "Bad packet crc " + Environment.NewLine + string.Join(" ", hex));
        }

        /// <summary>
        /// Each frame needs an opening and a closing flag, so only an even count of at least two
        /// passes.
        /// </summary>
        private bool AreSevenEIndexesValidOld(List<int> sevenEIndexes)
        {
            return sevenEIndexes.Count > 1 && sevenEIndexes.Count % 2 == 0;
        }

        private bool AreSevenEIndexesValid(List<int> sevenEIndexes)
        {

            // An odd count makes both online parsers zero the whole storage instead of splitting
            // it.
            return sevenEIndexes.Count > 1 && sevenEIndexes.Count % 2 == 0;


        }

        /// <summary>
        /// Consumes flag pairs from the front of the list. After each removal it treats the next
        /// frame as starting at index 0 of the shortened storage and moves that frame's closing
        /// index left by its old start. For example, frames at 0 to 9 and 10 to 19 leave the pair 0
        /// and 9. Errors are logged and not rethrown.
        /// </summary>
        private void ProcessPacketsOld(List<int> sevenEIndexes)
        {
            try
            {
                // Find Start Index of Each Packet (7E) to Process Data Packet
                while (sevenEIndexes.Count > 1)
                {
                    var buffer = new byte[sevenEIndexes[1] - sevenEIndexes[0] + 1];
                    Buffer.BlockCopy(_recievedBytesStorage, sevenEIndexes[0], buffer, 0, buffer.Length);
                    _recieveDataList.Add(buffer);
                    _recievebyteFlag = false;
                    RemoveCompletedPacketFromReceivedBytesStorage(sevenEIndexes);
                    if (sevenEIndexes.Count > 2)
                    {
                        var reduceValue = sevenEIndexes[2];
                        sevenEIndexes[2] = 0;
                        sevenEIndexes[3] -= reduceValue;
                    }

                    sevenEIndexes.RemoveAt(0);
                    sevenEIndexes.RemoveAt(0);
                    
                }
            }
            catch (Exception err)
            {
                Logger.Log(TraceEventType.Error, err.Message);
            }
        }

        /// <summary>
        /// Walks the flag list two entries at a time, copying each frame into _recieveDataList and
        /// cutting it out of storage. Errors are logged and not rethrown.
        /// </summary>
        private void ProcessPackets(List<int> sevenEIndexes)
        {
            try

            {
                int i = 0;
                while (i < sevenEIndexes.Count - 1)
                {
                    int start = sevenEIndexes[i];
                    int end = sevenEIndexes[i + 1];
                    var buffer = new byte[end - start + 1];
                    Buffer.BlockCopy(_recievedBytesStorage, start, buffer, 0, buffer.Length);
                    _recieveDataList.Add(buffer);
                    _recievebyteFlag = false;

                    // GetRange hands a copy of the pair, so the list itself is changed only by the
                    // rebasing below.
                    RemoveCompletedPacketFromReceivedBytesStorage(sevenEIndexes.GetRange(i, 2));

                    i += 2;
                    // The next pair is rebased as if its opening flag now sat at index 0. For
                    // example, pairs 0 to 9 and 10 to 19 turn the second pair into 0 and 9. The
                    // caller's even-count check makes index i+1 exist here.
                    if (i < sevenEIndexes.Count)
                    {
                        var reduceValue = sevenEIndexes[i];
                        sevenEIndexes[i] = 0;
                        sevenEIndexes[i + 1] -= reduceValue;
                    }
                }
            }
            catch (Exception err)
            {
                Logger.Log(TraceEventType.Error, err.Message);
            }
        }

        /// <summary>
        /// Keeps the bytes before the opening flag and after the closing flag, then joins them. For
        /// example, in 12 bytes with flags at 2 and 6, bytes 0 to 1 and 7 to 11 remain, 7 in all.
        /// </summary>
        private void RemoveCompletedPacketFromReceivedBytesStorage(List<int> sevenEIndexes)
        {
            var startMessage = sevenEIndexes[0] > 0 ? _recievedBytesStorage.Take(sevenEIndexes[0]).ToArray() : new byte[0];
            var afterMessage = sevenEIndexes[1] < _recievedBytesStorage.Length - 1 ? _recievedBytesStorage.Skip(sevenEIndexes[1] + 1).ToArray() : new byte[0];
            _recievedBytesStorage = startMessage.Concat(afterMessage).ToArray();
        }

        /// <summary>
        /// Scans an incoming chunk for frames: a flag that passes the header check opens a frame,
        /// and the next flag that does not pass closes it. A bad declared size, a failed CRC or an
        /// odd flag count zeroes the storage. Otherwise the frames are handed to ProcessPackets.
        /// This runs only when HasSerialBasedPacketGaurdE3 is false, so the header and size helpers
        /// it calls take their NoSerial paths.
        /// </summary>
        private void ProcessRecievedOnlineDataNoSerial(byte[] bytesArray)
        {
            if (!IsGuardE3) return;
            try
            {
                lock (_getPacketLock)
                {
                    if (bytesArray == null || bytesArray.Length == 0) return;
                    var sevenEIndexes = new List<int>(bytesArray.Length / 2);
                    var startSevenEFind = false;
                    for (int i = 0; i < bytesArray.Length; i++)
                    {
                        if (bytesArray[i] == 0x7e)
                        {
                            if (IsValid7EHeader(i))
                            {
                                sevenEIndexes.Add(i);
                                startSevenEFind = true;

                                int offset = 0;
                                // Each accepted header overwrites _sourceAddress, which
                                // EncodePacket and ProccessRecordData read later.
                                _sourceAddress = GetGuardId(i, ref offset);
                                var dataSize = GetDataSize(i, offset);
                                if (dataSize == -1)
                                {
                                    LogBadPacketDataSize();
                                    ClearReceivedBytesStorage();
                                    return;
                                }
                                if (IsPacketSizeValid(i, dataSize))
                                {
                                    // Unescapes from the flag to the end of the chunk before
                                    // checking the CRC.
                                    var buffer = HdlcPacket.HdlcToBytes(bytesArray, i, bytesArray.Length - i);
                                    // A frame that fails its CRC clears the buffer and stops the
                                    // scan.
                                    if (!HdlcPacket.GetPacketCrcIsValid(buffer))
                                    {
                                        LogBadPacketCrc();
                                        ClearReceivedBytesStorage();
                                        return;
                                    }
                                }
                                else
                                {
                                    // When the chunk is shorter than the declared size needs, the
                                    // CRC check is skipped. The opening flag is already recorded
                                    // and waits for its closing flag.
                                    continue;
                                }
                            }
                            else if (startSevenEFind)
                            {
                                // Clearing the marker means only the first non-header flag after a
                                // start closes the frame.
                                sevenEIndexes.Add(i);
                                startSevenEFind = false;
                            }
                        }
                    }
                    if (!AreSevenEIndexesValid(sevenEIndexes))
                    {
                        ClearReceivedBytesStorage();
                        return;
                    }
                    Log("4-Start-ProcessPackets");

                    ProcessPackets(sevenEIndexes);
                    Log("4-End-ProcessPackets");

                }
            }
            catch (Exception err)
            {
                // Exceptions are logged and swallowed, so the receive path keeps running.
                Logger.Log(TraceEventType.Error, err.Message);
            }
        }


        /// <summary>
        /// Same scan as the NoSerial variant for serial-based GuardE3 devices. Non-GuardE3 devices
        /// return at once, before the lock is taken.
        /// </summary>
        private void ProcessRecievedOnlineData(byte[] bytesArray)
        {
            if (!IsGuardE3) return;
            try
            {

                if (!HasSerialBasedPacketGaurdE3)
                {
                    ProcessRecievedOnlineDataNoSerial(bytesArray);
                    return;
                }

                lock (_getPacketLock)
                {

                    if (bytesArray == null || bytesArray.Length == 0) return;
                    var sevenEIndexes = new List<int>(bytesArray.Length / 2);
                    var startSevenEFind = false;
                    for (int i = 0; i < bytesArray.Length; i++)
                    {
                        if (bytesArray[i] == 0x7e)
                        {
                            if (IsValid7EHeader(i))
                            {
                                sevenEIndexes.Add(i);
                                startSevenEFind = true;

                                int offset = 0;
                                _sourceAddress = GetGuardId(i, ref offset);
                                var dataSize = GetDataSize(i, offset);
                                if (dataSize == -1)
                                {
                                    LogBadPacketDataSize();
                                    ClearReceivedBytesStorage();
                                    return;
                                }
                                if (IsPacketSizeValid(i, dataSize))
                                {
                                    var buffer = HdlcPacket.HdlcToBytes(bytesArray, i, bytesArray.Length - i);
                                    if (!HdlcPacket.GetPacketCrcIsValid(buffer))
                                    {
                                        LogBadPacketCrc();
                                        ClearReceivedBytesStorage();
                                        return;
                                    }
                                }
                                else
                                {
                                    continue;
                                }
                            }
                            else if (startSevenEFind)
                            {
                                sevenEIndexes.Add(i);
                                startSevenEFind = false;
                            }
                        }
                    }
                    if (!AreSevenEIndexesValid(sevenEIndexes))
                    {
                        ClearReceivedBytesStorage();
                        return;
                    }
                    Log("4-Start-ProcessPackets");
                    ProcessPackets(sevenEIndexes);
                    Log("4-End-ProcessPackets");

                }
            }
            catch (Exception err)
            {
                Logger.Log(TraceEventType.Error, err.Message);
            }
        }

        /// <summary>
        /// Counts the events between two dates in the device's circular log and returns the index
        /// ranges in indexIntervalList. It reads device info first when MaxPointer is still 0, and
        /// calls GetLog(0) before searching.
        /// </summary>
        private int GetIndexesAndCountOfRecords(DateTime fromDate, DateTime toDate, out List<int> indexIntervalList)
        {
            try
            {
                indexIntervalList = new List<int>();
                if (MaxPointer == 0) ReadDevInfo();
                GetLog(0);
                var fromIndex = SearchEvent(fromDate);
                // A range that starts after the last event holds none.
                if (fromIndex == -1) return 0;
                var toIndex = SearchEvent(toDate);
                // When no event lies at or after toDate, the range runs up to the current
                // WriteIndex.
                if (toIndex == -1) toIndex = WriteIndex;

                if (toIndex > fromIndex)
                {
                    // Straight range: from 100 to 250 gives the list 100, 250 and a count of 150.
                    indexIntervalList.Add(fromIndex);
                    indexIntervalList.Add(toIndex);
                    return indexIntervalList[1] - indexIntervalList[0];
                }
                if (toIndex < fromIndex)
                {
                    // The range wraps past the end of the log. With MaxPointer 1000, from 900 to
                    // 50 gives 900, 1000, 0, 50 and a count of 100 + 50 = 150.
                    indexIntervalList.Add(fromIndex);
                    indexIntervalList.Add(MaxPointer);
                    indexIntervalList.Add(0);
                    indexIntervalList.Add(toIndex);
                    return indexIntervalList[3] - indexIntervalList[2] + (indexIntervalList[1] - indexIntervalList[0]);
                }
                // Equal indexes give 0 and leave the list empty, as does the early return above.
                return 0;
            }
            catch (Exception err)
            {
                Logger.Log(TraceEventType.Error, err.Message);
                throw;
            }
        }

        /// <summary>
        /// Same search and arithmetic as GetIndexesAndCountOfRecords, returning only the count.
        /// </summary>
        private int GetCountOfRecords(DateTime fromDate, DateTime toDate)
        {
            try
            {
                var indexIntervalList = new List<int>();
                if (MaxPointer == 0) ReadDevInfo();
                GetLog(0);
                var fromIndex = SearchEvent(fromDate);
                // A range that starts after the last event holds none.
                if (fromIndex == -1) return 0;
                var toIndex = SearchEvent(toDate);
                if (toIndex == -1) toIndex = WriteIndex;

                if (toIndex > fromIndex)
                {
                    indexIntervalList.Add(fromIndex);
                    indexIntervalList.Add(toIndex);
                    return indexIntervalList[1] - indexIntervalList[0];
                }
                if (toIndex < fromIndex)
                {
                    indexIntervalList.Add(fromIndex);
                    indexIntervalList.Add(MaxPointer);
                    indexIntervalList.Add(0);
                    indexIntervalList.Add(toIndex);
                    return indexIntervalList[3] - indexIntervalList[2] + (indexIntervalList[1] - indexIntervalList[0]);
                }
                return 0;
            }
            catch (Exception err)
            {
                Logger.Log(TraceEventType.Error, err.Message);
                throw;
            }
        }

        /// <summary>
        /// The index of the first event at or after the date (CommandId.SearchEvent), -1 when there is none.
        /// </summary>
        private int SearchEvent(DateTime dateTime)
        {
            byte[] data;
            // The command byte is followed by the date encoded by DateTimeToBytesNewGuardE3.
            SendCommandAndGetHdlcResult(new[] { (byte)CommandId.SearchEvent }.Concat(DateTimeToBytesNewGuardE3(dateTime)).ToArray(), out data, true, 1, 5, TimeToNextCommandByMilliSecond, false);
            if (data == null || data.Length == 0)
                throw ExceptionHelper("SearchEvent");
            // The reply must be exactly two bytes. Hdlc.BytesToInt32 turns them into the index,
            // and 0xFFFF is the no-match value.
            if (data.Length != 2)
                throw new InvalidRecordException("SearchEvent : Invalid Received Packet");
            var index = Hdlc.BytesToInt32(data);
            return index == 0xFFFF ? -1 : index;
        }

        /// <summary>
        /// Writes a receiver frame (8E ... 8E, given in hex) as it is, without HDLC framing, to the port or the socket.
        /// </summary>
        private void SetConstCommandToReciever(string hexCommand)
        {
            var frame = ConvertHexStringToByteArray(hexCommand);
            // USB devices write to _serialPort, and a null port sends nothing. Others go through
            // WriteNetwork.
            if (IsBasedOnUSB)
                _serialPort?.Write(frame, 0, frame.Length);
            else
                WriteNetwork(frame, 0, frame.Length);
        }

        /// <summary>
        /// Drops spaces, then parses each pair of characters in base 16. For example, 0A FF gives
        /// 0x0A, 0xFF. An odd leftover character is ignored, and a non-hex pair throws
        /// FormatException.
        /// </summary>
        private byte[] ConvertHexStringToByteArray(string hexString)
        {
            hexString = hexString.Replace(" ", string.Empty);
            var data = new byte[hexString.Length / 2];
            for (var i = 0; i < data.Length; i++)
            {
                data[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);
            }
            return data;
        }

        /// <summary>
        /// Any exception from Parse is logged and turned into false with a null result.
        /// </summary>
        public static bool TryParse(byte[] buffer, int offset, int count, out HdlcPacket result)
        {
            try
            {
                result = Parse(buffer, offset, count);
                return true;
            }
            catch(Exception err)
            {
                Logger.Log(TraceEventType.Error, err.Message);
                result = null;
                return false;
            }
        }

        /// <summary>
        /// Unescapes the frame and builds an HdlcPacket. It then requires the unescaped length to
        /// equal DataLength plus 7 and the CRC to match, throwing InvalidDataInRecordException
        /// otherwise. For example, 16 data bytes need 23 bytes.
        /// </summary>
        public static HdlcPacket Parse(byte[] buffer, int offset, int count)
        {
            // change hdlc packet with 7e control string to normal packet
            var packet = HdlcPacket.HdlcToBytes(buffer, offset, count);

            var hdlcPacket = new HdlcPacket(packet);
            int dataLength = hdlcPacket.DataLength;
            if (packet.Length - 7 != dataLength)//6+1 is 7eTA............DA crc AC 7e
                throw new InvalidDataInRecordException("Invalid Packet Lenght : " + Encoding.GetEncoding(1252).GetString(buffer));
            if (!HdlcPacket.GetPacketCrcIsValid(packet))
                throw new InvalidDataInRecordException("invalid packet crc : " + Encoding.GetEncoding(1252).GetString(buffer));
            return hdlcPacket;
        }

        /// <summary>
        /// Computes CRC-16 over every byte except the last two and hands back its bytes. For
        /// example, 0x1234 gives crcHigh 0x12 and crcLow 0x34.
        /// </summary>
        private static bool PacketCrcIsValid(IList<byte> buffer, out byte crcLow, out byte crcHigh)
        {
            var crc = CreateCrc16(buffer, 0, buffer.Count - 2);
            crcHigh = (byte)((crc >> 8) & 0xFF);
            crcLow = (byte)((crc) & 0xFF);
            return true;
        }

        /// <summary>
        /// Bitwise CRC-16 that starts at 0xFFFF, shifts right and XORs 0xA001 whenever a 1 bit is
        /// shifted out, with no final XOR. An empty range returns 0xFFFF.
        /// </summary>
        private static ushort CreateCrc16(IList<byte> buffer, int offset, int count)
        {
            ushort crc = 0xFFFF;
            // The loop compares i with count directly, so count acts as an exclusive end index; it
            // matches a length only when offset is 0, as in PacketCrcIsValid.
            for (var i = offset;i < count;i++)
            {
                crc ^= buffer[i];
                for (var j = 0; j < 8; j++)
                {
                    ushort temp = crc;
                    crc >>= 1;
                    if ((temp & 1) != 0) crc ^= 0xA001;
                }
            }
            return crc;
        }
    }
}
