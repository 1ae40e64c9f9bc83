using System.Linq;

namespace TorleTor
{
    /// <summary>
    /// Text protocol of the clocks on a shared bus. Each packet, both ways, is SOH (0x01), the clock's address as two
    /// digits, the text, a check character and a carriage return, so a reply is 5 characters longer than its data.
    /// The check character is '0' plus the sum of the text's character codes modulo 64.
    /// Example: the command "A" to clock 1 is "\x0001" + "01" + "A" + "1" + "\r".
    /// </summary>
    public class RS485 : Protocol
    {
        private const char Soh = '\u0001';

        public int Address { get; set; }

        public RS485(int address)
        {
            Address = address;
        }

        protected static char CheckCharacter(string text)
        {
            return (char)('0' + text.Sum(c => (int)c) % 64);
        }

        /// <summary>
        /// True when the last character of the text is the check character of the characters before it.
        /// </summary>
        public static bool IsValidPacket(string dataAndCheck)
        {
            if (string.IsNullOrEmpty(dataAndCheck))
                return false;
            var data = dataAndCheck.Substring(0, dataAndCheck.Length - 1);
            return dataAndCheck[dataAndCheck.Length - 1] == CheckCharacter(data);
        }

        public override byte[] EncodePacket(string command)
        {
            return base.EncodePacket(Soh + Address.ToString("D2") + command + CheckCharacter(command) + "\r");
        }

        /// <summary>
        /// The text of a valid packet; empty for anything else.
        /// </summary>
        public override string GetPacketData(string packet)
        {
            if (packet == null || packet.Length < 5 || packet[0] != Soh || !IsValidPacket(packet.Substring(3, packet.Length - 4)))
                return string.Empty;
            return packet.Substring(3, packet.Length - 5);
        }
    }
}
