/*
 * Reads and configures a time clock through a partial Clock class, mostly by sending HDLC byte
 * commands and, for a few calls, text commands ended by a carriage return. Attendance records
 * arrive in batches: HdlcGetRecord cuts a reply into HdlcRecordLen slices held in _records, and
 * HdlcNextRecord drops one slice at a time and fetches again when the last one goes.
 * _hdlcReadPointerOffset and _lastRecordOffsetForSetPointer count the consumed slices so a failed
 * fetch can move the device read pointer back. Every record, dump, date and login reply passes
 * through SetRecivedPacketBasedOnDeviceModel, which strips a header that depends on _deviceModel;
 * that field is loaded lazily through GetModel. Parameter getters and setters all go through
 * ReadHdlcParameter (0x51) or WriteHdlcParameter (0x50), and GetEnumerator loops over IsEmpty,
 * GetRecord and NextRecord.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Diagnostics;
using System.Data;
using TorleTor.Exceptions;

namespace TorleTor
{
    public partial class Clock : Device
    {
        #region Private methods

        /// <summary>
        /// Fills the _records buffer from the device only when it is empty, sending 0x21 when
        /// useCtrlIAndC is true and 0x20 otherwise. Only the 0x20 form returns a parsed record. The
        /// 0x21 form just refills the buffer and returns null. An empty reply to 0x21 triggers
        /// attempts to move the read pointer back and returns null, while an empty reply to 0x20
        /// throws InvalidRecordException.
        /// </summary>
        private Record HdlcGetRecord(bool useCtrlIAndC)
        {
            Record record = null;

            // With records still buffered, the device is not contacted and the first buffered
            // slice is parsed below.
            if (_records.Count == 0)
            {
                int readPointer = GetReadPointer() + _hdlcReadPointerOffset;
                // The consumed-record count from HdlcNextRecord is cleared on every refill
                // attempt. _lastRecordOffsetForSetPointer still holds it for the step-back below.
                _hdlcReadPointerOffset = 0;
                byte[] result = _connection.SendCommandAndGetHdlcResult(useCtrlIAndC ? new byte[] {0x21} : new byte[] {0x20});
                if ((result == null) ||
                    (result.Length == 0))
                {
                    if (useCtrlIAndC)
                    {
                        try
                        {
                            // Because the test is ++nthTry < maxRetry, the loop body runs for
                            // nthTry 1 through 9, so there are at most nine attempts with a 200 ms
                            // pause after each failed one.
                            const int maxRetry = 10;
                            int nthTry = 0;
                            while (++nthTry < maxRetry)
                            {
                                readPointer = GetReadPointer();
                                // Steps the pointer back by the number of records consumed since
                                // the last successful fetch, or by 1 when that count is zero. For
                                // example, pointer 100 with three consumed records sets 97.
                                if (SetReadPointer(readPointer - (_lastRecordOffsetForSetPointer > 0 ? _lastRecordOffsetForSetPointer : 1)))
                                {
                                    Logger.LogSpecific(TraceEventType.Verbose, string.Format("Ip : {0} - Clock::SetReadPointer to : {1} - Nth : {2}\n ", _connection, readPointer - 1, nthTry));
                                    // A successful step-back clears both the offset and the error
                                    // flag, so the next HdlcNextRecord refill takes the normal
                                    // 0x21 path.
                                    _lastRecordOffsetForSetPointer = 0;
                                    _nextRecordIsError = false;
                                    break;

                                }
                                Thread.Sleep(200);
                            }
                        }
                        catch (Exception set_pointerEx)
                        {
                            // An exception from GetReadPointer or SetReadPointer sets
                            // _nextRecordIsError. HdlcNextRecord then refills with 0x20 instead of
                            // 0x21.
                            _nextRecordIsError = true;
                            Logger.LogSpecific(TraceEventType.Error, "Ip : " + _connection + " - Clock::SetReadPointer Error. " + set_pointerEx.ToString());

                        }



                        Logger.LogSpecific(TraceEventType.Verbose, "Ip : " + _connection + " - Clock::HdlcGetRecord(true) return null. ");
                        // Null is returned whether or not the pointer was moved back, so the
                        // buffer stays empty.
                        return null;
                    }


                    // For the 0x20 form an empty reply is treated as an invalid record.
                    throw new InvalidRecordException(string.Empty);
                }

                // Builds a space-separated hex dump for the log, for example bytes 0A FF become
                // "0A FF".
                var s = result.Select(b => b.ToString("X2")).ToArray();
                string sResult = string.Join(" ", s);
                Logger.LogSpecific(TraceEventType.Information, "HdlcGetRecord(" + (useCtrlIAndC ? "0x21" : "0x20") + ")-> Ip : " + _connection + " - ReadHdlcParameter bytes : " + sResult);

                // A reply longer than one byte is record data. After the model header is stripped
                // it is cut into whole HdlcRecordLen slices, and a trailing partial slice is
                // dropped. For example, a payload two records and three bytes long yields two
                // records.
                if (result.Length > 1)
                {
                    result = SetRecivedPacketBasedOnDeviceModel(result);

                    int i = 0;
                    while (i + HdlcRecordLen <= result.Length)
                    {
                        var b = new byte[HdlcRecordLen];
                        Array.Copy(result, i, b, 0, HdlcRecordLen);
                        _records.Add(b);
                        i += HdlcRecordLen;
                    }

                    // The empty status is stored together with the tick count at which it was
                    // learned.
                    _lastGetRecordIsEmptyStatus = false;
                    _lastGetRecordIsEmptyStatusTickCount = Environment.TickCount;
                }
                else if (result.Length == 1)
                {
                    // A one-byte reply is a status code, and only NoData marks the device as
                    // empty.
                    _lastGetRecordIsEmptyStatus = (Hdlc.GetResultType(result) == HdlcResults.NoData);
                    _lastGetRecordIsEmptyStatusTickCount = Environment.TickCount;
                }

                try
                {
                    Logger.LogSpecific(TraceEventType.Information, string.Format("HdlcGetRecord({0})", useCtrlIAndC));
                    // Caches the device read pointer after each fetch. A failure gets one more try
                    // after 100 ms. If both fail they are only logged, and _hdlcReadPointer keeps
                    // its earlier value.
                    _hdlcReadPointer = GetReadPointer();
                }
                catch (Exception exGetReadPointerError)
                {
                    Logger.LogSpecific(TraceEventType.Information, string.Format("HdlcGetRecord({0})\r\n error : {1}", useCtrlIAndC, exGetReadPointerError.Message));
                    Thread.Sleep(100);
                    try
                    {
                        _hdlcReadPointer = GetReadPointer();
                    }
                    catch (Exception callAgainException)
                    {
                        Logger.LogSpecific(TraceEventType.Error, "Clock::GetReadPointer try again Error. " + callAgainException.ToString());

                    }

                    Logger.LogSpecific(TraceEventType.Error, "Clock::GetReadPointer Error. " + exGetReadPointerError.ToString());

                }
            }

            // The first buffered slice is parsed on each call and is not removed. Repeated calls
            // without HdlcNextRecord therefore parse the same record again.
            if ((_records.Count > 0) && (!useCtrlIAndC))
            {
                record = ProccessRecordData(_records[0]);

            }

            return record;
        }

        /// <summary>
        /// Drops the first buffered record and counts it in _hdlcReadPointerOffset, mirroring the
        /// count into _lastRecordOffsetForSetPointer. When the removed record was the last one, it
        /// refills at once. With an empty buffer it does nothing.
        /// </summary>
        private void HdlcNextRecord()
        {
            if (_records.Count > 0)
            {
                if (_records.Count == 1)
                {
                    _records.RemoveAt(0);
                    // For example, three buffered records consumed in turn give offsets 1, 2 and
                    // 3. The third removal starts a refill that reads the pointer plus 3 and, if
                    // the reply is empty, sets the pointer 3 back.
                    _hdlcReadPointerOffset++;
                    _lastRecordOffsetForSetPointer = _hdlcReadPointerOffset;
                    if (_nextRecordIsError)
                    {
                        _nextRecordIsError = false;
                        // After a pointer error the refill uses 0x20, which throws on an empty
                        // reply. In that case the log line below does not run.
                        HdlcGetRecord(false);
                        Logger.Log(TraceEventType.Error, "HdlcNextRecord has Error. ");
                    }
                    else
                        HdlcGetRecord(true);
                }
                else
                {
                    _records.RemoveAt(0);
                    _hdlcReadPointerOffset++;
                    _lastRecordOffsetForSetPointer = _hdlcReadPointerOffset;
                }
            }
        }

        /// <summary>
        /// Turns a five-character time such as "08:30" into "0830" by dropping the middle
        /// character. An empty string or any other length gives "FFFF".
        /// </summary>
        private static string FormatTime(string time)
        {
            return (time == string.Empty || time.Length != 5 ? "FFFF" : time.Substring(0, 2) + time.Substring(3, 2));
        }

        /// <summary>
        /// Dumps count records from startAddress with command 0x22, followed by the first three
        /// bytes of Hdlc.Int32ToBytes for the address and then for the count. Frames are read until
        /// count slices have been seen or a frame is missing or empty. Parsed records are returned,
        /// and unparsable slices go to badRecords.
        /// </summary>
        private List<ClockRecord> HdlcDump(int startAddress, int count, out List<string> badRecords)
        {
            // Loads the model before the dump command is sent, so the lazy GetModel exchange in
            // SetRecivedPacketBasedOnDeviceModel does not run in the middle of the streamed
            // frames.
            if (_deviceModel == string.Empty)
        {
            _deviceModel = GetModel(); 
        }


            var records = new List<ClockRecord>();
            badRecords = new List<string>();

            var command = new byte[7];
            command[0] = 0x22;
            byte[] startAddressBytes = Hdlc.Int32ToBytes(startAddress);
            byte[] countBytes = Hdlc.Int32ToBytes(count);
            Array.Copy(startAddressBytes, 0, command, 1, 3);
            Array.Copy(countBytes, 0, command, 4, 3);
            // One buffer is reused for every slice, each slice overwriting the previous one.
            var recordBytes = new byte[HdlcRecordLen];
            int i = 0;
      

            _connection.SendCommand(command);
            
           
            // i counts bad slices as well as parsed ones. A whole frame is processed before the
            // test, so i can pass count. One-byte frames add nothing and the loop keeps reading.
            while (i < count)
            {
                byte[] result;
                HdlcPacket packet = _connection.GetHdlcPacket(out result );
                // The out array filled by GetHdlcPacket is replaced by the packet's data, and a
                // null packet ends the dump.
                result = packet != null ? packet.GetData() : null;

                if ((result == null) ||
                    (result.Length == 0))
                {
                    break;
                }

                if (result.Length > 1)
                {
                    result = SetRecivedPacketBasedOnDeviceModel(result);

                    int j = 0;
                    // Each HdlcRecordLen-byte slice becomes one record (a trailing partial one is
                    // dropped). Slices that fail to parse are kept as Windows-1252 text in
                    // badRecords, so the caller can report them.
                    while (j + HdlcRecordLen <= result.Length)
                    {
                        Array.Copy(result, j, recordBytes, 0, HdlcRecordLen);
                        i++;
                        ClockRecord r;
                        if (TryParseHdlcRecord(recordBytes, out r))
                            records.Add(r);
                        else
                        {
                            
                            badRecords.Add(Encoding.GetEncoding(1252).GetString(recordBytes));
                        }
                        j += HdlcRecordLen;
                    }

                    _lastGetRecordIsEmptyStatus = false;
                    _lastGetRecordIsEmptyStatusTickCount = Environment.TickCount;
                }

                // Lets the Windows Forms message loop run between frames while the dump blocks on
                // I/O.
                Application.DoEvents();
            }

            return records;
        }

        /// <summary>
        /// Parses one record of a dump. The R2 parse flag needs "R2" after position 0 in
        /// _hdlcDevModel. A model string that starts with "R2" does not set it.
        /// </summary>
        protected virtual bool TryParseHdlcRecord(byte[] data, out ClockRecord record)
        {
            return ClockRecord.TryParseHdlc(data, out record, !string.IsNullOrEmpty(_hdlcDevModel) && _hdlcDevModel.IndexOf("R2") > 0, _hdlcDevModel);
        }

        /// <summary>
        /// Same dump as the list-returning overload, with the results in out parameters. It returns
        /// true whenever it returns normally, and errors surface only as exceptions.
        /// </summary>
        private bool HdlcDump(int startAddress, int count, out List<ClockRecord> records, out List<string> badRecords)
        {
            if (_deviceModel == string.Empty)
            {
                _deviceModel = GetModel();
            }


            records = new List<ClockRecord>();
            badRecords = new List<string>();

            var command = new byte[7];
            command[0] = 0x22;
            byte[] startAddressBytes = Hdlc.Int32ToBytes(startAddress);
            byte[] countBytes = Hdlc.Int32ToBytes(count);
            Array.Copy(startAddressBytes, 0, command, 1, 3);
            Array.Copy(countBytes, 0, command, 4, 3);
            var recordBytes = new byte[HdlcRecordLen];
            int i = 0;


            _connection.SendCommand(command);


            while (i < count)
            {
                byte[] result;
                HdlcPacket packet = _connection.GetHdlcPacket(out result);
                result = packet != null ? packet.GetData() : null;

                if ((result == null) ||
                    (result.Length == 0))
                {
                    break;
                }

                if (result.Length > 1)
                {
                    result = SetRecivedPacketBasedOnDeviceModel(result);

                    int j = 0;
                    while (j + HdlcRecordLen <= result.Length)
                    {
                        Array.Copy(result, j, recordBytes, 0, HdlcRecordLen);
                        i++;
                        ClockRecord r;
                        if (TryParseHdlcRecord(recordBytes, out r))
                            records.Add(r);
                        else
                        {

                            badRecords.Add(Encoding.GetEncoding(1252).GetString(recordBytes));
                        }
                        j += HdlcRecordLen;
                    }

                    _lastGetRecordIsEmptyStatus = false;
                    _lastGetRecordIsEmptyStatusTickCount = Environment.TickCount;
                }

                // Keeps the Windows Forms message loop responsive between frames.
                Application.DoEvents();
            }

            return true;
        }

        /// <summary>
        /// Sends 0x03 0x00, strips the model header and decodes the reply with
        /// Hdlc.BytesToDateTime. A null or empty reply throws InvalidRecordException.
        /// </summary>
        private DateTime HdlcGetDateTime()
        {
            byte[] result = _connection.SendCommandAndGetHdlcResult(new byte[] { 0x03, 0 }); 
            result = SetRecivedPacketBasedOnDeviceModel(result);
            if ((result == null) ||
                (result.Length == 0))
                throw new InvalidRecordException(string.Empty);

            return Hdlc.BytesToDateTime(result);
        }

        /// <summary>
        /// Logs in with a numeric password sent as 0x09 0x01 plus the four bytes of the uint in
        /// BitConverter order. Text that is not a valid uint (negative, non-numeric or too large)
        /// returns false without contacting the device. For example, "1234" is 0x000004D2, sent as
        /// D2 04 00 00 on a little-endian machine. A reply starting 00 01 means success.
        /// </summary>
        public bool StzLogin(string password)
        {
            var cmd = new byte[] { 0x09, 1, 0, 0, 0, 0 };
            uint intPass = 0;
            if (!uint.TryParse(password, out intPass))
                return false;

            byte[] passwordBytes = BitConverter.GetBytes(intPass);
            Array.Copy(passwordBytes, 0, cmd, 2, 4);
            byte[] result = _connection.SendCommandAndGetHdlcResult(cmd);
            result = SetRecivedPacketBasedOnDeviceModel(result);
            if ((result == null) || (result.Length == 0))
                throw new InvalidRecordException(string.Empty);

            return (result[0] == 0x00 && result[1] == 0x01);
        }

        /// <summary>
        /// Sends 0x09 0x00 and reports success when the stripped reply starts 00 00.
        /// </summary>
        public bool StzLogOut()
        {
            var cmd = new byte[] { 0x09, 0 };
            byte[] result = _connection.SendCommandAndGetHdlcResult(cmd);

            result = SetRecivedPacketBasedOnDeviceModel(result);
            if ((result == null) || (result.Length == 0))
                throw new InvalidRecordException(string.Empty);

            return (result[0] == 0x00 && result[1] == 0x00);
        }

        /// <summary>
        /// Sends a bare 0x09 and returns true when the stripped reply starts 01 09.
        /// </summary>
        private bool HdlcStzLogin()
        {            
            byte[] result = _connection.SendCommandAndGetHdlcResult(new byte[] { 0x09 });

            result = SetRecivedPacketBasedOnDeviceModel(result);

            if ((result == null) || (result.Length == 0))
                throw new InvalidRecordException(string.Empty);

            return (result[0] == 0x01 && result[1] == 0x09);
        }

        /// <summary>
        /// Fixes the model as "ST_Elite". SetRecivedPacketBasedOnDeviceModel then takes its
        /// ST_ELITE branch and never needs to call GetModel.
        /// </summary>
        public void SetStz()
        {
            _deviceModel = "ST_Elite"; 
        }
        /// <summary>
        /// Strips a model-specific header from a reply. An ST-PRO R2 packet is returned unchanged,
        /// ST SHINE and ST_ELITE packets lose a leading 58 59 5A, and any other model loses a
        /// leading 58 59. Null or one-byte packets pass through untouched, as do packets without
        /// the expected header. The checks run in this order, so an ST-PRO R2 model never reaches
        /// the later tests.
        /// </summary>
        private byte[] SetRecivedPacketBasedOnDeviceModel(byte[] packet)
        {
            if (packet == null || packet.Length < 2)
                return packet;
            if (_deviceModel == string.Empty)
            {
                _deviceModel = GetModel(); 
            }

            if (_deviceModel.ToUpper().Contains("ST-PRO R2"))
            {
                return packet;
            }
            // Underscores and dashes are removed before the test, so "ST-Shine" and "ST_SHINE"
            // both match.
            if (_deviceModel.ToUpper().Replace("_", "").Replace("-", "").Contains("STSHINE"))
            {
                if (packet.Length < 3)
                    return packet;
                // Only a packet that starts with 58 59 5A loses those 3 bytes. For example,
                // 58 59 5A 01 02 becomes 01 02.
                if (packet[0] != 0x58 || packet[1] != 0x59 || packet[2] != 0x5A)
                    return packet;
                // Array.Resize allocates a new, shorter array, so the caller's original packet is
                // left unchanged and the returned array is a different object.
                var payload = new byte[packet.Length - 3];
                Array.Copy(packet, 3, payload, 0, packet.Length - 3);
                Array.Resize(ref packet, packet.Length - 3);
                Array.Copy(payload, 0, packet, 0, payload.Length);
                return packet;
            }
            if (_deviceModel.ToUpper().Contains("ST_ELITE"))
            {
                if (packet.Length == 4)
                {
                    // The four-byte login-required reply is checked before the header test because
                    // it does not start with 58 59 5A, and it raises DeviceLoginExeption.
                    if(packet[0] == 0x08 && packet[1] == 0x25 &&
                        packet[2] == 0xFE && packet[3] == 0xA9)
                    {
                        throw new TorleTor.Exceptions.DeviceLoginExeption("Device needed login  ...");
                    }
                }

                if (packet.Length < 3)
                    return packet;
                if (packet[0] != 0x58 || packet[1] != 0x59 || packet[2] != 0x5A)
                    return packet;
                var payload = new byte[packet.Length - 3];
                Array.Copy(packet, 3, payload, 0, packet.Length - 3);
                Array.Resize(ref packet, packet.Length - 3);
                Array.Copy(payload, 0, packet, 0, payload.Length);
                return packet;

            }
            else
            {
                // STZ
                if (packet[0] != 0x58 || packet[1] != 0x59)
                    return packet;

                // The guard at the top ensures at least two bytes here. For example, 58 59 00 01
                // becomes 00 01, and a bare 58 59 becomes an empty array.
                var payload = new byte[packet.Length - 2];
                Array.Copy(packet, 2, payload, 0, packet.Length - 2);
                Array.Resize(ref packet, packet.Length - 2);
                Array.Copy(payload, 0, packet, 0, payload.Length);
                return packet;
            }

        }
        /// <summary>
        /// Sends 0x04 followed by Hdlc.DateTimeToBytes and throws HardwareException unless the
        /// reply's result type is Success. This reply is not passed through the model header
        /// stripping.
        /// </summary>
        private void HdlcSetDateTime(DateTime dateTime)
        {
            byte[] bytesDateTime = Hdlc.DateTimeToBytes(dateTime);
            var cmd = new byte[bytesDateTime.Length + 1];
            cmd[0] = 0x04;
            Array.Copy(bytesDateTime, 0, cmd, 1, bytesDateTime.Length);
            byte[] result = _connection.SendCommandAndGetHdlcResult(cmd);
            if (Hdlc.GetResultType(result) != HdlcResults.Success)
                throw new HardwareException("Set DateTime Error");
        }

        #region Read/Write methods

        // Device info item parser
        private static string GetDevInfoItem(IList<string> items, string itemName)
        {
            // Returns the whole first item that contains itemName anywhere in it, not just the
            // value after the name. Returns an empty string when no item matches.
            for (int i = 0; i < items.Count; i++)
                if (items[i].IndexOf(itemName) >= 0) return items[i];
            return string.Empty;
        }
        /// <summary>
        /// Sends 0x01, decodes the reply as Windows-1252 text and splits it on ';'. The first field
        /// becomes the model and the others are found by substring. For example, "A;Ver 1;Rec 2"
        /// gives model "A", version "Ver 1", memory "Rec 2" and camera "". A null or empty reply
        /// throws InvalidRecordException.
        /// </summary>
        private void ReadDevInfo()
        {
            byte[] result = _connection.SendCommandAndGetHdlcResult(new byte[] { 0x01 });
            if ((result == null) ||
                (result.Length == 0))
                throw new InvalidRecordException(string.Empty);

            string[] devInfo = Encoding.GetEncoding(1252).GetString(result).Split(new[] { ';' });

            _hdlcDevModel = devInfo[0];
            _hdlcDevVer = GetDevInfoItem(devInfo, "Ver");
            _hdlcDevMem = GetDevInfoItem(devInfo, "Rec");
            _hdlcDevCam = GetDevInfoItem(devInfo, "CAM");
        }

        private string HdlcGetFirmwareVersion()
        {
            // Each call asks the device again instead of reusing the cached fields.
            ReadDevInfo();
            return _hdlcDevVer;
        }

        private string HdlcGetModel()
        {
            ReadDevInfo();
            return _hdlcDevModel;
        }

        private void HdlcCheckClockCaptureImageCapability()
        {
            try
            {
                ReadDevInfo();
                // Capability is true only when the matched item is exactly "CAM". Because
                // GetDevInfoItem returns the whole item, an item such as "CAM 1" gives false.
                _clockHasCaptureImageCapability = (_hdlcDevCam == "CAM");
            }
            catch
            {
                // A failure flags that the check must be repeated and then rethrows the original
                // exception.
                _mustCheckClockHasCaptureImageCapability = true;
                throw;
            }
        }

        private string ReadParameter(string parameter)
        {
            // Sends the text command ended by a carriage return and returns only the packet data
            // that Protocol.GetPacketData extracts.
            string result = _connection.SendCommandAndGetResult(parameter, "\r");
            return Protocol.GetPacketData(result);
        }

        private string WriteParameter(string parameter)
        {
            // Works exactly like ReadParameter. The separate name only marks intent at call sites.
            string result = _connection.SendCommandAndGetResult(parameter, "\r");
            return Protocol.GetPacketData(result);
        }

        private int ReadIntParameter(string parameter)
        {
            int value;
            // An unparsable reply leaves value at 0, so a failed read cannot be told apart from a
            // real 0.
            Int32.TryParse(ReadParameter(parameter), out value);
            return value;
        }

        internal byte[] ReadHdlcParameter(HdlcParameters parameter)
        {
            return ReadHdlcParameter(parameter, -1);
        }


        /// <summary>
        /// Builds 0x51, the parameter id, and an index byte only when index is 0 or more. The index
        /// is truncated to a byte, so 300 is sent as 44. A null reply throws, while an empty one is
        /// returned as is.
        /// </summary>
        internal byte[] ReadHdlcParameter(HdlcParameters parameter, int index)
        {
            var command = new byte[index < 0 ? 2 : 3];
            command[0] = 0x51;
            command[1] = (byte)parameter;
            if (index >= 0) command[2] = (byte)index;
            byte[] result = _connection.SendCommandAndGetHdlcResult(command);
            if (result == null)
                throw new InvalidRecordException(string.Empty);
            return result;
        }

        internal bool WriteHdlcParameter(HdlcParameters parameter, byte[] value)
        {
            return WriteHdlcParameter(parameter, -1, value);
        }

        /// <summary>
        /// Builds 0x50, the parameter id, an optional index byte and the value bytes. For example,
        /// value {1} with no index is sent as 50, id, 01. The method returns true only when the
        /// reply's result type is Success.
        /// </summary>
        internal bool WriteHdlcParameter(HdlcParameters parameter, int index, byte[] value)
        {
            var command = new byte[index < 0 ? value.Length + 2 : value.Length + 3];
            command[0] = 0x50;
            command[1] = (byte)parameter;
            if (index >= 0)
            {
                command[2] = (byte)index;
                Array.Copy(value, 0, command, 3, value.Length);
            }
            else
                Array.Copy(value, 0, command, 2, value.Length);

            byte[] result = _connection.SendCommandAndGetHdlcResult(command);
            return (Hdlc.GetResultType(result) == HdlcResults.Success);
        }

        /// <summary>
        /// Polls GetDateTime every 50 ms until it succeeds. Each round gives up once ReadTimeout
        /// milliseconds have passed, and there are up to RetryCount rounds. Every exception from
        /// GetDateTime counts as not ready. Returns whether any poll succeeded.
        /// </summary>
        private bool WaitForClockToBeReady()
        {
            var ok = false;
            for (var tries = 0; tries < _connection.RetryCount; tries++)
            {
                int tickCount = Environment.TickCount;
                while (true)
                {

                    try
                    {
                        var date = GetDateTime();
                        // Clock is ready
                        ok = true;
                    }
                    catch
                    {
                        
                    }
                    if (ok) break;
                    var timeout = false;
                    int ct = Environment.TickCount;
                    // When the tick count has not changed since the round began, neither branch
                    // sets timeout and polling continues.
                    if (ct > tickCount)
                        timeout = ((ct - tickCount) >= _connection.ReadTimeout);
                    else if (ct < tickCount)
                        timeout = ((int.MaxValue - tickCount + ct) >= _connection.ReadTimeout);
                    if (timeout) break;
                    Thread.Sleep(50);
                }
                if (ok) break;
            }

            return ok;
        }

        /// <summary>
        /// Maps the first reply byte to a flag: 0 gives false and 1 gives true. An empty reply or
        /// any other byte throws HardwareException.
        /// </summary>
        private bool GetClockStateParameter(HdlcParameters parameter)
        {
            byte[] value = ReadHdlcParameter(parameter);
            if (value.Length == 0)
                throw new HardwareException("Unknown Clock Command");
            switch (value[0])
            {
                case 0x00:
                    return false;
                case 0x01:
                    return true;
                default:
                    throw new HardwareException("Unknown Clock State");
            }
        }

        private bool SetClockStateParameter(HdlcParameters parameter, bool enable)
        {
            return WriteHdlcParameter(parameter, new[] { (byte)(enable ? 0x01 : 0x00) });
        }

        /// <summary>
        /// Writes a 14-byte SetupPassword payload. Bytes 0–3 hold the new password, bytes 4–9 are
        /// zero and bytes 10–13 hold the old password, both in BitConverter byte order.
        /// </summary>
        public bool SetStzPassword(uint oldPassWord, uint password)
        {
            byte[] payload = BitConverter.GetBytes(password);
            System.Array.Resize(ref payload, 14);

            byte[] oldPasswordBytes = BitConverter.GetBytes(oldPassWord);
            Array.Copy(oldPasswordBytes, 0, payload, 10, 4);

            payload[4] = 0x00;
            payload[5] = 0x00;
            payload[6] = 0x00;
            payload[7] = 0x00;
            payload[8] = 0x00;
            payload[9] = 0x00;

            return WriteHdlcParameter(HdlcParameters.SetupPassword, payload);
        }

        

        private int GetClockNumberParameter(HdlcParameters parameter)
        {
            byte[] value = ReadHdlcParameter(parameter);
            return Hdlc.BytesToInt32(value);
        }

        private string GetClockStringParameter(HdlcParameters parameter)
        {
            byte[] value = ReadHdlcParameter(parameter);
            return Hdlc.BytesToString(value);
        }

        private int GetClockNumberParameter(HdlcParameters parameter, int index)
        {
            byte[] value = ReadHdlcParameter(parameter, index);
            return Hdlc.BytesToInt32(value);
        }

        /// <summary>
        /// Sends the first len bytes of Hdlc.Int32ToBytes(value). A len larger than that array
        /// makes Array.Copy throw.
        /// </summary>
        private bool SetClockNumberParameter(HdlcParameters parameter, int value, int len)
        {
            byte[] bytesValue = Hdlc.Int32ToBytes(value);
            var newValue = new byte[len];
            Array.Copy(bytesValue, 0, newValue, 0, len);
            return WriteHdlcParameter(parameter, newValue);
        }

        /// <summary>
        /// Sends the bytes from Hdlc.StringToBytes unchanged, through a same-length copy.
        /// </summary>
        private bool SetClockStringParameter(HdlcParameters parameter, string value)
        {
            byte[] bytesValue = Hdlc.StringToBytes(value);
            var newValue = new byte[bytesValue.Length];
            Array.Copy(bytesValue, 0, newValue, 0, bytesValue.Length);
            return WriteHdlcParameter(parameter, newValue);
        }

        #endregion

        #region Sensor methods

      
        private bool ConnectDisconnectSensor(bool disconnect)
        {
            return ConnectDisconnectSensor(disconnect, false);
        }


        /// <summary>
        /// Routes the fingerprint sensor either to the PC or to the clock's main board. baudrate is
        /// ClockModeBaudrate when disconnecting and SensorModeBaudrate otherwise. Returns false
        /// when there is no Sensor.
        /// </summary>
        private bool ConnectDisconnectSensor(bool disconnect, bool tryToConnect)
        {
            if (Sensor == null)
                return false;
            // The sensor talks over its own copy of the clock's link, which must be open too.
            if (!Sensor.Connection.Connected)
                Sensor.Connection.Connect();
            var baudrate = disconnect ? ClockModeBaudrate : SensorModeBaudrate;
            // Connect sensor to PC
            if (PcToFPM)
            {
                // On the PC path, an IsBusy probe that does not throw counts as connected. A
                // disconnect is then performed if one was asked for, and the method returns true.
                try
                {
                    // Check the sensor connection
                    bool sensorBusy = Sensor.IsBusy();

                    if (disconnect)
                        DisconnectFromSensor(baudrate);
                    return true;
                }
                catch
                {
                    // A failed probe returns false unless tryToConnect is set. In that case
                    // PcToFPM is cleared and the main-board path below runs instead.
                    if (!tryToConnect)
                        return false;
                    else
                    {
                        PcToFPM = false;
                    }
                }
            }

            // Connect sensor to main board of clock
            if (!PcToFPM)
            {
                bool sensorStatus;
                bool success = TestConnection(false, false, out sensorStatus, true);
                // A true sensorStatus from TestConnection ends the attempt with false.
                if (sensorStatus)
                    return false;

                // Failure is retried once after switching the sensor away from the PC. Only with
                // tryToConnect is a baud-rate search tried as well.
                if (!success)
                {
                    SwitchFPMBetweenMainboardAndPC(false);
                    success = TestConnection(false, false, out sensorStatus, true);
                }

                if (!success && tryToConnect)
                    success = FindBaudRate() != 0;

                if (success)
                {
                    _firmwareVer = 0;
                    string firmwareVersion = GetFirmwareVersion();
                    string deviceModel = GetModel();

                    // The version is parsed from its fourth character on, so "Ver2.65" gives 2.65.
                    // An unparsable or too-short version leaves _firmwareVer at 0.
                    if (!string.IsNullOrEmpty(firmwareVersion) && firmwareVersion.Length > 3)
                        float.TryParse(firmwareVersion.Substring(3, firmwareVersion.Length - 3).Trim(), out _firmwareVer);

                    // Versions below 2.7 take the older routine unless the model contains "R2".
                    // For example, 2.65 on a model without R2 uses
                    // ConnectDisconnectClockSensor265, while 2.70, or any version on an R2 model,
                    // uses ConnectDisconnectClockSensor270.
                    if (_firmwareVer < 2.7 && deviceModel.IndexOf("R2") < 0)
                        return ConnectDisconnectClockSensor265(disconnect, tryToConnect, baudrate);

                    return ConnectDisconnectClockSensor270(disconnect, baudrate);

                }
            }

            return false;
        }

        #endregion

        #region Set methods

        /// <summary>
        /// Sets the user read pointer with the text command "AUR=&lt;addr&gt;" and is refused under
        /// HDLC. There are up to MaxBadRecordRetryCount attempts. An empty reply waits 50 ms before
        /// the next one, while a non-empty reply without "OK" retries at once. Returns false, after
        /// logging, when every attempt fails.
        /// </summary>
        private bool SetUserReadPointer(int addr)
        {
            if (IsHdlcProtocol())
                throw new HardwareException(NotSupported);
            bool setUserPointerOk = false;
            int nth_try = 0;
            while (nth_try < MaxBadRecordRetryCount)
            {
                string result = _connection.SendCommandAndGetResult("AUR=" + addr.ToString(), "\r");
                if (string.IsNullOrEmpty(result))
                {
                    Thread.Sleep(50);
                }
                else if (result.IndexOf("OK") >= 0)
                {
                    setUserPointerOk = true;
                    break;
                }
                nth_try++;
            }
            if (!setUserPointerOk)
            {
                Logger.Log(TraceEventType.Error, "Clock::SetUserReadPointer Error setUserPointerOk = false");
            }

            return setUserPointerOk;
        }

        private bool SetClockSerialNumberParameter(HdlcParameters parameter, long value, int len)
        {
            // Sends the first len bytes of Hdlc.Int64ToBytes(value). A len larger than that array
            // makes Array.Copy throw.
            byte[] bytesValue = Hdlc.Int64ToBytes(value);
            var newValue = new byte[len];
            Array.Copy(bytesValue, 0, newValue, 0, len);
            return WriteHdlcParameter(parameter, newValue);
        }


        /// <summary>
        /// A long value selects this overload over the int one. SetDeviceReset and
        /// SetFirewallStatus use it for their 8-byte forms.
        /// </summary>
        private bool SetClockParameter(HdlcParameters parameter, long value, int len)
        {
            byte[] bytesValue = Hdlc.Int64ToBytes(value);
            var newValue = new byte[len];
            Array.Copy(bytesValue, 0, newValue, 0, len);
            return WriteHdlcParameter(parameter, newValue);
        }

        #endregion

        #region Get () :()

        private int GetClockParameter(HdlcParameters parameter)
        {
            byte[] value = ReadHdlcParameter(parameter);
            return Hdlc.BytesToInt32(value);
        }

        private int GetClockParameter(HdlcParameters parameter, int index)
        {
            byte[] value = ReadHdlcParameter(parameter, index);
            return Hdlc.BytesToInt32(value);
        }

        /// <summary>
        /// An int value selects this overload, so the 4-byte reset, firewall and touch-key writes
        /// and the 2-byte port write go through Hdlc.Int32ToBytes.
        /// </summary>
        private bool SetClockParameter(HdlcParameters parameter, int value, int len)
        {
            byte[] bytesValue = Hdlc.Int32ToBytes(value);
            var newValue = new byte[len];
            Array.Copy(bytesValue, 0, newValue, 0, len);
            return WriteHdlcParameter(parameter, newValue);
        }

        private string ReadIOModeSetting()
        {
            // Sends 0x65 and returns the reply decoded as Windows-1252 text. A null or empty reply
            // throws InvalidRecordException.
            byte[] result = _connection.SendCommandAndGetHdlcResult(new byte[] { 0x65 });
            if ((result == null) ||
                (result.Length == 0))
                throw new InvalidRecordException(string.Empty);

            return Encoding.GetEncoding(1252).GetString(result);
        }

        private bool GetHdlcPCCheckState()
        {
            byte[] value = ReadHdlcParameter(HdlcParameters.MatchOnServer);
            if (value == null) return false;
            // Any nonzero first byte of the MatchOnServer reply counts as enabled.
            return (value[0] != 0);
        }

        private bool SetHdlcPCCheckState(bool enable)
        {
           return WriteHdlcParameter(HdlcParameters.MatchOnServer, new[] { (byte)(enable ? 0x01 : 0x00) });
        }

        private bool HdlcOpenGate()
        {
            // Sends 0x75 and reports success only when the reply's first byte is 0.
            byte[] result = _connection.SendCommandAndGetHdlcResult(new byte[] { 0x75 });
            if (result == null || result.Length == 0 || result[0] != 0)
                return false;
            return true;
        }

        #endregion

        #region base

        public override string ToString()
        {
            return this.Connection.ToString();
        }

        #endregion

        /// <summary>
        /// Writes the reset code from decimal text: 4 bytes through an int when bIsOldVersion is
        /// true, otherwise 8 bytes through a long. Text that Convert cannot parse throws.
        /// </summary>
        public bool SetDeviceReset(string dailyPass, bool bIsOldVersion = true)
        {
            if (!IsHdlcProtocol())
                throw new HardwareException(NotSupported);

            if (bIsOldVersion)
            {
                return SetClockParameter(HdlcParameters.ClockReset, Convert.ToInt32(dailyPass), 4);
            }
            return SetClockParameter(HdlcParameters.ClockReset, Convert.ToInt64(dailyPass), 8);

        }


        /// <summary>
        /// Asks for the number of log items of a type with 0xB9 and the first five bytes of
        /// Hdlc.Int64ToBytes(nItemType). Up to RetryCount tries are made, and the first non-empty
        /// reply sets the count. Zero is returned when all tries are empty or any exception occurs,
        /// so 0 cannot be told apart from a failure.
        /// </summary>
        public int GetLogDataCount(int nItemType)
        {
            if (!IsHdlcProtocol())
                throw new HardwareException(NotSupported);

            // Command 0xB9 followed by the low 5 bytes of the item type. The first non-empty reply
            // sets the count.
            var command = new byte[6];
            byte[] ItemType = Hdlc.Int64ToBytes(nItemType);
            int nDataCount = 0;

            try
            {
                command[0] = 0xB9;
                System.Array.Copy(ItemType, 0, command, 1, 5);

                if (_connection.Connected == false)
                    _connection.Connect();
                _connection.ClearInputBuffer(false);

                int retries = 0;
                while (retries < _connection.RetryCount)
                {
                    Logger.Log(TraceEventType.Verbose, "GetLogDataCount Try=" + retries);
                    byte[] result = _connection.SendCommandAndGetHdlcResult(command);

                    if ((result != null) && (result.Length > 0))
                    {
                        int nShiftCount = 0;
                        nDataCount = 0;
                        foreach (var temp in result)
                        {
                            // Reply bytes are assembled least significant first. For example, the
                            // reply 10 27 gives 0x10 | 0x27 << 8 = 10000.
                            nDataCount = nDataCount | (temp << nShiftCount);
                            nShiftCount += 8;
                        }
                        break;
                    }

                    retries++;
                }

                return nDataCount;

            }
            catch (Exception)
            {
                return 0;
            }

        }

        /// <summary>
        /// Requests log data of a type with 0xB7 and the first five bytes of
        /// Hdlc.Int64ToBytes(nItemType), reading the answer into picdata. Each try resends the
        /// command and hands the stream to GetHdlcImage, whose true or false result is returned as
        /// soon as it is not null.
        /// </summary>
        public bool GetLogData(int nItemType, out MemoryStream picdata)
        {
            if (!IsHdlcProtocol())
                throw new HardwareException(NotSupported);

            picdata = new MemoryStream();

            //Get Item Type Data to bytes
            var command = new byte[6];
            byte[] ItemType = Hdlc.Int64ToBytes(nItemType);

            bool withError = true;
            try
            {
                command[0] = 0xB7;
                System.Array.Copy(ItemType, 0, command, 1, 5);

                if (_connection.Connected == false)
                    _connection.Connect();

                // Drops any bytes still waiting on the link, so the first frame read belongs to
                // this request.
                _connection.ClearInputBuffer(false);

                int retries = 0;
                while (retries < _connection.RetryCount)
                {
                    Logger.Log(TraceEventType.Verbose, "Getting GetLogData Files Try=" + retries);

                    /*** try to send and get response of pic data ***/
                    if (_connection.SendCommand(command))
                    {
                        bool? bPicGetStatus = GetHdlcImage(ref picdata, out withError);
                        if (bPicGetStatus != null)
                            return (bool)bPicGetStatus;
                        else if (withError == false)
                            break;
                    }

                    retries++;
                }

                Logger.Log(TraceEventType.Verbose, withError ? "Getting Clock Log Files Completed With Error" : "Getting Clock Log Files Completed Successfully");

                // The value returned is the inverse of withError as last set by GetHdlcImage. Any
                // exception returns false.
                return (!withError);

            }//end try
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the blocks a clock sends after a 0xB7 request into data. Each HDLC frame holds one
        /// block: its number and payload length (2 bytes each, little-endian), the payload and the
        /// 8-bit sum of all bytes before it; a block shorter than MaxImagePacketSize is the last.
        /// True when all blocks arrived, false when the clock has no data (a lone NoData byte), and
        /// null with withError set when a block is missing, out of order or damaged: the caller
        /// then asks again.
        /// </summary>
        private bool? GetHdlcImage(ref MemoryStream data, out bool withError)
        {
            withError = true;
            // Each attempt starts from an empty stream, so data from a broken earlier attempt is
            // discarded.
            data.SetLength(0);
            for (int blockNumber = 0; ; blockNumber++)
            {
                var packet = _connection.GetHdlcPacket(out byte[] raw);
                var block = packet?.GetData();
                if (block != null && block.Length == 1 && Hdlc.GetResultType(block) == HdlcResults.NoData)
                {
                    withError = false;
                    return false;
                }
                if (block == null || block.Length < 5)
                    return null;
                // Header fields are little-endian. For example, 01 00 10 00 is block 1 with 16
                // payload bytes, so the whole frame must be 4 + 16 + 1 = 21 bytes.
                var length = block[2] | block[3] << 8;
                if ((block[0] | block[1] << 8) != blockNumber || block.Length != length + 5 || !IsValidImagePacket(block, length))
                {
                    // Leftover frames are flushed before null is returned, so the caller's next
                    // try starts on a fresh stream of blocks.
                    _connection.ClearInputBuffer(true);
                    return null;
                }
                data.Write(block, 4, length);
                // A block of exactly MaxImagePacketSize bytes is not the last, so the loop reads
                // another frame.
                if (length < MaxImagePacketSize)
                {
                    withError = false;
                    return true;
                }
            }
        }

        /// <summary>
        /// The state is written as a single byte through the public SetClockParameter overload,
        /// taking the first byte of Hdlc.Int32ToBytes(state).
        /// </summary>
        public bool SetDeviveVideoOutput(int state)
        {
            if (IsHdlcProtocol())
                return SetClockParameter(HdlcParameters.VideoOutput, state);
            else
                throw new HardwareException(NotSupported);

        }


        public NetworkType GetNetworkType()
        {
            if (IsHdlcProtocol())
            {
                // The parameter's int value is cast directly to NetworkType.
                return (NetworkType)GetClockNumberParameter(HdlcParameters.NetworkType);
            }
            else
                throw new HardwareException("Unknown SoundMessages Type");
        }
        public string GetIOModeSetting()
        {
            // Non-HDLC devices get an empty string instead of an exception.
            if (IsHdlcProtocol())
                return ReadIOModeSetting();
            else
                return string.Empty;
        }

        public bool GetClockStateParam(HdlcParameters hdlcParameters)
        {
            // Performs no protocol check itself and passes straight to GetClockStateParameter.
            return GetClockStateParameter(hdlcParameters);
        }



        public int GetTouchKeys()
        {
            if (IsHdlcProtocol())
                return Hdlc.BytesToInt32(ReadHdlcParameter(HdlcParameters.TouchKey));
            else
                throw new HardwareException(NotSupported);
        }

        public int GetSensorSetting(HdlcParameters param)
        {
            if (IsHdlcProtocol())
                return Hdlc.BytesToInt32(ReadHdlcParameter(param));
            throw new HardwareException(NotSupported);
        }

    public CardType GetCardType()
    {
      if (IsHdlcProtocol())
      {
        // The parameter's int value is cast directly to CardType.
        return (CardType)GetClockNumberParameter(HdlcParameters.CardType);
      }
      else
        throw new HardwareException("Unknown CardType Type");
    }


        public bool SetTouchKeys(string touchKeyCode)
        {
            // The decimal text goes through Convert.ToInt32 and is written as 4 bytes.
            if (IsHdlcProtocol())
                return SetClockParameter(HdlcParameters.TouchKey, Convert.ToInt32(touchKeyCode), 4);
            else
                throw new HardwareException(NotSupported);
        }

        public bool GetDayLightSaving(bool isForSTVision = false)
        {
            if (IsHdlcProtocol())
                return GetClockStateParam(HdlcParameters.DaylightSaving);
            else
            {
                // With isForSTVision the text query is skipped and the result is always true.
                // Otherwise the RDLS reply must equal "ENABLE" exactly.
                string result = "ENABLE";
                if (!isForSTVision)
                    result = ReadParameter("RDLS");

                return result == "ENABLE";
            }
        }


    public bool SetNetworkPort(int value)
    {
      if (IsHdlcProtocol())
        return SetClockParameter(HdlcParameters.Port, value, 2);
      else
        throw new HardwareException(NotSupported);
    }

    /// <summary>
    /// Handles the text and sizes like SetDeviceReset: 4 bytes through an int for the old version
    /// and 8 bytes through a long otherwise.
    /// </summary>
    public bool SetFirewallStatus(string firewallParam, bool bIsOldVersion = true)
    {
      if (!IsHdlcProtocol())
        throw new HardwareException(NotSupported);

      if (bIsOldVersion)
      {
        return SetClockParameter(HdlcParameters.FirewallStatus, Convert.ToInt32(firewallParam), 4);
      }
      return SetClockParameter(HdlcParameters.FirewallStatus, Convert.ToInt64(firewallParam), 8);

    }

    /// <summary>
    /// Writes a one-byte value for any parameter, taking the first byte of
    /// Hdlc.Int32ToBytes(nValueIndex).
    /// </summary>
    public bool SetClockParameter(HdlcParameters param, int nValueIndex)
    {
      if (IsHdlcProtocol())
        return SetClockParameter(param, nValueIndex, 1);
      else
        throw new HardwareException(NotSupported);
    }


    public bool SetDeviceSerial(long nDeviceSerialNo)
    {
    if (!IsHdlcProtocol())
        throw new HardwareException(NotSupported);

      // The serial number is written as 8 bytes from Hdlc.Int64ToBytes.
      return SetClockSerialNumberParameter(HdlcParameters.DeviceSerialNumber, nDeviceSerialNo, 8);

    }


        /// <summary>
        /// Sends a raw HDLC command after connecting if needed and clearing pending input, then
        /// returns the reply's result type. MaxPacketSize is raised to int.MaxValue first and stays
        /// raised after the call.
        /// </summary>
        public HdlcResults SendDataCommand(byte[] command)
        {
            if (_connection.Connected == false)
                _connection.Connect();

            _connection.ClearInputBuffer(false);
            if (_connection as TCPIPConnection != null)
                (_connection as TCPIPConnection).MaxPacketSize = int.MaxValue;
            else
                (_connection as SerialConnection).MaxPacketSize = int.MaxValue;
            byte[] result = _connection.SendCommandAndGetHdlcResult(command);
            return Hdlc.GetResultType(result);
        }

        #endregion

        /// <summary>
        /// Yields records until IsEmpty reports true, moving past each one. Each step calls the
        /// device, so enumerating blocks on I/O.
        /// </summary>
        public IEnumerator<Record> GetEnumerator()
        {
            while (!IsEmpty())
            {
                // The record is yielded before NextRecord runs, so the buffer advances only when
                // the caller asks for the next element.
                yield return GetRecord();
                NextRecord();
            }
        }

        public override bool IsEmpty()
        {
            if (IsHdlcProtocol())
                return HdlcIsEmpty();

            // In the text protocol, "A" asks whether records remain. One reply line is read over
            // RS232 and six otherwise. The raw reply is appended to LastReadData, empty packet
            // data throws InvalidRecordException, and "1" means empty.
            int lineCount = (Protocol is RS232 ? 1 : 6);
            string result = _connection.SendCommandAndGetResult("A", lineCount);
            _connection.LastReadData += result;
            result = Protocol.GetPacketData(result);

            if (string.IsNullOrEmpty(result))
            {
                Logger.Log(TraceEventType.Error,MethodBase.GetCurrentMethod().Name +":Packet Data: "+ result);
                throw new InvalidRecordException(result);
            }

            return result=="1";
        }

        public override void NextRecord()
        {
            if (IsHdlcProtocol())
            {
                HdlcNextRecord();
                return;
            }

            int lineCount = (Protocol is RS232 ? 1 : 6);
            // In the text protocol, "I" moves to the next record. The reply is read but not
            // checked.
            string result = _connection.SendCommandAndGetResult("I", lineCount);
        }
    }
}
