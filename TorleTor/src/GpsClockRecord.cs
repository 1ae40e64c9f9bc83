namespace TorleTor
{
    /// <summary>
    /// A record of the GPS collector clock: a clock record and where the clock was when it was taken.
    /// </summary>
    public class GpsClockRecord : ClockRecord
    {
        public const int Length = 23;

        public double Latitude { get; set; }
        public double Longitude { get; set; }

        /// <summary>
        /// Parses a 23-byte record: a 14-byte HDLC clock record (see ClockRecord.TryParseHdlc), the latitude and the
        /// longitude (4 bytes each, little-endian, signed, in millionths of a degree) and a reserved byte.
        /// </summary>
        public static bool TryParse(byte[] data, out GpsClockRecord record)
        {
            record = null;
            if (data == null || data.Length < Length || !TryParseHdlc(data, out record, false))
                return false;
            record.Latitude = Hdlc.BytesToInt32(data, 14, 4) / 1e6;
            record.Longitude = Hdlc.BytesToInt32(data, 18, 4) / 1e6;
            return true;
        }
    }
}
