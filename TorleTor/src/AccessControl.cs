/*
 * Drives an access-control device over a Connection by sending single-letter text commands and
 * parsing fixed-width digit replies. Each command method sends a letter plus zero-padded fields.
 * Most replies go through CheckIsValidRecord, which turns the one-digit codes 1 to 3 into
 * exceptions. StartDumping reads the status to get the record count, then loops GetRecord and
 * NextRecord on the calling thread and raises NewRecordRecieved for each record. GetRecord and
 * NextRecord have to alternate, because one H reply can carry two records and the second is held
 * in _secondRecord.
 */
using System;
using System.Threading;

namespace TorleTor
{
    public class AccessControl : Device
    {
        /// <summary>
        /// Checked on each pass of the DumpProc loop; StopDumping clears it, from an event handler
        /// or another thread, to end the loop.
        /// </summary>
        private bool _continueDumping;
        /// <summary>
        /// Second record carried by one H reply, held until the next GetRecord returns it; while it
        /// is set, NextRecord sends no M command.
        /// </summary>
        private AccessControlRecord _secondRecord;



        public AccessControl(Connection connection, byte address)
        {
            SetConnection(connection);
            SetProtocol(ProtocolType.RS485_AccessControl, address);

            PrepareConnection();
        }

        public AccessControl(Connection connection, ProtocolType protocol, byte address)
        {

            SetConnection(connection);
            SetProtocol(protocol, address);

            PrepareConnection();
        }

        private void PrepareConnection()
        {
            // Any exception from Connect is swallowed, so a failed connect does not stop
            // construction; the one-second sleep follows only a successful connect.
            try
            {
                _connection.Connect();
                Thread.Sleep(1000);
            }
            catch { }

        }

        #region Properties

        /// <summary>
        /// Records left to read; set from GetStatus and from each H reply, decremented by
        /// NextRecord, and it bounds the DumpProc loop.
        /// </summary>
        public int RecordCount { get; set; }

        #endregion

        #region Events

        #region NewRecordRecieved  

        /// <summary>
        /// itemNumber is RecordCount after NextRecord has decremented it, so the first record of a
        /// three-record dump arrives with 2.
        /// </summary>
        public delegate void NewRecordRecievedEventHandler(Device device, AccessControlRecord accessControlRecord, int itemNumber);

        public event NewRecordRecievedEventHandler NewRecordRecieved;

        #endregion



        #endregion

        #region Private Methods

        bool IsNumber(string s)
        {
            // Null characters are trimmed from both ends; the result is true only for a non-empty
            // string made entirely of Char.IsNumber characters, so an empty or all-null string
            // gives false.
            s = s.Trim('\0');
            int numberCount = 0;
            for (int i = 0; i < s.Length; i++)
            {
                if (Char.IsNumber(s, i) == false)
                    break;
                numberCount++;
            }
            return (numberCount == s.Length & numberCount != 0) ? true : false;
        }

        #endregion

        #region Public Methods

        public override bool IsEmpty()
        {
            StatusData statusData = GetStatus();
            return (statusData.RecordCount == 0);
        }

        public int WriteKey(AccessControlKey key)
        {
            // Each nine-character time field is a two-digit month, the day-of-week enum as a byte
            // (one digit when under 10), then a two-digit day, hour and minute; ReadKey reads the
            // same 18 characters back through SetDateTimeRange.
            string startTime = key.DateRange.Start.Month.ToString("00")
                 + ((byte)key.DayOfWeekRange.Start).ToString()
                 + key.DateRange.Start.Date.Day.ToString("00")
                 + key.TimeRange.Start.Hour.ToString("00")
                 + key.TimeRange.Start.Minute.ToString("00");

            string endTime = key.DateRange.End.Month.ToString("00")
                 + ((byte)key.DayOfWeekRange.End).ToString()
                 + key.DateRange.End.Date.Day.ToString("00")
                 + key.TimeRange.End.Hour.ToString("00")
                 + key.TimeRange.End.Minute.ToString("00");

            // The command is A, the eight-digit ID, then the start and end fields; the reply is
            // the key number the device assigned.
            string reply = this._connection.SendCommandAndGetResult
                ("A" + key.ID.ToString("00000000") + startTime + endTime, 8);

            int returnedKeyNo = -1;

            // A one-character reply is an error code, which CheckIsValidRecord throws for, as in
            // ReadKey. The rest is parsed without a digit check, so a non-numeric reply throws
            // FormatException here.
            if (reply != null && reply.Length == 1)
                CheckIsValidRecord(reply);
            if (!string.IsNullOrEmpty(reply))
                returnedKeyNo = Convert.ToInt32(reply);

            return returnedKeyNo;
        }

        /// <summary>
        /// Registers the ID with fixed time fields of nine zeros and nine question marks; returns
        /// -1 when the reply is empty or not all digits.
        /// </summary>
        public int WriteKey(int id)
        {
            string reply = this._connection.SendCommandAndGetResult
                ("A" + id.ToString("00000000") + "000000000?????????", 8);
            int returnedKeyNo = -1;

            if (reply != null && reply.Length == 1)
                CheckIsValidRecord(reply);

            if (!string.IsNullOrEmpty(reply) && IsNumber(reply))
                returnedKeyNo = Convert.ToInt32(reply);

            return returnedKeyNo;
        }

        public AccessControlKey ReadKey(int keyNo)
        {
            // B plus a three-digit key number; in the reply, characters 0 to 7 are the ID and 8 to
            // 25 are the start and end time fields.
            string reply = this._connection.SendCommandAndGetResult("B" + keyNo.ToString("000"), 31);

            AccessControlKey accessControlKey = new AccessControlKey();
            // A one-character reply that CheckIsValidRecord lets through, such as 0, returns a key
            // with default values.
            if (reply.Length == 1)
                CheckIsValidRecord(reply);
            else
            {
                // ConvertAccessID turns the eight characters into a number string, e.g. 00001234
                // becomes 1234.
                accessControlKey.ID = Convert.ToInt32
                    (ConvertAccessID(reply.Substring(0, 8)));
                accessControlKey.SetDateTimeRange(reply.Substring(8, 18));
            }

            return accessControlKey;
        }

        /// <summary>
        /// Throws NullResult for null and InvalidateResult for non-digits after trimming nulls;
        /// codes 1, 2 and 3 throw ParityError, CheckSumError and UnknownError, and any other number
        /// returns normally, which is how a success reply passes.
        /// </summary>
        private void CheckIsValidRecord(string reply)
        {
            if (reply == null)
                throw new NullResult();

            reply = reply.Trim('\0');

            if (IsNumber(reply) == false)
                throw new InvalidateResult();

            switch (Convert.ToInt16(reply))
            {
                case 1:
                    throw new ParityError();
                case 2:
                    throw new CheckSumError();
                case 3:
                    throw new UnknownError();
            }
        }
        public void SetAddress(int newAddress)
        {
            // E plus the new address as three digits, e.g. 5 becomes E005.
            var reply = _connection.SendCommandAndGetResult
             ("E" + newAddress.ToString("000"), 6);
            CheckIsValidRecord(reply);
        }



        public void DeleteKey(int keyNo)
        {
            // J removes one key by its three-digit number, while the C command in DeleteAllKeys
            // takes no argument.
            string reply = this._connection.SendCommandAndGetResult("J" + keyNo.ToString("000"), 6);
            CheckIsValidRecord(reply);
        }

        public void DeleteAllKeys()
        {
            string reply = this._connection.SendCommandAndGetResult("C", 6);
            CheckIsValidRecord(reply);
        }

        public void ChangePassword(int id, int password)
        {
            // The password is padded on the right with ? to four characters, so 12 becomes 12??,
            // -1 sends ????, and values of five or more digits go unpadded.
            string strPass = password.ToString();
            if (password == -1)
                strPass = "????";
            else
            {
                for (int i = 0; i < 4 - password.ToString().Length; i++)
                    strPass += "?";
            }

            var reply = this._connection.SendCommandAndGetResult
                ("K" + id.ToString("00000000") + strPass, 6);
            CheckIsValidRecord(reply);

        }

        public override void NextRecord()
        {
            // M is sent only when no second record is cached; after an H reply with two records,
            // the first NextRecord only decrements RecordCount and the next one sends M.
            if (_secondRecord == null)
            {
                string reply = this._connection.SendCommandAndGetResult("M", 6);
                CheckIsValidRecord(reply);
            }
            RecordCount--;
        }

        public StatusData GetStatus()
        {
            string reply = this._connection.SendCommandAndGetResult("D", 14);
            StatusData statusData = new StatusData();
            // A single-character or non-digit reply goes to CheckIsValidRecord; if that does not
            // throw, a default StatusData is returned.
            if (reply.Length == 1 || !IsNumber(reply))
                CheckIsValidRecord(reply);
            else
            {
                // Digits 0-2 are the last key number, 3-5 the record count and 6-8 the status
                // bits, e.g. 012045504 gives key 12, 45 records and bits 504.
                statusData.LastKeyNo = Convert.ToInt32(reply.Substring(0, 3));
                statusData.RecordCount = Convert.ToInt32(reply.Substring(3, 3));
                int statusBytes = Convert.ToInt32(reply.Substring(6, 3));
                statusData.SetStatusData(statusBytes);
            }
            return statusData;
        }

        public void SetStatus(bool hasRelayBoard, bool hasDoorSensor, bool hasAcknowledge)
        {
            // Starts from 0x1FF (511) with every flag bit set; each feature that is present clears
            // its bit: relay bit 0, door sensor bit 1, acknowledge bit 2.
            int bitPattern = 0xFF;//11111111
            bitPattern |= 0x100;//100000000
            bitPattern |= 0;

            if (hasRelayBoard)
                bitPattern &= 0xFFFE;//1111111111111110
            if (hasDoorSensor)
                bitPattern &= 0xFFFD;//1111111111111101
            if (hasAcknowledge)
                bitPattern &= 0xFFFB;//1111111111111011

            // Sent as five digits, e.g. relay and door sensor only give 511 & ~3 = 508 and I00508.
            string reply = this._connection.SendCommandAndGetResult
                ("I" + bitPattern.ToString("00000"), 6);
            CheckIsValidRecord(reply);
        }

        public override DateTime GetDateTime()
        {
            // The reply layout matches SetDateTime's: month at 0-1, day at 2-3, a skipped weekday
            // digit at 4, hour at 5-6 and minute at 7-8.
            string reply = this._connection.SendCommandAndGetResult("G", 14);

            if (string.IsNullOrEmpty(reply))
                throw new MemoryFullException();

            short month = Convert.ToInt16(reply.Substring(0, 2));
            short day = Convert.ToInt16(reply.Substring(2, 2));
            short hour = Convert.ToInt16(reply.Substring(5, 2));
            short minute = Convert.ToInt16(reply.Substring(7, 2));

            // The device gives no year, so the local clock's year is used and seconds are zero.
            return new DateTime(DateTime.Now.Year, month, day, hour, minute, 0, 0);
        }

        public override void SetDateTime(DateTime dateTime)
        {
            string month = dateTime.Month.ToString("00");
            string day = dateTime.Day.ToString("00");
            // One digit from ConvertToPersianDayOfWeek, making the F command ten characters:
            // month, day, weekday, hour, minute.
            string dayOfWeek = ConvertToPersianDayOfWeek(dateTime.DayOfWeek).ToString();
            string hour = dateTime.Hour.ToString("00");
            string minute = dateTime.Minute.ToString("00");

            var reply = this._connection.SendCommandAndGetResult
                ("F" + month + day + dayOfWeek + hour + minute, 6);
            CheckIsValidRecord(reply);
        }

        private short ConvertToPersianDayOfWeek(DayOfWeek dayOfWeek)
        {
            // Numbers the week from Saturday as 1 through Friday as 7, e.g. Monday is 3.
            switch (dayOfWeek)
            {
                case DayOfWeek.Friday:
                    return 7;
                case DayOfWeek.Monday:
                    return 3;
                case DayOfWeek.Saturday:
                    return 1;
                case DayOfWeek.Sunday:
                    return 2;
                case DayOfWeek.Thursday:
                    return 6;
                case DayOfWeek.Tuesday:
                    return 4;
                case DayOfWeek.Wednesday:
                    return 5;
                default:
                    return -1;
            }
        }

        public override Record GetRecord()
        {
            AccessControlRecord accessControlRecord = new AccessControlRecord();
            if (_secondRecord == null)
            {
                // The H reply holds a three-digit record count, then the first record at 3-21 and
                // the second at 22-40, each 19 characters.
                string reply = this._connection.SendCommandAndGetResult("H", 48);
                int recordCount = Convert.ToInt32(reply.Substring(0, 3));
                // With a count of 0, RecordCount is left untouched and the new empty record is
                // returned.
                if (recordCount > 0)
                {
                    // A record that fails TryParse keeps its raw 19 characters in BadRecord.
                    if (!AccessControlRecord.TryParse(reply.Substring(3, 19),
                        out accessControlRecord))
                        accessControlRecord.BadRecord = reply.Substring(3, 19);
                    // The device's own count replaces RecordCount.
                    RecordCount = recordCount;
                }
                if (recordCount > 1)
                {
                    if (!AccessControlRecord.TryParse(reply.Substring(22, 19), out _secondRecord))
                        _secondRecord.BadRecord = reply.Substring(22, 19);
                }
            }
            else
            {
                // Hands out the cached second record without a device call and clears the cache,
                // so the next NextRecord sends M.
                accessControlRecord = _secondRecord;
                _secondRecord = null;
            }
            return accessControlRecord;
        }

        public bool StartDumping()
        {
            bool doIt;
            StatusData statusData = GetStatus();
            RecordCount = statusData.RecordCount;
            // Rewrites the status, keeping the relay and door flags but passing false for
            // acknowledge, which leaves bit 2 set.
            SetStatus(statusData.HasRelayBoard, statusData.HasDoorSensor, false);
            _continueDumping = true;
            if (RecordCount > 0)
            {
                doIt = true;
                // DumpProc runs on the calling thread, so StartDumping returns only after the dump
                // loop ends.
                DumpProc();
            }
            else
                doIt = false;
            return doIt;
        }

        private void DumpProc()
        {
            // Each pass fetches a record, advances with NextRecord, then raises the event;
            // GetRecord may reset RecordCount from the device's count.
            while (RecordCount > 0 && _continueDumping)
            {
                AccessControlRecord record = (AccessControlRecord)GetRecord();
                if (record == null)
                    continue;
                NextRecord();
                OnNewRecordRecieved(record);
            }
        }

        private void OnNewRecordRecieved(AccessControlRecord accessControlRecord)
        {
            if (NewRecordRecieved != null)
                NewRecordRecieved(this, accessControlRecord, RecordCount);
        }

        public void StopDumping()
        {
            _continueDumping = false;
        }

        /// <summary>
        /// convert 8 character str to number
        /// </summary>
        /// <param name="id"> card ID , 8 characters</param>
        /// <returns> number</returns>
        public static string ConvertAccessID(string id)
        {
            // Reads right to left, adding each character's offset from '0' times a power of ten,
            // so digits give their decimal value and a colon counts as 10.
            long m = 1;
            long total = 0;
            // Returns an empty string for any length other than eight.
            if (id.Length != 8)
                return string.Empty;
            for (int i = id.Length - 1; i >= 0; i--)
            {
                total += ((byte)id[i] - '0') * m;
                m *= 10;
            }
            return total.ToString();
        }

        #endregion

    }

}
