using System;
using System.Globalization;

namespace TorleTor
{
    /// <summary>
    /// One sale a POS terminal keeps: the card's UID (ID), when, and the credit taken from the card.
    /// </summary>
    public class PosDeviceRecord : Record
    {
        public long Amount { get; set; }

        /// <summary>
        /// Reads the terminal's record text: the card UID as 8 hex digits (read as GetCardUId reads it), the time as
        /// yyyyMMddHHmmss (a year up to 1800 is Persian, as in GetDateTime) and the amount as 8 digits.
        /// Example: "1A2B3C4D2024050108300000001500". False for anything else.
        /// </summary>
        public static bool TryParse(string text, out PosDeviceRecord record)
        {
            record = null;
            int uid;
            long stamp, amount;
            if (text == null || text.Length != 30
                || !int.TryParse(text.Substring(0, 8), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uid)
                || !long.TryParse(text.Substring(8, 14), NumberStyles.None, CultureInfo.InvariantCulture, out stamp)
                || !long.TryParse(text.Substring(22, 8), NumberStyles.None, CultureInfo.InvariantCulture, out amount))
                return false;
            var year = (int)(stamp / 10000000000);
            Calendar calendar = year > 1800 ? (Calendar)new GregorianCalendar() : new PersianCalendar();
            try
            {
                var dateTime = calendar.ToDateTime(year, (int)(stamp / 100000000 % 100), (int)(stamp / 1000000 % 100),
                                                   (int)(stamp / 10000 % 100), (int)(stamp / 100 % 100), (int)(stamp % 100), 0);
                record = new PosDeviceRecord { ID = (uint)uid, DateTime = dateTime, Amount = amount };
                return true;
            }
            catch (ArgumentOutOfRangeException)
            {
                return false;
            }
        }
    }
}
