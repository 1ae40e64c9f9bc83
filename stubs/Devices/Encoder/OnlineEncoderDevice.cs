// Stand-in for an online card encoder on TCP: a device on loopback that sends each card read as one frame
// 01 00 12 len payload(9 or 11 bytes, NUL padded) CRChi CRClo (CRC-16/MODBUS over bytes 1..n-3), and counts the
// one-byte 0xFF pings it gets. Command line: Devices encoder <port>, then one card number a line on stdin.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Devices.Hdlc;

namespace Devices.Encoder
{
    public class OnlineEncoderDevice : StandIn
    {
        private readonly List<Action<byte[]>> _clients = new List<Action<byte[]>>();
        private int _pings;

        public int Pings => _pings;
        public int Clients { get { lock (_clients) return _clients.Count; } }

        public override Action<byte[]> Attach(Action<byte[]> send)
        {
            lock (_clients) _clients.Add(send);
            return bytes => Interlocked.Add(ref _pings, bytes.Count(b => b == 0xFF));
        }

        /// <summary>The frame of one card read: 15 bytes for up to 9 characters, else 17.</summary>
        public static byte[] Frame(string card)
        {
            var payload = Encoding.ASCII.GetBytes(card);
            var frame = new byte[payload.Length <= 9 ? 15 : 17];
            frame[0] = 0x01;
            frame[2] = 0x12;
            frame[3] = (byte)(frame.Length - 6);
            payload.CopyTo(frame, 4);
            int crc = HdlcDevice.Crc(frame.Skip(1).ToArray(), frame.Length - 3);
            frame[frame.Length - 2] = (byte)(crc >> 8);
            frame[frame.Length - 1] = (byte)crc;
            return frame;
        }

        /// <summary>Writes these bytes, in one write, to every client that has connected.</summary>
        public void Send(byte[] bytes)
        {
            lock (_clients)
                _clients.ForEach(send => send(bytes));
        }

        public static void Run(string[] args)
        {
            var device = new OnlineEncoderDevice();
            Console.WriteLine("Online encoder on 127.0.0.1:" + device.ListenTcp(int.Parse(args[0])) + "; type a card number a line");
            string line;
            while ((line = Console.ReadLine()) != null)
                device.Send(Frame(line));
        }
    }
}
