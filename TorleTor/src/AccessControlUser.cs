using System;

namespace TorleTor
{
    /// <summary>
    /// A user of the R2 access controller.
    /// </summary>
    public class AccessControlUser
    {
        public long Code { get; set; }
        public int Password { get; set; }
        public DateTime ValidFrom { get; set; }
        public DateTime ValidUntil { get; set; }
        public int TimeZoneId { get; set; }

        /// <summary>
        /// Reads the 32 bytes that AccessControlR2.CreateUser sends after its command byte: the code (5 bytes), the
        /// password (4), valid-from and valid-until (year in 2 bytes, month, day, hour, minute), the time zone (1), then
        /// 10 zero bytes; numbers little-endian.
        /// </summary>
        public static AccessControlUser Parse(byte[] bytes)
        {
            return new AccessControlUser
            {
                Code = Hdlc.BytesToInt64(bytes, 0, 5),
                Password = Hdlc.BytesToInt32(bytes, 5, 4),
                ValidFrom = Hdlc.BytesToDateTime(bytes, 9, 6),
                ValidUntil = Hdlc.BytesToDateTime(bytes, 15, 6),
                TimeZoneId = bytes[21]
            };
        }
    }
}
