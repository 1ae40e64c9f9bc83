using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace TorleTor
{
    /// <summary>
    /// Reads the face terminals' replies: key="value" tokens (spaces allowed around '='), and their dates.
    /// </summary>
    public static class FaceIdUtilities
    {
        /// <summary>
        /// The value of the first token of that whole name, or "" when there is none: "id" does not match dev_id or calid,
        /// "time" does not match start_time.
        /// </summary>
        public static string ExtractTokenData(string data, string name)
        {
            int foundAt;
            return ExtractNextTokenData(data, name, 0, out foundAt);
        }

        /// <summary>
        /// The same as ExtractTokenData, but "" when the data is null as well.
        /// </summary>
        public static string TryExtractTokenData(string data, string name)
        {
            return data == null ? string.Empty : ExtractTokenData(data, name);
        }

        /// <summary>
        /// The value of the first token of that name at or after startIndex; foundAt is where the token starts (-1 when
        /// there is none, and the value is "").
        /// </summary>
        public static string ExtractNextTokenData(string data, string name, int startIndex, out int foundAt)
        {
            var match = new Regex("(?<![\\w])" + Regex.Escape(name) + "\\s*=\\s*\"([^\"]*)\"").Match(data, Math.Min(startIndex, data.Length));
            foundAt = match.Success ? match.Index : -1;
            return match.Success ? match.Groups[1].Value : string.Empty;
        }

        /// <summary>
        /// "yyyy-MM-dd HH:mm:ss" as the terminal writes it: a year above 1800 is Gregorian, any other Persian.
        /// </summary>
        public static DateTime ConvertToDateTime(string text)
        {
            var parts = text.Trim().Split('-', ' ', ':');
            Func<int, int> part = i => int.Parse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture);
            Calendar calendar = part(0) > 1800 ? new GregorianCalendar() : (Calendar)new PersianCalendar();
            return calendar.ToDateTime(part(0), part(1), part(2), part(3), part(4), part(5), 0);
        }

        /// <summary>
        /// Every name="..." value of a GetPictureName reply, in order.
        /// </summary>
        public static List<string> ExtractAllPictureName(string data)
        {
            var names = new List<string>();
            int foundAt = -1;
            string name;
            while ((name = ExtractNextTokenData(data, "name", foundAt + 1, out foundAt)) != string.Empty)
                names.Add(name);
            return names;
        }
    }
}
