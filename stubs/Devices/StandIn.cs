// Base of the device stand-ins: a device that talks over a byte stream, served on loopback TCP, on a serial pty, or
// behind another stand-in (a modem or a Tibbo module in front of it).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Devices.Serial;

namespace Devices
{
    /// <summary>
    /// A device stand-in holds one conversation per link (a TCP client, a serial line, a call through a modem): Attach
    /// starts one and returns what takes the bytes that the peer sends. Dispose stops every listener and line.
    /// </summary>
    public abstract class StandIn : IDisposable
    {
        private readonly List<Action> _closers = new List<Action>();
        private readonly List<Action> _links = new List<Action>();

        /// <summary>Starts a conversation whose replies go to <paramref name="send"/>; returns the receiver of the peer's bytes.</summary>
        public abstract Action<byte[]> Attach(Action<byte[]> send);

        /// <summary>
        /// Listens on 127.0.0.1 (port 0 takes a free port) and returns the port bound. A link whose peer has closed its
        /// sending side is closed too.
        /// </summary>
        public int ListenTcp(int port = 0)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            AddCloser(listener.Stop);
            Run(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    lock (_links)
                        _links.Add(client.Close);
                    var stream = client.GetStream();
                    Run(() =>
                    {
                        Pump(stream.Read, Attach(Sender(stream.Write)));
                        client.Close();
                    });
                }
            });
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        /// <summary>
        /// Serves the device on a new serial line: the code under test opens port <see cref="Pty.PortNumber"/> (the link
        /// COMn in the working directory).
        /// </summary>
        public Pty OpenSerial()
        {
            var pty = new Pty();
            AddCloser(pty.Dispose);
            Run(() => Pump(pty.Read, Attach(Sender(pty.Write))));
            return pty;
        }

        /// <summary>Runs the stand-in from the command line on a TCP port, or on a new serial line for "serial", until Ctrl-C.</summary>
        protected void Serve(string name, string where)
        {
            if (where == "serial")
            {
                var pty = OpenSerial();
                Console.WriteLine(name + " on serial port " + pty.PortName + " (" + pty.LinkPath + ")");
            }
            else
                Console.WriteLine(name + " on 127.0.0.1:" + ListenTcp(int.Parse(where)));
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            stop.WaitOne();
            Dispose();
        }

        /// <summary>Breaks every open TCP link, as a device that loses its network does; it still listens.</summary>
        public void DropLinks()
        {
            lock (_links)
            {
                _links.ForEach(close => close());
                _links.Clear();
            }
        }

        public void Dispose()
        {
            lock (_closers)
            {
                foreach (var close in _closers)
                    close();
                _closers.Clear();
            }
            DropLinks();
        }

        private void AddCloser(Action close)
        {
            lock (_closers)
                _closers.Add(close);
        }

        private static void Pump(Func<byte[], int, int, int> read, Action<byte[]> receive)
        {
            var buffer = new byte[4096];
            int count;
            while ((count = read(buffer, 0, buffer.Length)) > 0)
            {
                var bytes = new byte[count];
                Array.Copy(buffer, bytes, count);
                receive(bytes);
            }
        }

        /// <summary>Writes whole replies one at a time; a peer that has gone loses them, as on a real line.</summary>
        private static Action<byte[]> Sender(Action<byte[], int, int> write)
        {
            var writeLock = new object();
            return bytes =>
            {
                try
                {
                    lock (writeLock)
                        write(bytes, 0, bytes.Length);
                }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
            };
        }

        /// <summary>Runs a link on its own thread; a link that the peer or Dispose closes just ends.</summary>
        private static void Run(Action link)
        {
            new Thread(() =>
            {
                try
                {
                    link();
                }
                catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException || e is InvalidOperationException || e is ThreadAbortException) { }
                catch (Exception e)
                {
                    Console.Error.WriteLine("stand-in: " + e);
                }
            }) { IsBackground = true }.Start();
        }
    }
}
