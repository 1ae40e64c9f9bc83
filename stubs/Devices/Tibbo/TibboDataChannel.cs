// Stand-in of a Tibbo device server's data channel on TCP, with the serial device behind the module: when a password is
// set, a client logs in with STX 'L' password CR (answered STX 'A' CR, or STX 'D' CR for a wrong password) and logs out
// with STX 'O' CR (answered with the single byte 'A'); from then on the data passes to the device behind and back.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Devices.Tibbo
{
    /// <summary>
    /// Before the logout, bytes outside a STX..CR command (the client's 0x00 probes) are ignored and other commands are
    /// refused (STX 'R' CR once logged in, STX 'D' CR before). Without a password the data passes from the start.
    /// </summary>
    public class TibboDataChannel : StandIn
    {
        private readonly StandIn _behind;

        public TibboDataChannel(StandIn behind, string password = null)
        {
            _behind = behind;
            Password = password;
        }

        /// <summary>The module's password (up to six characters), or null for a channel without login.</summary>
        public string Password { get; }

        /// <summary>How many logins the channel has accepted.</summary>
        public int Logins { get; private set; }

        /// <summary>Command line: tibbodata [port [password]], with a clock (an HDLC device) behind it.</summary>
        public static void Run(string[] args)
        {
            new TibboDataChannel(new Clock.ClockDevice(), args.Length > 1 ? args[1] : null).Serve("Tibbo data channel", args.Length > 0 ? args[0] : "0");
        }

        public override Action<byte[]> Attach(Action<byte[]> send)
        {
            var device = Password == null ? Device(send) : null;
            List<byte> command = null;
            var loggedIn = false;
            return bytes =>
            {
                for (var i = 0; i < bytes.Length && device == null; i++)
                {
                    if (bytes[i] == 0x02)
                        command = new List<byte>();
                    else if (command != null && bytes[i] != 0x0D)
                        command.Add(bytes[i]);
                    else if (command != null)
                    {
                        var text = Encoding.ASCII.GetString(command.ToArray());
                        command = null;
                        if (text.StartsWith("L"))
                        {
                            loggedIn = text.Substring(1) == Password;
                            if (loggedIn)
                                Logins++;
                            send(new byte[] { 0x02, (byte)(loggedIn ? 'A' : 'D'), 0x0D });
                        }
                        else if (text == "O" && loggedIn)
                        {
                            send(new[] { (byte)'A' });
                            device = Device(send);
                            if (i + 1 < bytes.Length)
                                device(bytes.Skip(i + 1).ToArray());
                            return;
                        }
                        else
                            send(new byte[] { 0x02, (byte)(loggedIn ? 'R' : 'D'), 0x0D });
                    }
                }
                if (device != null)
                    device(bytes);
            };
        }

        private Action<byte[]> Device(Action<byte[]> send)
        {
            return _behind != null ? _behind.Attach(send) : send;
        }
    }
}
