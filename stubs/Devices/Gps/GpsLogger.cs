// Stand-in of the GPS card logger: text commands, each ended by a carriage return; "J" fetches the reply of the command
// before it. Started, it logs each card read with the time and its position, unless the card is the tag (then it only
// beeps) or the delay since the last record has not passed. Its memory is read 6 slots at a time from a read pointer.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Devices.Gps
{
    /// <summary>
    /// Commands: C the 6 slots at the read pointer (record lines ending CRLF, unwritten slots all F), or "no record" when
    /// the pointer is at the end; I moves the pointer on by 6 (not past the last record); O start, F stop; D then 2 hex
    /// digits sets the delay (seconds); E gives it; T then 6 hex digits (the card number's first 3 and last 5 decimal
    /// digits) sets the tag; U gives it. Replies end with "ok".
    /// </summary>
    public class GpsLogger : StandIn
    {
        private const string EmptySlot = "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF";
        private readonly object _lock = new object();
        private DateTime _lastRecord = DateTime.MinValue;

        /// <summary>The logged records, as the lines the logger sends: card, yyyyMMddHHmmss, latitude, longitude.</summary>
        public List<string> Records { get; } = new List<string>();
        public int Pointer { get; set; }
        public bool Running { get; private set; }
        public int Delay { get; private set; }
        public string Tag { get; private set; } = "000000";
        public int Beeps { get; private set; }
        public double Latitude { get; set; } = 35.6892;
        public double Longitude { get; set; } = 51.389;

        /// <summary>A card comes near the reader.</summary>
        public void ReadCard(int card)
        {
            lock (_lock)
            {
                if (!Running)
                    return;
                if (card == Convert.ToInt32(Tag.Substring(0, 2), 16) * 100000 + Convert.ToInt32(Tag.Substring(2), 16))
                {
                    Beeps++;
                    return;
                }
                var now = DateTime.Now;
                if ((now - _lastRecord).TotalSeconds < Delay)
                    return;
                _lastRecord = now;
                Records.Add(string.Format(CultureInfo.InvariantCulture, "{0:D8},{1:yyyyMMddHHmmss},{2:F6},{3:F6}", card, now, Latitude, Longitude));
            }
        }

        /// <summary>Command line: gps [port | serial]; card numbers on stdin are read by the logger.</summary>
        public static void Run(string[] args)
        {
            var logger = new GpsLogger();
            new System.Threading.Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                    logger.ReadCard(int.Parse(line));
            }) { IsBackground = true }.Start();
            logger.Serve("GPS card logger", args.Length > 0 ? args[0] : "0");
        }

        public override Action<byte[]> Attach(Action<byte[]> send)
        {
            var text = new StringBuilder();
            string argumentOf = null, reply = null;
            return bytes =>
            {
                foreach (var b in bytes)
                {
                    if (b != '\r' && b != '\n')
                    {
                        text.Append((char)b);
                        continue;
                    }
                    var command = text.ToString();
                    text.Clear();
                    if (command.Length == 0)
                        continue;
                    lock (_lock)
                    {
                        if (argumentOf != null)
                        {
                            reply = SetValue(argumentOf, command);
                            argumentOf = null;
                            continue;
                        }
                        switch (command)
                        {
                            case "J":
                                if (reply != null)
                                    send(Encoding.ASCII.GetBytes(reply));
                                reply = null;
                                break;
                            case "C":
                                reply = ReadSlots();
                                break;
                            case "I":
                                Pointer = Math.Min(Pointer + 6, Records.Count);
                                reply = "ok";
                                break;
                            case "O":
                            case "F":
                                Running = command == "O";
                                reply = "ok";
                                break;
                            case "D":
                            case "T":
                                argumentOf = command;
                                break;
                            case "E":
                                reply = Delay.ToString("X2") + "ok";
                                break;
                            case "U":
                                reply = Tag + "ok";
                                break;
                        }
                    }
                }
            };
        }

        private string SetValue(string command, string value)
        {
            int number;
            if (value.Length != (command == "D" ? 2 : 6) || !int.TryParse(value, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out number))
                return "error";
            if (command == "D")
                Delay = number;
            else
                Tag = value;
            return "ok";
        }

        private string ReadSlots()
        {
            if (Pointer >= Records.Count)
                return "no record";
            var slots = new StringBuilder();
            for (var i = Pointer; i < Pointer + 6; i++)
                slots.Append(i < Records.Count ? Records[i] : EmptySlot).Append("\r\n");
            return slots.ToString();
        }
    }
}
