// Stand-in of the reader of bus card readers' MMC cards, on a serial line: it holds the records of the card in it and
// answers each request ("R" and a CR) with the next one, a line ended by a CR (an empty line once none is left).
// Command line: Devices mmc (serves a new serial line; the reader holds 5 sample records).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Devices.Mmc
{
    /// <summary>A record line is the card number and the time as yyyyMMddHHmmss, comma-separated.</summary>
    public class MmcReader : StandIn
    {
        private readonly Queue<string> _records = new Queue<string>();

        public static void Run(string[] args)
        {
            var reader = new MmcReader();
            for (var i = 0; i < 5; i++)
                reader.AddRecord(4000000001 + i, DateTime.Now.Date.AddHours(7).AddMinutes(13 * i));
            reader.Serve("MMC card reader", "serial");
        }

        public void AddRecord(long card, DateTime time)
        {
            AddLine(card.ToString(CultureInfo.InvariantCulture) + "," + time.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture));
        }

        /// <summary>Stores a line as it is, such as a damaged record.</summary>
        public void AddLine(string line)
        {
            lock (_records)
                _records.Enqueue(line);
        }

        public override Action<byte[]> Attach(Action<byte[]> send)
        {
            var command = new StringBuilder();
            return bytes =>
            {
                foreach (var b in bytes)
                {
                    if (b != 0x0D)
                    {
                        command.Append((char)b);
                        continue;
                    }
                    if (command.ToString() == "R")
                        lock (_records)
                            send(Encoding.ASCII.GetBytes((_records.Count > 0 ? _records.Dequeue() : string.Empty) + "\r"));
                    command.Clear();
                }
            };
        }
    }
}
