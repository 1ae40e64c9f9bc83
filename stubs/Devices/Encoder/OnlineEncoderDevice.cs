// Stand-in for an online card encoder on TCP: a loopback server that sends each card read as one frame
// 01 00 12 len payload(9 or 11 bytes, NUL padded) CRChi CRClo (CRC-16/MODBUS over bytes 1..n-3), and counts the
// one-byte 0xFF pings it gets. Command line: Devices encoder <port>, then one card number a line on stdin.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Devices.Encoder
{
    public class OnlineEncoderDevice : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private int _pings;

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
        public int Pings => _pings;
        public int Clients { get { lock (_clients) return _clients.Count; } }

        public OnlineEncoderDevice(int port = 0)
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
                    lock (_clients) _clients.Add(client);
                    new Thread(() => Listen(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception) { }
        }

        private void Listen(TcpClient client)
        {
            try
            {
                int b;
                while ((b = client.GetStream().ReadByte()) >= 0)
                    if (b == 0xFF)
                        Interlocked.Increment(ref _pings);
            }
            catch (Exception) { }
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
            ushort crc = 0xFFFF;
            for (int i = 1; i < frame.Length - 2; i++)
            {
                crc ^= frame[i];
                for (int j = 0; j < 8; j++)
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
            }
            frame[frame.Length - 2] = (byte)(crc >> 8);
            frame[frame.Length - 1] = (byte)crc;
            return frame;
        }

        /// <summary>Writes these bytes, in one write, to every connected client.</summary>
        public void Send(byte[] bytes)
        {
            lock (_clients)
                foreach (var client in _clients.Where(c => c.Connected))
                    client.GetStream().Write(bytes, 0, bytes.Length);
        }

        public void Dispose()
        {
            _listener.Stop();
            lock (_clients) { _clients.ForEach(c => c.Close()); _clients.Clear(); }
        }

        public static void Run(string[] args)
        {
            var device = new OnlineEncoderDevice(int.Parse(args[0]));
            Console.WriteLine("Online encoder on 127.0.0.1:" + device.Port + "; type a card number a line");
            string line;
            while ((line = Console.ReadLine()) != null)
                device.Send(Frame(line));
        }
    }
}
