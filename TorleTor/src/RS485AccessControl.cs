using System.Text;

namespace TorleTor
{
    /// <summary>
    /// Text protocol of the access controllers on an RS485 bus. Each packet, both ways, is the controller's address as
    /// three digits (000-255, the form SetAddress sends), the text, a check character and a carriage return, so a reply is
    /// 5 characters longer than its data. The check character is RS485's: '0' plus the sum of the text's character codes
    /// modulo 64. Example: the command "D" to controller 1 is "001" + "D" + "4" + "\r".
    /// </summary>
    public class RS485AccessControl : RS485
    {
        public RS485AccessControl(int address) : base(address)
        {
        }

        public override byte[] EncodePacket(string command)
        {
            return EncodePacket(Encoding.GetEncoding(1252).GetBytes(Address.ToString("D3") + command + CheckCharacter(command) + "\r"));
        }

        /// <summary>
        /// Leaves the text of a reply of this controller; false for a packet of another address or with a wrong check
        /// character or end.
        /// </summary>
        public override bool DecodePacket(ref byte[] buffer)
        {
            var packet = Encoding.GetEncoding(1252).GetString(buffer);
            if (packet.Length < 5 || !packet.StartsWith(Address.ToString("D3")) || !packet.EndsWith("\r") || !IsValidPacket(packet.Substring(3, packet.Length - 4)))
                return false;
            buffer = Encoding.GetEncoding(1252).GetBytes(packet.Substring(3, packet.Length - 5));
            return true;
        }
    }
}
