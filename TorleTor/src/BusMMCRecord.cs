using System;
using System.Globalization;

namespace TorleTor
{
    /// <summary>
    /// A record that a bus card reader kept on its MMC card: the number of the card shown (ID) and when.
    /// </summary>
    public class BusMMCRecord : Record
    {
        private const string TimeFormat = "yyyyMMddHHmmss";

        /// <summary>
        /// Reads one record line: the card number and the time as yyyyMMddHHmmss, comma-separated, e.g.
        /// "1234567890,20250102083000". False for anything else, such as the empty line after the last record.
        /// </summary>
        public static bool TryParse(string line, out BusMMCRecord record)
        {
            record = null;
            var fields = (line ?? string.Empty).Split(',');
            long card;
            DateTime dateTime;
            if (fields.Length != 2
                || !long.TryParse(fields[0], NumberStyles.None, CultureInfo.InvariantCulture, out card)
                || !DateTime.TryParseExact(fields[1], TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTime))
                return false;
            record = new BusMMCRecord { ID = card, DateTime = dateTime };
            return true;
        }

        /// <summary>The record in the reader's line form.</summary>
        public override string ToString()
        {
            return ID.ToString(CultureInfo.InvariantCulture) + "," + DateTime.ToString(TimeFormat, CultureInfo.InvariantCulture);
        }
    }
}
