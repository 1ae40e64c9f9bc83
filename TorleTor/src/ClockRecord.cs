using System;
using System.Globalization;
using System.IO;

namespace TorleTor
{
    /// <summary>
    /// One attendance record of a clock (also the event record of the guard readers): the ID and
    /// time (Record's) and what the clock tells of the punch.
    /// </summary>
    public class ClockRecord : Record
    {
        private const int HdlcRecordLength = 14;

        public IOType IOType { get; set; }
        public bool IsLeaveOfAbsence { get; set; }
        public bool IsMission { get; set; }
        public byte AbsenceType { get; set; }
        public bool FingerPrint { get; set; }
        public bool Card { get; set; }
        public bool Camera { get; set; }
        public string RecType1 { get; set; }
        public string RecType2 { get; set; }
        public char Sequence { get; set; }
        public ClockRecordVersion RecordVersion { get; set; }
        public MemoryStream ImageData { get; set; }
        public int ReadPointer { get; set; }
        public string RawData { get; set; }
        public long GuardE3_FingerPrintId { get; set; }
        public int GuardE3_Id { get; set; }
        public int Repeater_Id { get; set; }

        /// <summary>
        /// Parses a record of the text protocol as the clock sends it: over RS232 the record and a
        /// CR; over RS485 SOH, two address digits, the record, a check character and a CR. The
        /// record is the line of the clocks' record files: a sequence letter, five reserved
        /// characters and the ID, then 'X', hhmm, MMdd, the weekday digit, the year's last two
        /// digits, three reserved characters, RecType1 and RecType2. The R2 layout holds the
        /// ten-digit ID, yy, MM, dd, hh, mm, RecType1 and RecType2 before the 'X'. The century is
        /// the one of lastClockTime, the clock's time in dateType's calendar. RecType1 is "01" for
        /// leave of absence and "02" for mission; RecType2 is "02" for exit and "03" for enter
        /// (R2: "01" for enter). A card collector (isCardCollector) keeps the serial number of the card shown, in
        /// hexadecimal, in place of the ID: its records are cards' (Card). readPointer is the record's address in the
        /// clock, kept in ReadPointer.
        /// </summary>
        /// <exception cref="InvalidRecordException">the reply is empty or its frame is broken</exception>
        /// <exception cref="InvalidDataInRecordException">a field of the record is not valid</exception>
        public static ClockRecord Parse(string data, DateTime lastClockTime, DateType dateType, bool isR2 = false, bool isCardCollector = false, int readPointer = 0)
        {
            return Parse<ClockRecord>(data, lastClockTime, dateType, isR2, isCardCollector, readPointer);
        }

        internal static T Parse<T>(string data, DateTime lastClockTime, DateType dateType, bool isR2 = false, bool isCardCollector = false, int readPointer = 0) where T : ClockRecord, new()
        {
            if (string.IsNullOrEmpty(data))
                throw new InvalidRecordException(data);
            string text = data.TrimEnd('\r', '\n');
            if (text.Length > 0 && text[0] == (char)0x01)
            {
                if (text.Length < 5 || !RS485.IsValidPacket(text.Substring(3)))
                    throw new InvalidRecordException(data);
                text = text.Substring(3, text.Length - 4);
            }
            var parts = text.Split('X');
            if (parts.Length < 2)
                throw new InvalidRecordException(data);
            var fields = isR2 ? parts[0] : parts[1];
            // Offsets of year, month, day, hour, minute, RecType1 and RecType2 in fields.
            var at = isR2 ? new[] { 10, 12, 14, 16, 18, 20, 22 } : new[] { 9, 4, 6, 0, 2, 14, 16 };
            try
            {
                var record = new T
                {
                    ID = long.Parse(isR2 ? parts[0].Substring(0, 10) : parts[0].Substring(6), isCardCollector ? NumberStyles.AllowHexSpecifier : NumberStyles.None, CultureInfo.InvariantCulture),
                    Card = isCardCollector,
                    ReadPointer = readPointer,
                    Sequence = text[0],
                    RecType1 = fields.Substring(at[5], 2),
                    RecType2 = fields.Substring(at[6], 2),
                    RawData = text
                };
                Func<int, int> field = i => int.Parse(fields.Substring(at[i], 2), NumberStyles.None, CultureInfo.InvariantCulture);
                Calendar calendar = dateType == DateType.Christian ? new GregorianCalendar() : (Calendar)new PersianCalendar();
                int clockYear = calendar.GetYear(lastClockTime);
                int year = clockYear - clockYear % 100 + field(0);
                if (year > clockYear + 1)
                    year -= 100;
                record.DateTime = calendar.ToDateTime(year, field(1), field(2), field(3), field(4), 0, 0);
                record.IsLeaveOfAbsence = record.RecType1 == "01";
                record.IsMission = record.RecType1 == "02";
                if (record.RecType2 == "02")
                    record.IOType = IOType.Exit;
                else if (record.RecType2 == "03" || (isR2 && record.RecType2 == "01"))
                    record.IOType = IOType.Enter;
                else
                    record.IOType = IOType.None;
                return record;
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException)
            {
                throw new InvalidDataInRecordException(data);
            }
        }

        /// <summary>
        /// Parses a 14-byte HDLC record: the ID (5 bytes), the date and time (year in 2 bytes, then
        /// month, day, hour, minute and second; years before 1800 are Persian), the in/out type
        /// (an IOType value) and a flag byte: 1 fingerprint, 2 card, 4 camera, 8 mission, 16 leave
        /// of absence. Numbers are little-endian. Erased memory (all 0xFF or all 0x00) is no
        /// record. R2 records are Ver2: their camera flag tells whether a photo exists.
        /// </summary>
        public static bool TryParseHdlc(byte[] data, out ClockRecord record, bool isR2, string model)
        {
            return TryParseHdlc(data, out record, isR2);
        }

        internal static bool TryParseHdlc<T>(byte[] data, out T record, bool isR2) where T : ClockRecord, new()
        {
            record = null;
            if (data == null || data.Length < HdlcRecordLength)
                return false;
            bool allFF = true, allZero = true;
            for (int i = 0; i < HdlcRecordLength; i++)
            {
                allFF &= data[i] == 0xFF;
                allZero &= data[i] == 0x00;
            }
            if (allFF || allZero || data[12] > (byte)IOType.Mission)
                return false;
            try
            {
                record = new T
                {
                    ID = Hdlc.BytesToInt64(data, 0, 5),
                    DateTime = Hdlc.BytesToDateTime(data, 5, 7),
                    IOType = (IOType)data[12],
                    FingerPrint = (data[13] & 0x01) != 0,
                    Card = (data[13] & 0x02) != 0,
                    Camera = (data[13] & 0x04) != 0,
                    IsMission = (data[13] & 0x08) != 0,
                    IsLeaveOfAbsence = (data[13] & 0x10) != 0,
                    RecordVersion = isR2 ? ClockRecordVersion.Ver2 : ClockRecordVersion.Ver1
                };
                return true;
            }
            catch (ArgumentException)
            {
                record = null;
                return false;
            }
        }
    }
}
