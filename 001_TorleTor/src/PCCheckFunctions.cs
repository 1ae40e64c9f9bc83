using System.Text;

namespace TorleTor
{
    /// <summary>
    /// Prepares Persian text for the two 16-character lines of a text-protocol clock's display.
    /// </summary>
    public static class PCCheckFunctions
    {
        private const int LineLength = 16;

        /// <summary>
        /// One display line: the message without surrounding blanks, cut to 16 characters.
        /// </summary>
        public static string ReadyMessage(string message)
        {
            message = (message ?? string.Empty).Trim();
            return message.Length > LineLength ? message.Substring(0, LineLength) : message;
        }

        /// <summary>
        /// Each character as the byte of the display's code page (Windows-1256, the Persian
        /// Windows code page), carried in a char from 0 to 255 so the text protocol sends it as is.
        /// </summary>
        public static string WinToIran(string text)
        {
            var bytes = Encoding.GetEncoding(1256).GetBytes(text);
            var result = new StringBuilder(bytes.Length);
            foreach (var b in bytes)
                result.Append((char)b);
            return result.ToString();
        }

        /// <summary>
        /// The text in the order the display shows it from left to right: right-to-left text is
        /// reversed. Runs of digits and Latin letters keep their own order unless reverseAll is
        /// set.
        /// </summary>
        public static string HighLow(string text, bool reverseAll)
        {
            var chars = text.ToCharArray();
            System.Array.Reverse(chars);
            if (!reverseAll)
            {
                for (int start = 0; start < chars.Length; start++)
                {
                    if (!IsLeftToRight(chars[start]))
                        continue;
                    int end = start;
                    while (end + 1 < chars.Length && IsLeftToRight(chars[end + 1]))
                        end++;
                    System.Array.Reverse(chars, start, end - start + 1);
                    start = end;
                }
            }
            return new string(chars);
        }

        private static bool IsLeftToRight(char c)
        {
            return c < 0x80 && char.IsLetterOrDigit(c);
        }
    }
}
