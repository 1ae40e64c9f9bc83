// Stand-in for an MR6100 UHF long-range reader: a loopback TCP server holding the tags in its field, answering the
// line protocol of the MR6100Api stand-in ("VER", "INV"). Command line: Devices uhf <port> <epc-hex>...
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Devices.Uhf
{
    public class UhfReader : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private readonly List<string> _tags = new List<string>();

        public byte Major { get; set; } = 1;
        public byte Minor { get; set; } = 2;
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public UhfReader(int port = 0)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        /// <summary>Puts a tag in the field: 12 bytes of EPC in hex.</summary>
        public void AddTag(string epc)
        {
            lock (_tags) _tags.Add(epc);
        }

        /// <summary>Breaks every open link, as a reader that loses its network does.</summary>
        public void DropLinks()
        {
            lock (_clients) { _clients.ForEach(c => c.Close()); _clients.Clear(); }
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    lock (_clients) _clients.Add(client);
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception) { }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                var reader = new StreamReader(client.GetStream());
                var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" };
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line == "VER")
                        writer.WriteLine(Major + " " + Minor);
                    else if (line == "INV")
                        lock (_tags) writer.WriteLine(string.Join(" ", _tags));
                    else
                        writer.WriteLine("?");
                }
            }
            catch (Exception) { }
            finally { client.Close(); }
        }

        public void Dispose()
        {
            _listener.Stop();
            DropLinks();
        }

        public static void Run(string[] args)
        {
            var reader = new UhfReader(int.Parse(args[0]));
            foreach (var epc in args.Skip(1))
                reader.AddTag(epc);
            Console.WriteLine("UHF reader on 127.0.0.1:" + reader.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
