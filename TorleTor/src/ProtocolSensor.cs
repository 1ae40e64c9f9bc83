using System;

namespace TorleTor
{
    /// <summary>
    /// Frames of the fingerprint modules (ProtocolType Suprema, Zk and SilkId). A command is given as hex
    /// digits: command (1 byte), param (4), size (4), flag (1), then an optional checksum slot (1). It goes
    /// out as the 13-byte frame: start byte, those ten bytes, checksum (low byte of the sum of the eleven
    /// bytes before it) and 0x0A. Hex digits past the eleventh byte are data, sent right after the frame.
    /// Replies are handed to the sensors undecoded.
    /// </summary>
    public class ProtocolSensor : Protocol
    {
        private const int PacketSize = 13;
        private readonly byte _startByte;

        /// <summary>
        /// Suprema frames start with '@' (0x40), the ZK and SilkID ones with 'p' (0x70).
        /// </summary>
        public ProtocolSensor(ProtocolType protocolType)
        {
            _startByte = protocolType == ProtocolType.Suprema ? (byte)0x40 : (byte)0x70;
        }

        public override byte[] EncodePacket(string command)
        {
            var bytes = new byte[command.Length / 2];
            for (var i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(command.Substring(i * 2, 2), 16);
            var dataLength = bytes.Length > 11 ? bytes.Length - 10 : 0;
            var packet = new byte[PacketSize + dataLength];
            packet[0] = _startByte;
            Array.Copy(bytes, 0, packet, 1, Math.Min(bytes.Length, 10));
            for (var i = 0; i < 11; i++)
                packet[11] += packet[i];
            packet[12] = 0x0A;
            Array.Copy(bytes, bytes.Length - dataLength, packet, PacketSize, dataLength);
            return packet;
        }
    }
}
