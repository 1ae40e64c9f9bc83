// Stand-in for a device that answers UDP discovery: bound (address reused) to a loopback address and port, it answers
// each datagram without "found" with "device found" to its sender.
// Command line: Devices udppeer <loopback address> <port>
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Devices.UdpPeer
{
    public class UdpPeer : IDisposable
    {
        private readonly UdpClient _udp;

                public int Port => ((IPEndPoint)_udp.Client.LocalEndPoint).Port;

        public UdpPeer(IPAddress address, int port = 0)
        {
            _udp = new UdpClient();
            _udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _udp.Client.Bind(new IPEndPoint(address, port));
            new Thread(Answer) { IsBackground = true }.Start();
        }

        private void Answer()
        {
            try
            {
                while (true)
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    var text = Encoding.ASCII.GetString(_udp.Receive(ref from));
                    if (!text.ToLower().Contains("found"))
                    {
                        var reply = Encoding.ASCII.GetBytes("device found");
                        _udp.Send(reply, reply.Length, from);
                    }
                }
            }
            catch (Exception) { }
        }

        public void Dispose()
        {
            _udp.Close();
        }

        public static void Run(string[] args)
        {
            var peer = new UdpPeer(IPAddress.Parse(args[0]), int.Parse(args[1]));
            Console.WriteLine("UDP peer on " + args[0] + ":" + peer.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
