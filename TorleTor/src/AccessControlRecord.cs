using System;
using System.Linq;

namespace TorleTor
{
    /// <summary>
    /// A record of the RS485 access controller, 19 digits: the card ID (8), then the month, day, Persian weekday (1 digit),
    /// hour, minute and second. The controller sends no year: the current one is taken, as AccessControl.GetDateTime does.
    /// </summary>
    public class AccessControlRecord : Record
    {
        /// <summary>
        /// The text of a record that did not parse.
        /// </summary>
        public string BadRecord { get; set; }

        /// <summary>
        /// False when the text is no such record; the record given out is then an empty one, on which the caller sets
        /// BadRecord.
        /// </summary>
        public static bool TryParse(string s, out AccessControlRecord record)
        {
            record = new AccessControlRecord();
            if (s == null || s.Length != 19 || !s.All(c => c >= '0' && c <= '9'))
                return false;
            try
            {
                record.ID = int.Parse(AccessControl.ConvertAccessID(s.Substring(0, 8)));
                record.DateTime = new DateTime(DateTime.Now.Year, int.Parse(s.Substring(8, 2)), int.Parse(s.Substring(10, 2)),
                    int.Parse(s.Substring(13, 2)), int.Parse(s.Substring(15, 2)), int.Parse(s.Substring(17, 2)));
            }
            catch (ArgumentOutOfRangeException)
            {
                record = new AccessControlRecord();
                return false;
            }
            return true;
        }
    }
}
