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
        /// One display line: the message without surrounding blanks, cut or padded with spaces to
        /// 16 characters.
        /// </summary>
        public static string ReadyMessage(string message)
        {
            message = (message ?? string.Empty).Trim();
            return message.Length > LineLength ? message.Substring(0, LineLength) : message.PadRight(LineLength);
        }

        /// <summary>
        /// Each character as the byte of the display's code page (Windows-1256, the Persian
        /// Windows code page), carried in the char that code page 1252, in which the text protocol
        /// sends its commands, gives back as that byte. Persian ی, which that code page lacks, goes
        /// as Arabic ي, the display's byte for it.
        /// </summary>
        public static string WinToIran(string text)
        {
            return Encoding.GetEncoding(1252).GetString(Encoding.GetEncoding(1256).GetBytes(text.Replace('\u06CC', '\u064A')));
        }

        /// <summary>
        /// The text in the order the display shows it from left to right: right-to-left text is
        /// reversed. Runs of digits and Latin letters, with the spaces and separators between them,
        /// keep their own order unless reverseAll is set.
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
                    for (int next = start + 1; next < chars.Length && (IsLeftToRight(chars[next]) || " :,./-".IndexOf(chars[next]) >= 0); next++)
                        if (IsLeftToRight(chars[next]))
                            end = next;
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
