// Stand-in for a Tibbo device server: its UDP programming port 32767 on a loopback address, with a settings table and a
// password login. "X" gets the echo reply (A<MAC>/<data port>/<status letters>/<overflow letters>/<owner>/<device>);
// "L<password>" and "O" log in and out; once logged in, "S<XX><value>" sets XX, "G<XX>" reads it back (A<value>) and "E"
// resets (no reply). Anything else gets "R", a command before login "D". Command line: Devices tibbo <loopback address>
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Devices.Tibbo
{
    public class TibboServer : IDisposable
    {
        public const int ProgrammingPort = 32767;
        private static readonly Random Random = new Random();
        private readonly UdpClient _udp;
        private bool _loggedIn;

        public string MAC { get; } = "0.36.119.80.21.42";
        public int DataPort { get; } = 1001;
        /// <summary>Programming mode, error, IP address and data connection letters, after one ignored letter.</summary>
        public string Status { get; set; } = "*UEMC";
        public string Overflow { get; set; } = "**";
        public string Owner { get; } = "owner";
        public string Device { get; } = "device";
        /// <summary>The settings by their two-letter names; PW is the login password.</summary>
        public Dictionary<string, string> Settings { get; } = new Dictionary<string, string> { { "PW", "" }, { "BR", "5" } };
        public int Resets { get; private set; }
        public IPAddress Address => ((IPEndPoint)_udp.Client.LocalEndPoint).Address;

        /// <summary>Listens on address:32767; with no address, on a free one picked at random in 127.0.0.0/8.</summary>
        public TibboServer(IPAddress address = null)
        {
            for (int tries = 0; _udp == null; tries++)
            {
                try
                {
                    _udp = new UdpClient(new IPEndPoint(address ?? new IPAddress(new byte[] { 127, (byte)Random.Next(1, 255), (byte)Random.Next(256), (byte)Random.Next(1, 255) }), ProgrammingPort));
                }
                catch (SocketException) when (address == null && tries < 20) { }
            }
            new Thread(Answer) { IsBackground = true }.Start();
        }

        private void Answer()
        {
            try
            {
                var encoding = Encoding.GetEncoding(1252);
                while (true)
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    var reply = Reply(encoding.GetString(_udp.Receive(ref from)));
                    if (reply != null)
                        _udp.Send(encoding.GetBytes(reply), reply.Length, from);
                }
            }
            catch (Exception) { }
        }

        private string Reply(string command)
        {
            lock (Settings)
            {
                if (command == "X")
                    return "A" + MAC + "/" + DataPort + "/" + Status + "/" + Overflow + "/" + Owner + "/" + Device;
                if (command.StartsWith("L"))
                    return (_loggedIn = command.Substring(1) == Settings["PW"]) ? "A" : "D";
                if (!_loggedIn)
                    return "D";
                if (command == "O")
                {
                    _loggedIn = false;
                    return "A";
                }
                if (command == "E")
                {
                    _loggedIn = false;
                    Resets++;
                    return null;
                }
                if (command.Length >= 3 && command[0] == 'S')
                {
                    Settings[command.Substring(1, 2)] = command.Substring(3);
                    return "A";
                }
                if (command.Length == 3 && command[0] == 'G' && Settings.ContainsKey(command.Substring(1)))
                    return "A" + Settings[command.Substring(1)];
                return "R";
            }
        }

        public void Dispose()
        {
            _udp.Close();
        }

        public static void Run(string[] args)
        {
            var server = new TibboServer(args.Length > 0 ? IPAddress.Parse(args[0]) : null);
            Console.WriteLine("Tibbo device server on " + server.Address + ":" + ProgrammingPort);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
