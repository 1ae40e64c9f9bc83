// Stand-in of a Hayes modem on a serial line: echoes and answers AT commands, dials (ATDT/ATDP) with the result code set in
// DialResult, and after CONNECT carries the data to the device behind it (or echoes it when there is none) until "+++"
// after a silence brings it back to command mode, where ATH (ath0) hangs up.
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Devices.Hdlc;

namespace Devices.Modem
{
    /// <summary>
    /// Result codes are verbose ("\r\nOK\r\n"). Any byte sent while a dial is under way abandons it (NO CARRIER). The state
    /// properties tell what the last call did.
    /// </summary>
    public class HayesModem : StandIn
    {
        private readonly StandIn _behind;

        public HayesModem(StandIn behind = null)
        {
            _behind = behind;
        }

        /// <summary>What a dial gets: "CONNECT 9600" (the default) or another CONNECT &lt;baud&gt;, BUSY, NO CARRIER, NO DIALTONE.</summary>
        public string DialResult { get; set; } = "CONNECT 9600";

        /// <summary>How long a dial takes before its result code.</summary>
        private static readonly TimeSpan DialTime = TimeSpan.FromSeconds(2.5);

        /// <summary>The silence before "+++" that makes it an escape rather than data.</summary>
        private static readonly TimeSpan GuardTime = TimeSpan.FromSeconds(0.5);

        /// <summary>The last dial command as received, e.g. "ATDT 5551234".</summary>
        public string Dialed { get; private set; }

        /// <summary>True from CONNECT until the call is hung up.</summary>
        public bool InCall { get; private set; }

        /// <summary>Command line: modem [dial result], on a new serial line, with an HDLC device behind it.</summary>
        public static void Run(string[] args)
        {
            new HayesModem(new HdlcDevice()) { DialResult = args.Length > 0 ? string.Join(" ", args) : "CONNECT 9600" }.Serve("Hayes modem", "serial");
        }

        public override Action<byte[]> Attach(Action<byte[]> send)
        {
            return new Line(this, send).Receive;
        }

        private sealed class Line
        {
            private readonly HayesModem _modem;
            private readonly Action<byte[]> _send;
            private readonly StringBuilder _command = new StringBuilder();
            private Action<byte[]> _device;
            private bool _online;
            private Timer _dial;
            private int _pluses;
            private DateTime _last = DateTime.MinValue;

            public Line(HayesModem modem, Action<byte[]> send)
            {
                _modem = modem;
                _send = send;
            }

            public void Receive(byte[] bytes)
            {
                var data = new List<byte>();
                Action<byte[]> device;
                lock (this)
                {
                    foreach (var b in bytes)
                    {
                        var now = DateTime.UtcNow;
                        var quiet = now - _last >= GuardTime;
                        _last = now;
                        if (!_online)
                            Command(b);
                        else if (b == '+' && (_pluses > 0 || quiet))
                        {
                            if (++_pluses < 3)
                                continue;
                            _pluses = 0;
                            _online = false;
                            Reply("OK");
                        }
                        else
                        {
                            for (; _pluses > 0; _pluses--)
                                data.Add((byte)'+');
                            data.Add(b);
                        }
                    }
                    device = _device;
                }
                if (data.Count > 0 && device != null)
                    device(data.ToArray());
            }

            private void Command(byte b)
            {
                if (_dial != null)
                {
                    _dial.Dispose();
                    _dial = null;
                    Reply("NO CARRIER");
                    return;
                }
                _send(new[] { b });
                if (b != '\r')
                {
                    if (b != '\n')
                        _command.Append((char)b);
                    return;
                }
                var command = _command.ToString().Trim();
                _command.Clear();
                var upper = command.ToUpperInvariant();
                if (upper.Length == 0)
                    return;
                if (!upper.StartsWith("AT"))
                    Reply("ERROR");
                else if (upper.StartsWith("ATD"))
                {
                    _modem.Dialed = command;
                    _dial = new Timer(_ => Answer(), null, DialTime, Timeout.InfiniteTimeSpan);
                }
                else
                {
                    if (upper.StartsWith("ATH"))
                    {
                        _device = null;
                        _modem.InCall = false;
                    }
                    Reply("OK");
                }
            }

            /// <summary>Ends a dial with the modem's result code.</summary>
            private void Answer()
            {
                lock (this)
                {
                    if (_dial == null)
                        return;
                    _dial.Dispose();
                    _dial = null;
                    var result = _modem.DialResult;
                    if (result.StartsWith("CONNECT"))
                    {
                        _device = _modem._behind != null ? _modem._behind.Attach(Deliver) : Deliver;
                        _online = true;
                        _modem.InCall = true;
                        _last = DateTime.UtcNow;
                    }
                    Reply(result);
                }
            }

            /// <summary>Passes the far end's bytes to the line while the call is online.</summary>
            private void Deliver(byte[] bytes)
            {
                if (_online)
                    _send(bytes);
            }

            private void Reply(string result)
            {
                _send(Encoding.ASCII.GetBytes("\r\n" + result + "\r\n"));
            }
        }
    }
}
