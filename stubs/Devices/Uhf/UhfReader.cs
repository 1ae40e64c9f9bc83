// Stand-in for an MR6100 UHF long-range reader (firmware 1.2): a device on loopback TCP holding the tags in its field,
// answering the line protocol of the MR6100Api stand-in ("VER", "INV"). Command line: Devices uhf <port> <epc-hex>...
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Devices.Uhf
{
    public class UhfReader : StandIn
    {
        private readonly List<string> _tags = new List<string>();

        /// <summary>Puts a tag in the field: 12 bytes of EPC in hex.</summary>
        public void AddTag(string epc)
        {
            lock (_tags) _tags.Add(epc);
        }

        public override Action<byte[]> Attach(Action<byte[]> send)
        {
            var line = new StringBuilder();
            return bytes =>
            {
                foreach (var b in bytes)
                {
                    if (b != '\n')
                    {
                        line.Append((char)b);
                        continue;
                    }
                    string reply = "?";
                    if (line.ToString() == "VER")
                        reply = "1 2";
                    else if (line.ToString() == "INV")
                        lock (_tags) reply = string.Join(" ", _tags);
                    line.Clear();
                    send(Encoding.ASCII.GetBytes(reply + "\n"));
                }
            };
        }

        public static void Run(string[] args)
        {
            var reader = new UhfReader();
            foreach (var epc in args.Skip(1))
                reader.AddTag(epc);
            reader.Serve("UHF reader", args.Length > 0 ? args[0] : "0");
        }
    }
}
