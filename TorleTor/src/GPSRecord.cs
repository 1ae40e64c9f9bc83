using System;
using System.Globalization;

namespace TorleTor
{
    /// <summary>
    /// One card read that the GPS card logger kept: the card number (ID), when, and where.
    /// </summary>
    public class GPSRecord : Record
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }

        /// <summary>
        /// Reads one line of the logger's record memory (or of a file of them): card number, time as yyyyMMddHHmmss,
        /// latitude and longitude in degrees, comma-separated. Example: "12345678,20240501083000,35.689200,51.389000".
        /// False for anything else, such as an unwritten slot ("FFFFFFFF...").
        /// </summary>
        public static bool TryParse(string line, out GPSRecord record)
        {
            record = null;
            var fields = (line ?? string.Empty).Split(',');
            int card;
            DateTime dateTime;
            double latitude, longitude;
            if (fields.Length != 4
                || !int.TryParse(fields[0], NumberStyles.None, CultureInfo.InvariantCulture, out card)
                || !DateTime.TryParseExact(fields[1], "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTime)
                || !double.TryParse(fields[2], NumberStyles.Float, CultureInfo.InvariantCulture, out latitude)
                || !double.TryParse(fields[3], NumberStyles.Float, CultureInfo.InvariantCulture, out longitude))
                return false;
            record = new GPSRecord { ID = card, DateTime = dateTime, Latitude = latitude, Longitude = longitude };
            return true;
        }
    }
}
