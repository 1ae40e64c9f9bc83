// Stand-in for a gateway/repeater: a loopback TCP server reading the escaped frames of GatewayTCPClient
// (7E 14 00 S len serial cmd param data CRC 7E), keeping its parameters and the firmware it is sent, and answering each
// frame: a parameter read with the value, a firmware packet with its index, anything else with cmd and param.
// Command line: Devices gateway <port>
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Devices.Gateway
{
    public class Gateway : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly Dictionary<byte, byte[]> _parameters = new Dictionary<byte, byte[]>();

        /// <summary>Every good frame received, unescaped, without flags and CRC.</summary>
        public List<byte[]> Frames { get; } = new List<byte[]>();
        /// <summary>The firmware data of the last upload, packet after packet.</summary>
        public List<byte> Firmware { get; } = new List<byte>();
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public Gateway(int port = 0)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception) { }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                var stream = client.GetStream();
                var frame = new List<byte>();
                bool escape = false;
                int b;
                while ((b = stream.ReadByte()) >= 0)
                {
                    if (escape) { frame.Add((byte)(b ^ 0x20)); escape = false; }
                    else if (b == 0x7D) escape = true;
                    else if (b != 0x7E) frame.Add((byte)b);
                    else if (frame.Count > 0)
                    {
                        var reply = Answer(frame.ToArray());
                        if (reply != null)
                            stream.Write(reply, 0, reply.Length);
                        frame.Clear();
                    }
                }
            }
            catch (Exception) { }
            finally { client.Close(); }
        }

        private byte[] Answer(byte[] frame)
        {
            int n = frame.Length - 2;
            if (n < 10 || Crc16(frame, n) != (frame[n] | frame[n + 1] << 8))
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
            var c = content.ToArray();
            var body = new List<byte> { 0x14, 0x00, session, (byte)c.Length, (byte)(c.Length >> 8) };
            body.AddRange(c);
            ushort crc = Crc16(body.ToArray(), body.Count);
            body.Add((byte)crc);
            body.Add((byte)(crc >> 8));
            var wire = new List<byte> { 0x7E };
            foreach (var b in body)
                wire.AddRange(b == 0x7E || b == 0x7D ? new[] { (byte)0x7D, (byte)(b ^ 0x20) } : new[] { b });
            wire.Add(0x7E);
            return wire.ToArray();
        }

        /// <summary>CRC-16/MODBUS: reflected polynomial 0xA001, start 0xFFFF.</summary>
        public static ushort Crc16(byte[] data, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (int j = 0; j < 8; j++)
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
            }
            return crc;
        }

        public void Dispose()
        {
            _listener.Stop();
        }

        public static void Run(string[] args)
        {
            var gateway = new Gateway(int.Parse(args[0]));
            Console.WriteLine("Gateway on 127.0.0.1:" + gateway.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
