using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TorleTor
{
    /// <summary>
    /// One HDLC frame: 7E | source destination control lengthLo lengthHi | data | crcLo crcHi | 7E. Between the flags
    /// 7E is sent as 7D 5E and 7D as 7D 5D. The CRC is CRC-16/MODBUS over source to the end of the data.
    /// The control byte holds the bits Ack 0x01, Nack 0x02, Busy 0x04 and Session 0x08; data frames carry 0.
    /// In the serial-based frames of the GuardE3 the data starts with the 4-byte guard (or receiver) serial, low byte first.
    /// </summary>
    public class HdlcPacket
    {
        public const byte AckBit = 0x01;
        public const byte NackBit = 0x02;
        public const byte BusyBit = 0x04;
        public const byte SessionBit = 0x08;

        private readonly byte[] _data;

        /// <summary>Guard id of a frame accepted from a guard of the valid-serials list (GuardE3).</summary>
        public static byte PacketValidGuardId { get; set; }
        /// <summary>Control byte of the last frame taken in an online dump (GuardE3); 0xC9 and above is a repeater id.</summary>
        public static byte ControlByte { get; set; }
        public static byte RepeaterId { get; set; }
        public static byte LowByteOnlineWholeDumpingCRC { get; set; }
        public static byte HighByteOnlineWholeDumpingCRC { get; set; }

        public byte SourceAddress { get; private set; }
        public byte DestinationAddress { get; private set; }
        public byte Control { get; private set; }
        public int DataLength { get; private set; }

        public bool Ack { get { return (Control & AckBit) != 0; } }
        public bool Nack { get { return (Control & NackBit) != 0; } }
        public bool Busy { get { return (Control & BusyBit) != 0; } }
        public bool Session { get { return (Control & SessionBit) != 0; } }

        /// <summary>Set by the GuardE3 when it talks through a repeater.</summary>
        public bool IsRepeater { get; set; }
        /// <summary>Source address of the frame, set when GetData takes a serial-based frame (GuardE3).</summary>
        public byte PacketGuardId { get; private set; }
        public List<ValidSerial> ValidSerialsList { get; } = new List<ValidSerial>();

        /// <summary>
        /// A received frame, without its flags and escapes: source destination control lengthLo lengthHi data crcLo crcHi.
        /// </summary>
        public HdlcPacket(byte[] packet)
        {
            SourceAddress = packet[0];
            DestinationAddress = packet[1];
            Control = packet[2];
            DataLength = packet[3] | (packet[4] << 8);
            _data = packet.Skip(5).Take(Math.Max(0, packet.Length - 7)).ToArray();
        }

        public HdlcPacket(IEnumerable<byte> data, byte sourceAddress, byte destinationAddress)
            : this(data, sourceAddress, destinationAddress, false, false, false, false)
        {
        }

        public HdlcPacket(IEnumerable<byte> data, byte sourceAddress, byte destinationAddress, bool ack, bool nack, bool busy, bool session)
        {
            _data = data.ToArray();
            SourceAddress = sourceAddress;
            DestinationAddress = destinationAddress;
            Control = (byte)((ack ? AckBit : 0) | (nack ? NackBit : 0) | (busy ? BusyBit : 0) | (session ? SessionBit : 0));
            DataLength = _data.Length;
        }

        public byte[] GetData()
        {
            return (byte[])_data.Clone();
        }

        /// <summary>
        /// The whole frame, flags, escapes and CRC included, ready to send.
        /// </summary>
        public byte[] GetHdlcBytes()
        {
            return ToFrame(_data);
        }

        /// <summary>
        /// The serial-based GuardE3 frame: the guard serial goes before the data.
        /// </summary>
        public byte[] GetHdlcBytes(int guardSerial, int guardId, bool onlineDumping)
        {
            return ToFrame(Hdlc.Int32ToBytes(guardSerial).Concat(_data));
        }

        /// <summary>
        /// The data of a serial-based GuardE3 frame after its serial; empty when the serial is not the guard's, unless
        /// isPass accepts any serial.
        /// </summary>
        public byte[] GetData(int guardSerial, int guardId, bool isPass)
        {
            byte[] serial;
            return GetData(guardSerial, guardId, guardSerial, out serial, isPass);
        }

        /// <summary>
        /// The data of a serial-based GuardE3 frame after its serial, which is given in serialBytes; the serial must be
        /// the guard's, the receiver's, or one of ValidSerialsList, else the data is empty.
        /// </summary>
        public byte[] GetData(int guardSerial, int guardId, int recieverSerial, out byte[] serialBytes)
        {
            return GetData(guardSerial, guardId, recieverSerial, out serialBytes, false);
        }

        private byte[] GetData(int guardSerial, int guardId, int recieverSerial, out byte[] serialBytes, bool anySerial)
        {
            serialBytes = _data.Take(4).ToArray();
            PacketGuardId = SourceAddress;
            if (serialBytes.Length < 4)
                return new byte[0];
            var serial = Hdlc.BytesToInt32(serialBytes);
            if (anySerial || serial == guardSerial || serial == recieverSerial || ValidSerialsList.Any(n => n.RecieverSerial == serial))
                return _data.Skip(4).ToArray();
            return new byte[0];
        }

        private byte[] ToFrame(IEnumerable<byte> data)
        {
            var dataBytes = data.ToArray();
            var packet = new List<byte> { SourceAddress, DestinationAddress, Control, (byte)(dataBytes.Length & 0xFF), (byte)(dataBytes.Length >> 8) };
            packet.AddRange(dataBytes);
            var crc = CreateCrc16(packet, 0, packet.Count);
            packet.Add((byte)(crc & 0xFF));
            packet.Add((byte)(crc >> 8));

            var frame = new List<byte> { 0x7E };
            foreach (var b in packet)
            {
                if (b == 0x7E || b == 0x7D)
                {
                    frame.Add(0x7D);
                    frame.Add((byte)(b ^ 0x20));
                }
                else
                    frame.Add(b);
            }
            frame.Add(0x7E);
            return frame.ToArray();
        }

        /// <summary>
        /// Turns any parse failure into false with a null result after logging it, so callers must
        /// check the return value before using result.
        /// </summary>
        public static bool TryParse(byte[] buffer, int offset, int count, out HdlcPacket result)
        {
            try
            {
                result = Parse(buffer, offset, count);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log(System.Diagnostics.TraceEventType.Error, ex.Message);
                result = null;
                return false;
            }
        }

        /// <summary>
        /// Throws when the decoded length minus 7 differs from the packet's declared data length,
        /// or when the CRC fails. The 7 is the frame overhead counted around the data once the
        /// flags are removed.
        /// </summary>
        public static HdlcPacket Parse(byte[] buffer, int offset, int count)
        {
            var convertedBuffer = HdlcToBytes(buffer, offset, count);
            var result = new HdlcPacket(convertedBuffer);

            if (convertedBuffer.Length - 7 != result.DataLength)
                throw new InvalidDataInRecordException("Invalid Packet Lenght : " + Encoding.GetEncoding(1252).GetString(buffer));
            if (!GetPacketCrcIsValid(convertedBuffer))
                throw new InvalidDataInRecordException("Invalid Packet Crc : " + Encoding.GetEncoding(1252).GetString(buffer));

            return result;
        }

        /// <summary>
        /// Strips the first and last byte (the 0x7E flags) and undoes byte stuffing: 0x7D 0x5E
        /// becomes 0x7E and 0x7D 0x5D becomes 0x7D. Example: 7E 01 7D 5E 02 7E decodes to 01 7E 02.
        /// An escape byte followed by any other value adds nothing to the output.
        /// </summary>
        public static byte[] HdlcToBytes(IList<byte> buffer, int offset, int count)
        {
            var list = new List<byte>();

            var num = 1;
            while (num < count - 1)
            {
                if (buffer[num + offset] == 125)
                {
                    num++;

                    switch (buffer[num + offset])
                    {
                        case 94:
                            list.Add(0x7E);
                            break;
                        case 93:
                            list.Add(0x7D);
                            break;
                    }
                }
                else
                    list.Add(buffer[num + offset]);
                num++;
            }

            return list.ToArray();
        }

        /// <summary>
        /// The last two bytes of a decoded packet hold the CRC with the low byte first. The CRC
        /// covers every byte before them.
        /// </summary>
        public static bool GetPacketCrcIsValid(IList<byte> buffer)
        {
            var crc = CreateCrc16(buffer, 0, buffer.Count - 2);
            var high = (byte)((crc >> 8) & 0xFF);
            var low = (byte)(crc & 0xFF);
            var indexOfCrc = buffer.Count - 2;
            return (buffer[indexOfCrc] == low && buffer[indexOfCrc + 1] == high);
        }

        /// <summary>
        /// CRC-16 with the reflected polynomial 0xA001 and an initial value of 0xFFFF, with no
        /// final XOR. The loop runs from offset up to count, so count acts as an end index, not a
        /// length. Every caller shown passes offset 0, where the two readings agree.
        /// </summary>
        public static ushort CreateCrc16(IList<byte> buffer, int offset, int count)
        {
            ushort crc = 0xFFFF;

            for (var i = offset; i < count; i++)
            {
                crc = (ushort)(crc ^ buffer[i]);

                for (var j = 0; j < 8; j++)
                {
                    var b = crc;
                    crc >>= 1;
                    if ((b & 1) != 0)
                        crc = (ushort)(crc ^ 0xA001);
                }
            }
            return crc;
        }
    }
}
