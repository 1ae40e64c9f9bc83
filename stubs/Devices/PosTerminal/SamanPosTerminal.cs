// Stand-in of a Saman POS terminal on a serial line: reads a payment request (the XML that PosSaman builds, one UTF-8
// line) and answers one line of XML: approved with the total it read, the invoice number and a trace number, or
// declined when the total is not a positive whole number of rials.
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Linq;

namespace Devices.PosTerminal
{
    public class SamanPosTerminal : StandIn
    {
        private int _trace;

        /// <summary>Command line: posterminal, on a new serial line.</summary>
        public static void Run(string[] args)
        {
            new SamanPosTerminal().Serve("Saman POS terminal", "serial");
        }

        public override Action<byte[]> Attach(Action<byte[]> send)
        {
            var line = new List<byte>();
            return bytes =>
            {
                foreach (var b in bytes)
                {
                    if (b != '\n')
                    {
                        line.Add(b);
                        continue;
                    }
                    send(Encoding.UTF8.GetBytes(Answer(Encoding.UTF8.GetString(line.ToArray())) + "\n"));
                    line.Clear();
                }
            };
        }

        private string Answer(string request)
        {
            var root = XDocument.Parse(request).Root;
            var total = (string)root.Element("TotalFee");
            var reply = new XElement("ROOT");
            if (long.TryParse(total, out var amount) && amount > 0)
                reply.Add(new XElement("RespCode", "00"), new XElement("RespMsg", "Approved"),
                    new XElement("TraceNumber", System.Threading.Interlocked.Increment(ref _trace)));
            else
                reply.Add(new XElement("RespCode", "13"), new XElement("RespMsg", "Invalid amount"));
            reply.Add(new XElement("Amount", total), new XElement("Factnum", (string)root.Element("Value6")));
            return reply.ToString(SaveOptions.DisableFormatting);
        }
    }
}
