using System;

namespace TorleTor
{
    /// <summary>
    /// An event of the R2 access controller, 16 bytes: the user's code (5 bytes, little-endian, as CreateUser sends it),
    /// the date and time as Hdlc.BytesToDateTime reads them (year in 2 bytes, month, day, hour, minute, second), then
    /// 4 bytes that the library does not read.
    /// </summary>
    public class AccessControl2Record : Record
    {
        /// <summary>
        /// False, with a null record, for bytes that are no event (such as an erased slot).
        /// </summary>
        public static bool TryParse(byte[] bytes, out AccessControl2Record record)
        {
            record = null;
            if (bytes == null || bytes.Length != 16)
                return false;
            try
            {
                record = new AccessControl2Record
                {
                    ID = Hdlc.BytesToInt64(bytes, 0, 5),
                    DateTime = Hdlc.BytesToDateTime(bytes, 5, 7)
                };
            }
            catch (ArgumentOutOfRangeException)
            {
                return false;
            }
            return true;
        }
    }
}
