// Stand-in of the guard readers' receiver dongle on a serial line (9600 8N1): frames 8E | header | 00 00 | length (2 bytes,
// low first) | payload | CRC-16/MODBUS of the bytes between the flags (low first) | 8E, where the header is the serial
// (4 bytes) and 0x28, or 0x14 alone. Payload 18 02 resets it, and 06 asks its serial, answered with 6 bytes: the serial
// (low byte first) and their CRC.
using System;
using System.Collections.Generic;
using System.Linq;
using Devices.Hdlc;

namespace Devices.Receiver
{
    public class ReceiverDongle : StandIn
    {
        public uint Serial { get; set; } = 0x00A1B2C3;
        public int Resets { get; private set; }

        public override Action<byte[]> Attach(Action<byte[]> send)
        {
            var frame = new List<byte>();
            return bytes =>
            {
                foreach (var b in bytes)
                {
                    if (b != 0x8E)
                        frame.Add(b);
                    else if (frame.Count > 0)
                    {
                        Answer(frame.ToArray(), send);
                        frame.Clear();
                    }
                }
            };
        }

        /// <summary>Command line: receiver (on a new serial line, whose name it prints).</summary>
        public static void Run(string[] args)
        {
            new ReceiverDongle().Serve("receiver", "serial");
        }

        private void Answer(byte[] frame, Action<byte[]> send)
        {
            var at = frame[0] == 0x14 ? 3 : 7;
            if (frame.Length < at + 4 || HdlcDevice.Crc(frame, frame.Length - 2) != (frame[frame.Length - 2] | frame[frame.Length - 1] << 8))
                return;
            var payload = frame.Skip(at + 2).Take(frame[at] | frame[at + 1] << 8).ToArray();
            if (payload.Length == 2 && payload[0] == 0x18 && payload[1] == 2)
                Resets++;
            else if (payload.Length == 1 && payload[0] == 0x06)
            {
                var reply = BitConverter.GetBytes(Serial).Concat(new byte[2]).ToArray();
                var crc = HdlcDevice.Crc(reply, 4);
                reply[4] = (byte)crc;
                reply[5] = (byte)(crc >> 8);
                send(reply);
            }
        }
    }
}
