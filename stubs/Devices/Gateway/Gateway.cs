// Stand-in for a gateway/repeater: a device on loopback TCP reading the escaped frames of GatewayTCPClient
// (7E 14 00 S len serial cmd param data CRC 7E, the HDLC device's framing), keeping its parameters and the firmware it is
// sent, and answering each frame: a parameter read with the value, a firmware packet with its index, anything else with
// cmd and param. Command line: Devices gateway <port>
using System;
using System.Collections.Generic;
using System.Linq;
using Devices.Hdlc;

namespace Devices.Gateway
{
    public class Gateway : StandIn
    {
        private readonly Dictionary<byte, byte[]> _parameters = new Dictionary<byte, byte[]>();

        /// <summary>Every good frame received, unescaped, without flags and CRC.</summary>
        public List<byte[]> Frames { get; } = new List<byte[]>();
        /// <summary>The firmware data of the last upload, packet after packet.</summary>
        public List<byte> Firmware { get; } = new List<byte>();

        public override Action<byte[]> Attach(Action<byte[]> send)
        {
            var frame = new List<byte>();
            bool escape = false;
            return bytes =>
            {
                foreach (var b in bytes)
                {
                    if (escape) { frame.Add((byte)(b ^ 0x20)); escape = false; }
                    else if (b == 0x7D) escape = true;
                    else if (b != 0x7E) frame.Add(b);
                    else if (frame.Count > 0)
                    {
                        var reply = Answer(frame.ToArray());
                        if (reply != null)
                            send(reply);
                        frame.Clear();
                    }
                }
            };
        }

        private byte[] Answer(byte[] frame)
        {
            int n = frame.Length - 2;
            if (n < 10 || HdlcDevice.Crc(frame, n) != (frame[n] | frame[n + 1] << 8))
                return null;
            var body = frame.Take(n).ToArray();
            lock (Frames) Frames.Add(body);
            var serial = body.Skip(5).Take(4);
            if (body[2] == 0x08)
                return Frame(0x08, serial.Concat(body.Skip(9).Take(1)));
            byte cmd = body[9];
            if (cmd == 0xF0)
            {
                int index = body[10] | body[11] << 8;
                if (index == 0)
                    Firmware.Clear();
                else
                    Firmware.AddRange(body.Skip(14).Take(body[12] | body[13] << 8));
                return Frame(0, serial.Concat(body.Skip(9).Take(3)));
            }
            byte param = body.Length > 10 ? body[10] : (byte)0;
            if (cmd == 0x50)
                _parameters[param] = body.Skip(11).ToArray();
            var value = cmd == 0x51 && _parameters.ContainsKey(param) ? _parameters[param] : new byte[0];
            return Frame(0, serial.Concat(new[] { cmd, param }).Concat(value));
        }

        private static byte[] Frame(byte session, IEnumerable<byte> content)
        {
            return HdlcDevice.Frame(0x14, 0x00, session, content.ToArray());
        }

        public static void Run(string[] args)
        {
            new Gateway().Serve("Gateway", args.Length > 0 ? args[0] : "0");
        }
    }
}
