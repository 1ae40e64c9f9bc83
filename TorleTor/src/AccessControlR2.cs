/*
 * Drives an access-control terminal through a Connection. Most operations build a byte frame whose
 * first byte is an HdlcCommands code, send it with SendCommandAndGetHdlcResult, and then either
 * check the reply's result type or parse the reply into a user, time zone, holiday table, record
 * or number. Two text commands, "\x01" and "\x02", go through SendCommandAndGetResult instead, for
 * device information and the empty check. Event records are fetched in batches and held in
 * _records as 16-byte chunks: GetRecord reads the head of that buffer, and NextRecord drops it,
 * asking for a new batch with PollRecord when the last one goes. Device parameters share one pair
 * of read and write helpers keyed by AccessControlR2Parameters. Most write operations return true
 * or throw HardwareException, while the parameter setters return false when the device rejects the
 * write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;

namespace TorleTor
{
    public class AccessControlR2 : Device
    {
        /// <summary>
        /// Command codes sent as the first byte of each HDLC frame. They fall in blocks of sixteen:
        /// 16 to 21 for users, 32 to 37 for time zones, 48 to 53 for holiday tables, 64 to 69 for
        /// records and events, and 80 to 81 for parameters.
        /// </summary>
        private enum HdlcCommands : byte
        {
            GetDateTime = 3,
            SetDateTime = 4,
            CreateUser = 16,
            DeleteUser = 17,
            EraseUsers = 18,
            GetUser = 19,
            GetUsersList = 20,
            GetMemoryStatus = 21,
            AddTimeZone = 32,
            DeleteSingleTimeZone = 33,
            EraseTimeZones = 34,
            GetTimeZone = 35,
            GetTimeZonesList = 36,
            GetTimeZoneStatus = 37,
            AddHolidayTable = 48,
            DeleteSingleHolidayTable = 49,
            EraseHolidayTables = 50,
            GetHolidayTable = 51,
            GetHolidayTablesList = 52,
            GetHolidayTableStatus = 53,
            DumpRecords = 64,
            /// <summary>
            /// Has the same value as DumpRecords, so Dump's addressed request and GetRecord's
            /// one-byte request both start with code 64. They differ only in the four address bytes
            /// that Dump appends.
            /// </summary>
            DumpMemory = 64,
            PollRecord = 65,
            EraseEvents = 66,
            GetEventsStatus = 69,
            ReadParameter = 80,
            WriteParameter = 81
        }

        /// <summary>
        /// Connect is called last, after the connection and the HDLC protocol settings (addresses
        /// and encryption mode) have been handed to the base class through SetConnection and
        /// SetProtocol.
        /// </summary>
        public AccessControlR2(Connection connection, int sourceAddress, int destAddress, EncryptionMode encryptionMode)
        {
            SetConnection(connection);
            SetProtocol(ProtocolType.Hdlc, sourceAddress, destAddress, encryptionMode);
            _connection.Connect();

            Logger.Log(TraceEventType.Verbose, "Create PosDevice Successfully.");
        }

        /// <summary>
        /// Uses source and destination address 1 with no encryption.
        /// </summary>
        public AccessControlR2(Connection connection)
            : this(connection, 1, 1, EncryptionMode.None)
        {
        }

        /// <summary>
        /// Buffer of raw 16-byte records from the last batch request. Index 0 is the current
        /// record, which GetRecord parses and NextRecord removes. While the buffer is non-empty,
        /// IsEmpty answers without asking the device.
        /// </summary>
        readonly List<byte[]> _records = new List<byte[]>();
        /// <summary>
        /// Holds the second character of the reply to the "\x02" empty check, stored by IsEmpty.
        /// </summary>
        byte _lastExecutedCommandCode;

        /// <summary>
        /// Filled by ReadDevInfo from the ';'-separated device information reply. GetModel and
        /// GetFirmwareVersion each trigger a fresh read, so nothing is reused between calls.
        /// </summary>
        string _hdlcDevModel;
        string _hdlcDevVer;
        string _hdlcDevMem;
        string _hdlcDevCam;

        public override DateTime GetDateTime()
        {
            Logger.Log(TraceEventType.Verbose, string.Format("AccessControlR2, Getting DateTime from Device."));

            try
            {
                // The request carries the command code followed by a zero byte. A null or empty
                // reply is treated as an invalid record rather than a date.
                var resultBytes = _connection.SendCommandAndGetHdlcResult(new byte[] { (byte)HdlcCommands.GetDateTime, 0 });
                if (resultBytes == null || resultBytes.Length == 0)
                    throw new InvalidRecordException(string.Empty);
                
                var dateTime = Hdlc.BytesToDateTime(resultBytes);
                Logger.Log(TraceEventType.Verbose, string.Format("AccessControlR2, Getting DateTime Compelted Successfully."));
                return dateTime;
            }
            catch (Exception e)
            {
                // The error is logged and rethrown with a bare throw, so the caller still gets the
                // original exception and its stack trace.
                Logger.Log(TraceEventType.Verbose, string.Format("AccessControlR2, Getting DateTime Compelted With Error :\r\n {0}", e));
                throw;
            }
        }
        public override void SetDateTime(DateTime dateTime)
        {
            Logger.Log(TraceEventType.Verbose, string.Format("AccessControlR2, Setting DateTime from Device."));

            // The frame is the command code followed by every byte of Hdlc.DateTimeToBytes, so its
            // length follows whatever that encoding returns.
            var bytes = Hdlc.DateTimeToBytes(dateTime);
            var bytesToSend = new byte[bytes.Length + 1];
            bytesToSend[0] = (byte)HdlcCommands.SetDateTime;
            Array.Copy(bytes, 0, bytesToSend, 1, bytes.Length);

            try
            {
                var resultBytes = _connection.SendCommandAndGetHdlcResult(bytesToSend);
                // Any result type other than Success becomes a HardwareException, which the catch
                // below logs and rethrows.
                if (Hdlc.GetResultType(resultBytes) != HdlcResults.Success)
                    throw new HardwareException("Set DateTime Error");
                Logger.Log(TraceEventType.Verbose, string.Format("AccessControlR2, Setting DateTime Compelted Successfully."));
            }
            catch (Exception e)
            {
                Logger.Log(TraceEventType.Verbose, string.Format("AccessControlR2, Setting DateTime Compelted With Error :\r\n {0}", e));
                throw;
            }
        }
        public override string GetModel()
        {
            // Each call sends the device-information command again, so model and version may come
            // from two separate replies when both are requested.
            ReadDevInfo();
            return _hdlcDevModel;
        }
        public override string GetFirmwareVersion()
        {
            ReadDevInfo();
            return _hdlcDevVer;
        }
        /// <summary>
        /// Buffered records answer the question locally. Otherwise the "\x02" text command is sent,
        /// and the device counts as empty when the first character of the reply is NUL. A null or
        /// empty reply throws InvalidRecordException.
        /// </summary>
        public override bool IsEmpty()
        {
            if (_records.Count > 0)
                return false;

            var result = _connection.SendCommandAndGetResult("\x02");
            if (string.IsNullOrEmpty(result))
                throw new InvalidRecordException(result);

            _lastExecutedCommandCode = (byte)result[1];
            return result[0] == '\x00';
        }
        public override Record GetRecord()
        {
            // Uses the DumpRecords request when the buffer has to be filled; only NextRecord
            // switches to PollRecord.
            return GetRecord(false);
        }
        public override void NextRecord()
        {
            // When the last buffered record is about to go, the buffer is emptied and refilled at
            // once through GetRecord(true), which sends PollRecord. With more than one record
            // left, only the head is dropped. The buffer must hold at least one record on entry,
            // since RemoveAt(0) on an empty list throws ArgumentOutOfRangeException.
            if (_records.Count == 1)
            {
                _records.RemoveAt(0);
                GetRecord(true);
            }
            else
            {
                _records.RemoveAt(0);
            }
        }

        /// <summary>
        /// Reads count records from the device's record memory, starting at startAddress. After
        /// each reply it asks again at startAddress plus the number of records taken so far.
        /// Records that AccessControl2Record.TryParse rejects go into badRecords instead of the
        /// result, so the two lists together account for every 16-byte chunk taken. A negative
        /// startAddress returns an empty list without sending any request.
        /// </summary>
        public List<AccessControl2Record> Dump(int startAddress, int count, out List<byte[]> badRecords)
        {
            var res = new List<AccessControl2Record>();
            badRecords = new List<byte[]>();
            int index = 0;
            // Command code plus four address bytes; the address bytes are overwritten before each
            // request.
            var sendBytes = new byte[] { (byte)HdlcCommands.DumpMemory, 0, 0, 0, 0 };

            if (startAddress >= 0)
            {
                while (index < count)
                {
                    // Example: startAddress 100 and count 5 with a 48-byte first reply gives three
                    // records for addresses 100 to 102, so the second request asks for address
                    // 103.
                    var byteStartAddress = Hdlc.Int32ToBytes(startAddress + index);
                    Array.Copy(byteStartAddress, 0, sendBytes, 1, 4);
                    var resultBytes = _connection.SendCommandAndGetHdlcResult(sendBytes);
                    if (resultBytes == null || resultBytes.Length == 0)
                        throw new InvalidRecordException(string.Empty);
                    // A one-byte reply carries no records and ends the dump early, so the result
                    // can hold fewer than count entries.
                    if (resultBytes.Length > 1)
                    {
                        int recordStartIndex = 0;
                        // Replies are split into fixed 16-byte records, up to count. A length that
                        // is not a multiple of 16 makes the last Array.Copy throw.
                        while (recordStartIndex < resultBytes.Length && index < count)
                        {
                            var recordBytes = new byte[16];
                            Array.Copy(resultBytes, recordStartIndex, recordBytes, 0, 16);
                            AccessControl2Record record;
                            if (AccessControl2Record.TryParse(recordBytes, out record))
                                res.Add(record);
                            else
                                badRecords.Add(recordBytes);

                            recordStartIndex += 16;
                            index++;
                        }
                    }
                    else
                    {
                        break;
                    }
                }
            }
            return res;
        }

        #region Users
        /// <summary>
        /// Packs the user into a fixed 33-byte frame: command byte, code at 1 to 5, password at 6
        /// to 9, ValidFrom at 10 to 15, ValidUntil at 16 to 21, time-zone byte at 22, and zeros in
        /// 23 to 32. Returns true or throws HardwareException; it never returns false.
        /// </summary>
        public bool CreateUser(AccessControlUser user)
        {
            var bytesToSend = new byte[33];
            bytesToSend[0] = (byte)HdlcCommands.CreateUser;

            var bytesCode = Hdlc.Int64ToBytes(user.Code);
            var bytesPassword = Hdlc.Int32ToBytes(user.Password);
            var bytesValidFrom = Hdlc.DateTimeToBytes(user.ValidFrom);
            var bytesValidUntil = Hdlc.DateTimeToBytes(user.ValidUntil);
            var bytesTimeZoneId = Hdlc.Int32ToBytes(user.TimeZoneId);

            // Only the first five bytes of the 64-bit encoding are sent; the remaining three bytes
            // of the code never reach the device.
            Array.Copy(bytesCode, 0, bytesToSend, 1, 5);
            Array.Copy(bytesPassword, 0, bytesToSend, 6, 4);
            // Both dates skip the first byte of their DateTimeToBytes encoding and send the next
            // six.
            Array.Copy(bytesValidFrom, 1, bytesToSend, 10, 6);
            Array.Copy(bytesValidUntil, 1, bytesToSend, 16, 6);
            // Only the first byte of the encoded time-zone id goes into the frame.
            Array.Copy(bytesTimeZoneId, 0, bytesToSend, 22, 1);

            // Bytes 23 to 32 of the frame are sent as zeros.
            for (int i = 0; i < 10; i++)
            {
                bytesToSend[23 + i] = 0;
            }

            var bytesRes = _connection.SendCommandAndGetHdlcResult(bytesToSend);
            if (Hdlc.GetResultType(bytesRes) != HdlcResults.Success)
                throw new HardwareException("Create User Error");
            return true;
        }

        /// <summary>
        /// Looks a user up by the same five code bytes that CreateUser sends. A one-byte reply that
        /// is not Success means no such user and yields null; any longer reply goes to
        /// AccessControlUser.Parse.
        /// </summary>
        public AccessControlUser GetUserDataByCode(long code)
        {
            var bytesCode = Hdlc.Int64ToBytes(code);
            var bytesToSend = new byte[6];
            bytesToSend[0] = (byte)HdlcCommands.GetUser;

            Array.Copy(bytesCode, 0, bytesToSend, 1, 5);

            var resultBytes = _connection.SendCommandAndGetHdlcResult(bytesToSend);
            if (resultBytes == null || resultBytes.Length == 0)
                throw new InvalidRecordException(string.Empty);

            if (resultBytes.Length == 1 && Hdlc.GetResultType(resultBytes) != HdlcResults.Success)
                return null;
            return AccessControlUser.Parse(resultBytes);
        }

        /// <summary>
        /// Uses the same GetUser command as GetUserDataByCode and differs only in the payload,
        /// which here is the encoded index instead of five code bytes. The null and parse rules
        /// match the lookup by code.
        /// </summary>
        public AccessControlUser GetUserDataByIndex(short index)
        {
            var bytesIndex = Hdlc.Int16ToBytes(index);
            var bytesToSend = new byte[bytesIndex.Length + 1];
            bytesToSend[0] = (byte)HdlcCommands.GetUser;

            Array.Copy(bytesIndex, 0, bytesToSend, 1, bytesIndex.Length);

            var resultBytes = _connection.SendCommandAndGetHdlcResult(bytesToSend);
            if (resultBytes == null || resultBytes.Length == 0)
                throw new InvalidRecordException(string.Empty);

            if (resultBytes.Length == 1 && Hdlc.GetResultType(resultBytes) != HdlcResults.Success)
                return null;
            return AccessControlUser.Parse(resultBytes);
        }

        /// <summary>
        /// Unlike the lookups, a non-Success reply here throws instead of returning null. A null or
        /// empty reply throws InvalidRecordException before the result type is checked.
        /// </summary>
        public bool DeleteUserByCode(long code)
        {
            var bytesCode = Hdlc.Int64ToBytes(code);
            var bytesToSend = new byte[6];
            bytesToSend[0] = (byte)HdlcCommands.DeleteUser;

            Array.Copy(bytesCode, 0, bytesToSend, 1, 5);

            var resultBytes = _connection.SendCommandAndGetHdlcResult(bytesToSend);
            if (resultBytes == null || resultBytes.Length == 0)
                throw new InvalidRecordException(string.Empty);

            if (Hdlc.GetResultType(resultBytes) != HdlcResults.Success)
                throw new HardwareException("Delete User By Code Error");
            return true;
        }

        /// <summary>
        /// Sends the same DeleteUser command as DeleteUserByCode, with the encoded index as
        /// payload.
        /// </summary>
        public bool DeleteUserByIndex(short index)
        {
            var bytesIndex = Hdlc.Int16ToBytes(index);
            var bytesToSend = new byte[bytesIndex.Length + 1];
            bytesToSend[0] = (byte)HdlcCommands.DeleteUser;

            Array.Copy(bytesIndex, 0, bytesToSend, 1, bytesIndex.Length);

            var resultBytes = _connection.SendCommandAndGetHdlcResult(bytesToSend);
            if (resultBytes == null || resultBytes.Length == 0)
                throw new InvalidRecordException(string.Empty);

            if (Hdlc.GetResultType(resultBytes) != HdlcResults.Success)
                throw new HardwareException("Delete User By Index Error");
            return true;
        }

        /// <summary>
        /// Capacity comes from reply bytes 0 and 1 and the used count from bytes 2 and 3, so the
        /// reply needs at least four bytes. Returns true whenever it returns at all.
        /// </summary>
        public bool GetUsersMemoryStatus(out int usersMemoryCapacity, out int usedMemory)
        {
            var bytesToSend = new byte[] { (byte)HdlcCommands.GetMemoryStatus };

            var resultBytes = _connection.SendCommandAndGetHdlcResult(bytesToSend);
            if (resultBytes == null || resultBytes.Length == 0)
                throw new InvalidRecordException(string.Empty);

            usersMemoryCapacity = Hdlc.BytesToInt32(resultBytes, 0, 2);
            usedMemory = Hdlc.BytesToInt32(resultBytes, 2, 2);

            return true;
        }

        /// <summary>
        /// Pages through the user list. Each request carries a starting user index, and each reply
        /// is a run of 7-byte entries: two index bytes, then five code bytes. The next request
        /// starts one past the index in the last entry received. Paging stops once usedMemory
        /// entries are held or the device replies with the single byte 0x01.
        /// </summary>
        public List<AccessControlUserIdData> GetUsersList()
        {
            var result = new List<AccessControlUserIdData>();

            int totalMemory, usedMemory;
            if (!GetUsersMemoryStatus(out totalMemory, out usedMemory)) return result;

            // The used count from the status call sets how many entries to collect; a count of
            // zero means no list request is sent.
            var usersData = new List<byte[]>(usedMemory);
            short nextUserIndex = 0;
            var bytesToSend = new byte[] { (byte)HdlcCommands.GetUsersList, 0, 0 };
            while (usersData.Count < usedMemory)
            {
                var bytesUserIndex = Hdlc.Int16ToBytes(nextUserIndex);
                Array.Copy(bytesUserIndex, 0, bytesToSend, 1, 2);

                var resultBytes = _connection.SendCommandAndGetHdlcResult(bytesToSend);
                if (resultBytes == null || resultBytes.Length == 0)
                    throw new InvalidRecordException(string.Empty);

                if (resultBytes.Length == 1 && resultBytes[0] == 01)//no records
                    break;

                int recordStartIndex = 0;
                while (recordStartIndex < resultBytes.Length)
                {
                    var recordBytes = new byte[7];
                    Array.Copy(resultBytes, recordStartIndex, recordBytes, 0, 7);
                    usersData.Add(recordBytes);
                    recordStartIndex += 7;
                }

                // Example: a 21-byte first reply gives three entries; if the third holds index 7,
                // the next request starts at index 8.
                nextUserIndex = (short)(Hdlc.BytesToInt16(usersData[usersData.Count - 1], 0, 2) + 1);
            }

            // Each entry becomes an index decoded from bytes 0 and 1 and a code decoded from bytes
            // 2 to 6, kept in reply order.
            foreach (var userData in usersData)
            {
                result.Add(new AccessControlUserIdData(Hdlc.BytesToInt16(userData, 0, 2), Hdlc.BytesToInt64(userData, 2, 5)));
            }

            return result;
        }

        public bool DeleteAllUsers()
        {
            var resultBytes = _connection.SendCommandAndGetHdlcResult(new byte[] { (byte)HdlcCommands.EraseUsers });
            if (Hdlc.GetResultType(resultBytes) != HdlcResults.Success)
                throw new HardwareException("Delete All Users Error");
            return true;
        }
        #endregion

        #region Time zones
        /// <summary>
        /// Builds a 163-byte frame: command code, one index byte, then four bytes per day-type and
        /// day-section pair (start hour, start minute, end hour, end minute), and finally one
        /// holiday-table index byte. The 160 section bytes hold 40 pairs, written in Enum.GetValues
        /// order, which is sorted by value, so the byte layout follows the enum values.
        /// </summary>
        public bool CreateTimeZone(AccessControlTimeZone timeZone)
        {
            var bytesToSend = new byte[163];
            bytesToSend[0] = (byte)HdlcCommands.AddTimeZone;
            // Only the first byte of the encoded index is sent; the same holds for each hour,
            // minute and the holiday-table index below.
            bytesToSend[1] = Hdlc.Int16ToBytes(timeZone.Index)[0];

            int byteIndex = 2;
            foreach (AccessControlDayType dayType in System.Enum.GetValues(typeof(AccessControlDayType)))
            {
                foreach (AccessControlDaySection daySection in System.Enum.GetValues(typeof(AccessControlDaySection)))
                {
                    bytesToSend[byteIndex] = Hdlc.Int32ToBytes(timeZone[dayType][daySection].Start.Hour)[0];
                    bytesToSend[byteIndex + 1] = Hdlc.Int32ToBytes(timeZone[dayType][daySection].Start.Minute)[0];
                    bytesToSend[byteIndex + 2] = Hdlc.Int32ToBytes(timeZone[dayType][daySection].End.Hour)[0];
                    bytesToSend[byteIndex + 3] = Hdlc.Int32ToBytes(timeZone[dayType][daySection].End.Minute)[0];
                    byteIndex += 4;
                }
            }
            // When the two enums combine to 40 pairs, byteIndex is 162 here, the last byte of the
            // frame.
            bytesToSend[byteIndex] = Hdlc.Int32ToBytes(timeZone.HolidayTableIndex)[0];

            var resultBytes = _connection.SendCommandAndGetHdlcResult(bytesToSend);
            if (Hdlc.GetResultType(resultBytes) != HdlcResults.Success)
                throw new HardwareException("Create Time Zone Error");
            return true;
        }
        /// <summary>
        /// A one-byte non-Success reply means no time zone is stored under that index and yields
        /// null.
        /// </summary>
        public AccessControlTimeZone GetTimeZone(byte index)
        {
            var resultBytes = _connection.SendCommandAndGetHdlcResult(new byte[] { (byte)HdlcCommands.GetTimeZone, Hdlc.Int16ToBytes(index)[0] });
            if (resultBytes == null || resultBytes.Length == 0)
                throw new InvalidRecordException(string.Empty);

            if (resultBytes.Length == 1 && Hdlc.GetResultType(resultBytes) != HdlcResults.Success)
                return null;
            return AccessControlTimeZone.Parse(resultBytes);
        }

        public bool DeleteTimeZone(byte timeZoneIndex)
        {
            var resultBytes = _connection.SendCommandAndGetHdlcResult(new byte[] { (byte)HdlcCommands.DeleteSingleTimeZone, Hdlc.Int16ToBytes(timeZoneIndex)[0] });
            if (Hdlc.GetResultType(resultBytes) != HdlcResults.Success)
                throw new HardwareException("Delete Time Zone Error");
            return true;
        }
        public bool DeleteAllTimeZones()
        {
            var resultBytes = _connection.SendCommandAndGetHdlcResult(new byte[] { (byte)HdlcCommands.EraseTimeZones });
            if (Hdlc.GetResultType(resultBytes) != HdlcResults.Success)
                throw new HardwareException("Delete All Time Zones Error");
            return true;
        }

        /// <summary>
        /// Unlike the user status, both values here are single bytes: capacity at byte 0 and used
        /// count at byte 1.
        /// </summary>
        public bool GetTimeZonesMemoryStatus(out int timeZonesMemoryCapacity, out int usedMemory)
        {
            var resultBytes = _connection.SendCommandAndGetHdlcResult(new byte[] { (byte)HdlcCommands.GetTimeZoneStatus });
            if (resultBytes == null || resultBytes.Length == 0)
                throw new InvalidRecordException(string.Empty);

            timeZonesMemoryCapacity = Hdlc.BytesToInt32(resultBytes, 0, 1);
            usedMemory = Hdlc.BytesToInt32(resultBytes, 1, 1);
            return true;
        }

        /// <summary>
        /// The used count from the status reply tells LoadCustomIndexes how many one-byte indexes
        /// to page in. A used count of zero returns an empty list without sending a list request.
        /// </summary>
        public List<byte> GetTimeZonesList()
        {
            int memoryCapacity, usedMemory;
            if (!GetTimeZonesMemoryStatus(out memoryCapacity, out usedMemory))
                return new List<byte>();
            return LoadCustomIndexes((byte)HdlcCommands.GetTimeZonesList, usedMemory);
        }
        #endregion

        #region Holiday tables
        /// <summary>
        /// Builds a 98-byte frame: command code, one index byte, then eight bytes per month. Each
        /// byte packs four two-bit day values, giving 32 day slots per month. The 96 packed bytes
        /// fit twelve months, written in Enum.GetValues order.
        /// </summary>
        public bool CreateHolidayTable(AccessControlHolidayTable accessControlHolidayTable)
        {
            var bytesToSend = new byte[98];
            bytesToSend[0] = (byte)HdlcCommands.AddHolidayTable;
            bytesToSend[1] = Hdlc.Int16ToBytes(accessControlHolidayTable.Index)[0];

            int byteIndex = 2;
            foreach (AccessControlMonthType month in System.Enum.GetValues(typeof(AccessControlMonthType)))
            {
                // Day slots run from 0 to 31, so the table's per-month accessor is read at indexes
                // up to 31.
                for (int day = 0; day < 32; day += 4)
                {
                    // The first day of each group takes the top two bits and the fourth day the
                    // bottom two. Example: day values 1, 0, 2, 3 pack to 01 00 10 11, that is
                    // 0x4B. A value above 3 either loses its high bits or overlaps the
                    // neighbouring slot.
                    var packedDays = (byte)((byte)accessControlHolidayTable[month][day] << 6);
                    packedDays |= (byte)((byte)accessControlHolidayTable[month][day + 1] << 4);
                    packedDays |= (byte)((byte)accessControlHolidayTable[month][day + 2] << 2);
                    packedDays |= (byte)accessControlHolidayTable[month][day + 3];
                    // Only the first byte of the 16-bit encoding of the packed value is sent.
                    bytesToSend[byteIndex] = Hdlc.Int16ToBytes(packedDays)[0];
                    byteIndex++;
                }
            }

            var resultBytes = _connection.SendCommandAndGetHdlcResult(bytesToSend);
            if (Hdlc.GetResultType(resultBytes) != HdlcResults.Success)
                throw new HardwareException("Create Holiday Table Error");
            return true;
        }

        /// <summary>
        /// A one-byte non-Success reply means no table is stored under that index and yields null.
        /// </summary>
        public AccessControlHolidayTable GetHolidayTable(byte index)
        {
            var resultBytes = _connection.SendCommandAndGetHdlcResult(new byte[] { (byte)HdlcCommands.GetHolidayTable, Hdlc.Int16ToBytes(index)[0] });
            if (resultBytes == null || resultBytes.Length == 0)
                throw new InvalidRecordException(string.Empty);

            if (resultBytes.Length == 1 && Hdlc.GetResultType(resultBytes) != HdlcResults.Success)
                return null;
            return AccessControlHolidayTable.Parse(resultBytes);
        }

        public bool DeleteHolidayTable(byte holidayTableIndex)
        {
            var resultBytes = _connection.SendCommandAndGetHdlcResult(new byte[] { (byte)HdlcCommands.DeleteSingleHolidayTable, Hdlc.Int16ToBytes(holidayTableIndex)[0] });
            if (Hdlc.GetResultType(resultBytes) != HdlcResults.Success)
                throw new HardwareException("Delete Holiday Table Error");
            return true;
        }

        public bool DeleteAllHolidayTables()
        {
            var resultBytes = _connection.SendCommandAndGetHdlcResult(new byte[] { (byte)HdlcCommands.EraseHolidayTables });
            if (Hdlc.GetResultType(resultBytes) != HdlcResults.Success)
                throw new HardwareException("Delete All Holiday Tables Error");
            return true;
        }

        /// <summary>
        /// One byte each, laid out like the time-zone status.
        /// </summary>
        public bool GetHolidayTablesMemoryStatus(out int holidayTablesMemoryCapacity, out int usedMemory)
        {
            var resultBytes = _connection.SendCommandAndGetHdlcResult(new byte[] { (byte)HdlcCommands.GetHolidayTableStatus });
            if (resultBytes == null || resultBytes.Length == 0)
                throw new InvalidRecordException(string.Empty);

            holidayTablesMemoryCapacity = Hdlc.BytesToInt32(resultBytes, 0, 1);
            usedMemory = Hdlc.BytesToInt32(resultBytes, 1, 1);
            return true;
        }

        public List<byte> GetHolidayTablesList()
        {
            int memoryCapacity, usedMemory;
            if (!GetHolidayTablesMemoryStatus(out memoryCapacity, out usedMemory))
                return new List<byte>();
            return LoadCustomIndexes((byte)HdlcCommands.GetHolidayTablesList, usedMemory);
        }
        #endregion

        #region Events
        /// <summary>
        /// Reads four 4-byte fields from reply bytes 0 to 15: capacity, used count, read pointer,
        /// write pointer. The reply needs at least 16 bytes.
        /// </summary>
        public bool GetEventsMemoryStatus(out int eventsMemoryCapacity, out int usedMemory, out int readPointer, out int writePointer)
        {
            var resultBytes = _connection.SendCommandAndGetHdlcResult(new byte[] { (byte)HdlcCommands.GetEventsStatus });
            if (resultBytes == null || resultBytes.Length == 0)
                throw new InvalidRecordException(string.Empty);

            eventsMemoryCapacity = Hdlc.BytesToInt32(resultBytes, 0, 4);
            usedMemory = Hdlc.BytesToInt32(resultBytes, 4, 4);
            readPointer = Hdlc.BytesToInt32(resultBytes, 8, 4);
            writePointer = Hdlc.BytesToInt32(resultBytes, 12, 4);
            return true;
        }

        public bool DeleteAllEvents()
        {
            var resultBytes = _connection.SendCommandAndGetHdlcResult(new byte[] { (byte)HdlcCommands.EraseEvents });
            if (Hdlc.GetResultType(resultBytes) != HdlcResults.Success)
                throw new HardwareException("Delete All Events Error");
            return true;
        }
        #endregion

        #region Parameters
        /// <summary>
        /// Reads the DaylightSaving parameter as a 0 or 1 state; any other first byte throws
        /// HardwareException.
        /// </summary>
        public bool GetDayLightSaving()
        {
            return GetStateParameter(AccessControlR2Parameters.DaylightSaving);
        }

        /// <summary>
        /// Returns false, rather than throwing, when the device does not report Success.
        /// </summary>
        public bool SetDayLightSaving(bool enable)
        {
            return SetStateParameter(AccessControlR2Parameters.DaylightSaving, enable);
        }

        public int GetAddress()
        {
            return GetNumberParameter(AccessControlR2Parameters.DeviceAddress);
        }

        /// <summary>
        /// Writes the address as a single byte.
        /// </summary>
        public bool SetAddress(byte value)
        {
            return SetNumberParameter(AccessControlR2Parameters.DeviceAddress, value, 1);
        }

        public int GetBaudRate()
        {
            // The device stores a code from 0 to 7; a code outside that range throws
            // HardwareException.
            var baudRateCode = GetNumberParameter(AccessControlR2Parameters.BaudRate);
            switch (baudRateCode)
            {
                case 0:
                    return 1200;
                case 1:
                    return 2400;
                case 2:
                    return 4800;
                case 3:
                    return 9600;
                case 4:
                    return 19200;
                case 5:
                    return 38400;
                case 6:
                    return 57600;
                case 7:
                    return 115200;
                default:
                    throw new HardwareException("Unknown Baud Rate");
            }
        }

        /// <summary>
        /// Rounds up to the next supported rate, then maps it to the same 0 to 7 codes that
        /// GetBaudRate reads. Example: 3000 becomes 4800, code 2; 0 or any negative value becomes
        /// 1200, code 0; anything above 57600 becomes 115200, code 7.
        /// </summary>
        public bool SetBaudRate(int baudrate)
        {
            int baudRateCode = 0;
            if (baudrate <= 1200)
                baudrate = 1200;
            else if (baudrate <= 2400)
                baudrate = 2400;
            else if (baudrate <= 4800)
                baudrate = 4800;
            else if (baudrate <= 9600)
                baudrate = 9600;
            else if (baudrate <= 19200)
                baudrate = 19200;
            else if (baudrate <= 38400)
                baudrate = 38400;
            else if (baudrate <= 57600)
                baudrate = 57600;
            else
                baudrate = 115200;

            // After rounding, every value matches one case, so baudRateCode is always set.
            switch (baudrate)
            {
                case 1200:
                    baudRateCode = 0;
                    break;
                case 2400:
                    baudRateCode = 1;
                    break;
                case 4800:
                    baudRateCode = 2;
                    break;
                case 9600:
                    baudRateCode = 3;
                    break;
                case 19200:
                    baudRateCode = 4;
                    break;
                case 38400:
                    baudRateCode = 5;
                    break;
                case 57600:
                    baudRateCode = 6;
                    break;
                case 115200:
                    baudRateCode = 7;
                    break;
            }
            return SetNumberParameter(AccessControlR2Parameters.BaudRate, baudRateCode, 1);
        }

        public DateType GetCalendarType()
        {
            // Code 0 is the Christian calendar and 1 the solar one; any other code throws.
            var calendarCode = GetNumberParameter(AccessControlR2Parameters.CalendarType);
            switch (calendarCode)
            {
                case 0:
                    return DateType.Christian;
                case 1:
                    return DateType.Solar;
                default:
                    throw new HardwareException("Unknown Calendar Type");
            }
        }

        public bool SetCalendarType(DateType dateType)
        {
            // Every DateType other than Christian is written as code 1.
            var calendarCode = dateType == DateType.Christian ? 0 : 1;
            return SetNumberParameter(AccessControlR2Parameters.CalendarType, calendarCode, 1);
        }
        #endregion

        /// <summary>
        /// Returns the first item that contains itemName anywhere in its text, or an empty string
        /// when none does. The whole item is returned, label included.
        /// </summary>
        private static string GetDevInfoItem(IList<string> items, string itemName)
        {
            for (int i = 0; i < items.Count; i++)
                if (items[i].IndexOf(itemName) >= 0)
                    return items[i];

            return string.Empty;
        }

        private void ReadDevInfo()
        {
            // The reply is a ';'-separated list. The first field is taken as the model, and the
            // other fields are picked by the substrings VER, Rec and CAM.
            var item = _connection.SendCommandAndGetResult("\x01");
            if (string.IsNullOrEmpty(item))
                throw new InvalidRecordException(item);

            var parameters = item.Split(';');
            _hdlcDevModel = parameters[0];
            _hdlcDevVer = GetDevInfoItem(parameters, "VER");
            _hdlcDevMem = GetDevInfoItem(parameters, "Rec");
            _hdlcDevCam = GetDevInfoItem(parameters, "CAM");
        }

        /// <summary>
        /// Fills the buffer only when it is empty, sending PollRecord when useCtrlIAndC is true and
        /// DumpRecords otherwise, and splits any multi-byte reply into 16-byte records. A one-byte
        /// reply leaves the buffer empty and the method returns null. The head record is parsed but
        /// not removed, so repeated calls return the same record until NextRecord runs.
        /// </summary>
        private Record GetRecord(bool useCtrlIAndC)
        {
            Logger.Log(TraceEventType.Verbose,
                       string.Format("AccessControlR2, Getting Records from Device with Ctrl+I={0} .", useCtrlIAndC));

            AccessControl2Record record = null;
            try
            {
                if (_records.Count == 0)
                {
                    var resultBytes = _connection.SendCommandAndGetHdlcResult(new[] { (byte)(useCtrlIAndC ? HdlcCommands.PollRecord : HdlcCommands.DumpRecords) });
                    if (resultBytes == null || resultBytes.Length == 0)
                        throw new InvalidRecordException(string.Empty);

                    if (resultBytes.Length > 1)
                    {
                        int recordStartIndex = 0;
                        while (recordStartIndex < resultBytes.Length)
                        {
                            var recordBytes = new byte[16];
                            Array.Copy(resultBytes, recordStartIndex, recordBytes, 0, 16);
                            _records.Add(recordBytes);
                            recordStartIndex += 16;
                        }
                    }
                }

                if (_records.Count > 0)
                {
                    var item = _records[0];
                    // A record that TryParse rejects throws InvalidRecordException carrying its
                    // raw bytes read as code page 1252 text, and the record stays at the head of
                    // the buffer.
                    if (!AccessControl2Record.TryParse(item, out record))
                        throw new InvalidRecordException(Encoding.GetEncoding(1252).GetString(item));
                }
                Logger.Log(TraceEventType.Verbose, string.Format("AccessControlR2, Getting Records Compelted Successfully."));
            }
            catch (Exception e)
            {
                Logger.Log(TraceEventType.Verbose,
                           string.Format("AccessControlR2, Getting Records Compelted With Error :\r\n {0}", e));
                throw;
            }
            return record;
        }

        /// <summary>
        /// Pages through a one-byte index list until count indexes are collected. Each next request
        /// starts one past the last index received.
        /// </summary>
        private List<byte> LoadCustomIndexes(byte commandCode, int count)
        {
            List<byte> indexes = new List<byte>();

            // startIndex is a byte, so the next-start value wraps from 255 to 0. Each reply byte
            // counts as one index. Example: count 4 with a first reply of {0, 2} makes the next
            // request start at 3.
            byte startIndex = 0;
            var bytesToSend = new byte[2];
            bytesToSend[0] = commandCode;
            // A count of zero or less sends no request and returns an empty list.
            while (indexes.Count < count)
            {
                bytesToSend[1] = startIndex;
                var resultBytes = _connection.SendCommandAndGetHdlcResult(bytesToSend);
                if (resultBytes == null || resultBytes.Length == 0)
                    throw new InvalidRecordException(string.Empty);

                int recordStartIndex = 0;
                while (recordStartIndex < resultBytes.Length)
                {
                    indexes.Add(resultBytes[recordStartIndex]);
                    recordStartIndex++;
                }

                startIndex = (byte)(indexes[indexes.Count - 1] + 1);
            }
            return indexes;
        }

        private byte[] ReadParameter(AccessControlR2Parameters parameter)
        {
            return ReadParameter(parameter, -1);
        }

        /// <summary>
        /// An index of -1, as passed by the one-argument overload, leaves out the index byte and
        /// gives a two-byte frame. Any index from 0 upward adds a third byte holding its low eight
        /// bits.
        /// </summary>
        private byte[] ReadParameter(AccessControlR2Parameters parameter, int index)
        {
            var bytesToSend = new byte[index < 0 ? 2 : 3];
            bytesToSend[0] = (byte)HdlcCommands.ReadParameter;
            bytesToSend[1] = (byte)parameter;
            if (index >= 0)
                bytesToSend[2] = (byte)index;

            var resultBytes = _connection.SendCommandAndGetHdlcResult(bytesToSend);
            // Only null is rejected; an empty reply is handed back to the caller.
            if (resultBytes == null)
                throw new InvalidRecordException(string.Empty);
            return resultBytes;
        }

        private bool WriteParameter(AccessControlR2Parameters parameter, byte[] value)
        {
            return WriteParameter(parameter, -1, value);
        }

        /// <summary>
        /// The frame layout mirrors ReadParameter: command, parameter, optional index byte, then
        /// the value bytes. The result is true only for a Success reply and false otherwise, so a
        /// rejected write never raises an exception here.
        /// </summary>
        private bool WriteParameter(AccessControlR2Parameters parameter, int index, byte[] value)
        {
            var bytesToSend = new byte[index < 0 ? value.Length + 2 : value.Length + 3];
            bytesToSend[0] = (byte)HdlcCommands.WriteParameter;
            bytesToSend[1] = (byte)parameter;
            if (index >= 0)
            {
                bytesToSend[2] = (byte)index;
                Array.Copy(value, 0, bytesToSend, 3, value.Length);
            }
            else
            {
                Array.Copy(value, 0, bytesToSend, 2, value.Length);
            }

            var resultBytes = _connection.SendCommandAndGetHdlcResult(bytesToSend);
            return Hdlc.GetResultType(resultBytes) == HdlcResults.Success;
        }

        private int GetNumberParameter(AccessControlR2Parameters parameter)
        {
            var resultBytes = ReadParameter(parameter);
            // The whole reply is passed to the single-argument BytesToInt32 overload.
            return Hdlc.BytesToInt32(resultBytes);
        }

        private bool SetNumberParameter(AccessControlR2Parameters parameter, int value, int len)
        {
            // len picks how many leading bytes of the 32-bit encoding are written; every caller in
            // this class passes 1.
            var valueBytes = Hdlc.Int32ToBytes(value);
            var bytesToWrite = new byte[len];
            Array.Copy(valueBytes, 0, bytesToWrite, 0, len);
            return WriteParameter(parameter, bytesToWrite);
        }

        private bool GetStateParameter(AccessControlR2Parameters parameter)
        {
            var resultBytes = ReadParameter(parameter);
            // Only the first reply byte counts; an empty reply makes this index throw
            // IndexOutOfRangeException.
            switch (resultBytes[0])
            {
                case 0:
                    return false;
                case 1:
                    return true;
                default:
                    throw new HardwareException("Unknown Clock State");
            }
        }

        private bool SetStateParameter(AccessControlR2Parameters parameter, bool enable)
        {
            // Writes true as 1 and false as 0, the two values GetStateParameter accepts.
            return WriteParameter(parameter, new byte[] { (byte)(enable ? 1 : 0) });
        }
    }
}
