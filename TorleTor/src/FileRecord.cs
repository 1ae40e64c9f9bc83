using System;

namespace TorleTor
{
    /// <summary>
    /// A record read from a text file of clock records (FileClock), one line each.
    /// </summary>
    public class FileRecord : ClockRecord
    {
        /// <summary>
        /// Parses a line in the clocks' text record form (see ClockRecord.Parse), its year in the Christian calendar.
        /// </summary>
        /// <exception cref="InvalidRecordException">the line is empty or no record</exception>
        /// <exception cref="InvalidDataInRecordException">a field of the record is not valid</exception>
        public static Record Parse(string line)
        {
            return Parse<FileRecord>(line, DateTime.Now, DateType.Christian);
        }
    }
}
