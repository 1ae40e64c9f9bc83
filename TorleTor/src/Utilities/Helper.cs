using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

namespace TorleTor.Utilities
{
    /// <summary>
    /// Text helpers shared by the devices, and setting this machine's clock from a device's date text.
    /// </summary>
    public static class Helper
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct SystemTime
        {
            public ushort Year, Month, DayOfWeek, Day, Hour, Minute, Second, Milliseconds;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetLocalTime(ref SystemTime time);

        /// <summary>
        /// The digits of the text as a number. Example: "A-0012 34" gives 1234; text without digits gives 0.
        /// </summary>
        public static long GetNumericChars(string text)
        {
            var digits = new string((text ?? string.Empty).Where(char.IsDigit).Select(c => (char)('0' + char.GetNumericValue(c))).ToArray());
            return digits.Length == 0 ? 0 : long.Parse(digits);
        }

        /// <summary>
        /// Removes every white-space character, not only those at the ends. Example: "ST-GUARD E3" gives "ST-GUARDE3".
        /// </summary>
        public static string AllTrim(this string text)
        {
            return new string((text ?? string.Empty).Where(c => !char.IsWhiteSpace(c)).ToArray());
        }

        /// <summary>
        /// Turns Persian and Arabic-Indic digits into the Latin digits 0-9 and leaves every other character as it is.
        /// </summary>
        public static string CleansingNumberToLatin(string text)
        {
            return new string((text ?? string.Empty).Select(c => c >= '\u06F0' && c <= '\u06F9' ? (char)('0' + c - '\u06F0')
                                                          : c >= '\u0660' && c <= '\u0669' ? (char)('0' + c - '\u0660') : c).ToArray());
        }

        /// <summary>
        /// Sets this machine's local date and time to the one in the text (a date a device gave, e.g. "2024-05-01 08:30:00").
        /// False when the text is no date or the system refuses the change.
        /// </summary>
        public static bool SetAutoDateTime(string formatedText)
        {
            DateTime value;
            if (!DateTime.TryParse(CleansingNumberToLatin(formatedText), CultureInfo.InvariantCulture, DateTimeStyles.None, out value))
                return false;
            var time = new SystemTime
            {
                Year = (ushort)value.Year, Month = (ushort)value.Month, DayOfWeek = (ushort)value.DayOfWeek, Day = (ushort)value.Day,
                Hour = (ushort)value.Hour, Minute = (ushort)value.Minute, Second = (ushort)value.Second, Milliseconds = (ushort)value.Millisecond
            };
            return SetLocalTime(ref time);
        }
    }
}
