using System;
using System.Collections.Generic;

namespace TorleTor
{
    /// <summary>
    /// A record a text-protocol clock sends on its own while it waits for the PC's approval, with
    /// the address of the clock that sent it.
    /// </summary>
    public class PCCheckRecord : ClockRecord
    {
        public int TRTAddress { get; set; }

        /// <summary>
        /// Parses the records in data, one frame each (see ClockRecord.Parse). An RS485 frame names
        /// its clock's address; an RS232 frame is from trtAddress. Frames cut off or damaged on the
        /// line are left out.
        /// </summary>
        public static List<PCCheckRecord> Parse(int trtAddress, string data, DateTime lastClockTime, DateType dateType)
        {
            var records = new List<PCCheckRecord>();
            foreach (var frame in data.Split(new[] { '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                try
                {
                    var record = Parse<PCCheckRecord>(frame, lastClockTime, dateType);
                    record.TRTAddress = frame[0] == (char)0x01 ? int.Parse(frame.Substring(1, 2)) : trtAddress;
                    records.Add(record);
                }
                catch (Exception ex) when (ex is InvalidRecordException || ex is InvalidDataInRecordException)
                {
                }
            }
            return records;
        }
    }
}
