// Stand-in of an RS485 access controller (TorleTor's AccessControl): keeps keys in numbered slots with their passwords,
// status bits, a clock and a queue of records, and answers the controller's text commands in TorleTor's
// RS485AccessControl framing; a packet for another address gets no reply.
// Command line: Devices accesscontrol [port | serial] [address].
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TorleTor;

namespace Devices.AccessControl
{
    /// <summary>
    /// A command that only succeeds or fails gets one character: 0 done, 2 wrong check character, 3 unknown command or key.
    /// A key is kept as the 26 characters that "A" carries (ID, start, end), a password as the 4 that "K" carries. "H"
    /// gives the record count and the first two records (19 digits each: ID, MMdd, Persian weekday 1-7 from Saturday,
    /// HHmmss; zeros where there is none), then "00"; "M" drops the records that the last "H" gave. The clock keeps no
    /// year: "F" sets the date in the current year.
    /// </summary>
    public class AccessControlDevice : StandIn
    {
        public const int KeySlots = 500;
        private static readonly Encoding Ansi = Encoding.GetEncoding(1252);
        private readonly string[] _keys = new string[KeySlots];
        private readonly List<string> _records = new List<string>();
        private readonly object _lock = new object();
        private int _given;
        private TimeSpan _offset;

        /// <summary>The address that the controller answers; "E" changes it.</summary>
        public int Address { get; set; } = 1;

        /// <summary>The bits that "I" sets (a cleared bit 0, 1, 2: relay board, door sensor, acknowledge).</summary>
        public int Status { get; private set; } = 0x1FF;

        /// <summary>The slot that "A" wrote last.</summary>
        public int LastKeyNo { get; private set; }

        /// <summary>The passwords that "K" set, by key ID (8 digits).</summary>
        public Dictionary<string, string> Passwords { get; } = new Dictionary<string, string>();

        /// <summary>Command line: accesscontrol [port | serial] [address]; the controller holds 5 sample records.</summary>
        public static void Run(string[] args)
        {
            var device = new AccessControlDevice { Address = args.Length > 1 ? int.Parse(args[1]) : 1 };
            for (var i = 1; i <= 5; i++)
                device.AddRecord(1000 + i, DateTime.Now.AddMinutes(-i));
            device.Serve("Access controller " + device.Address, args.Length > 0 ? args[0] : "0");
        }

        public void AddRecord(long id, DateTime time)
        {
            AddRecord(id.ToString("00000000") + time.ToString("MMdd") + PersianWeekday(time) + time.ToString("HHmmss"));
        }

        /// <summary>Adds a record as its 19 characters (a damaged one too).</summary>
        public void AddRecord(string record)
        {
            lock (_lock)
                _records.Add(record);
        }

        public override Action<byte[]> Attach(Action<byte[]> send)
        {
            var packet = new StringBuilder();
            return bytes =>
            {
                foreach (var c in Ansi.GetString(bytes))
                {
                    packet.Append(c);
                    if (c != '\r')
                        continue;
                    var reply = Answer(packet.ToString());
                    packet.Clear();
                    if (reply != null)
                        send(reply);
                }
            };
        }

        private static int PersianWeekday(DateTime time)
        {
            return ((int)time.DayOfWeek + 1) % 7 + 1;
        }

        /// <summary>The framed reply to one packet, or null when it is not for this controller.</summary>
        private byte[] Answer(string packet)
        {
            lock (_lock)
            {
                var framing = new RS485AccessControl(Address);
                var data = Ansi.GetBytes(packet);
                if (!framing.DecodePacket(ref data))
                    return packet.StartsWith(Address.ToString("D3")) ? framing.EncodePacket("2") : null;
                var command = Ansi.GetString(data);
                var reply = Execute(command);
                return framing.EncodePacket(reply);
            }
        }

        private string Execute(string command)
        {
            var now = DateTime.Now + _offset;
            var body = command.Substring(1);
            int slot;
            switch (command[0])
            {
                case 'A':
                    slot = Array.FindIndex(_keys, k => k != null && k.Substring(0, 8) == body.Substring(0, 8));
                    if (slot < 0)
                        slot = Array.IndexOf(_keys, null);
                    if (slot < 0 || body.Length != 26)
                        return "3";
                    _keys[slot] = body;
                    LastKeyNo = slot;
                    return slot.ToString("000");
                case 'B':
                    slot = int.Parse(body);
                    if (slot >= KeySlots)
                        return "3";
                    return _keys[slot] ?? "0";
                case 'C':
                    Array.Clear(_keys, 0, KeySlots);
                    Passwords.Clear();
                    return "0";
                case 'J':
                    slot = int.Parse(body);
                    if (slot >= KeySlots)
                        return "3";
                    _keys[slot] = null;
                    return "0";
                case 'K':
                    if (!_keys.Any(k => k != null && k.Substring(0, 8) == body.Substring(0, 8)))
                        return "3";
                    Passwords[body.Substring(0, 8)] = body.Substring(8);
                    return "0";
                case 'E':
                    Address = int.Parse(body);
                    return "0";
                case 'I':
                    Status = int.Parse(body);
                    return "0";
                case 'F':
                    _offset = new DateTime(now.Year, int.Parse(body.Substring(0, 2)), int.Parse(body.Substring(2, 2)),
                        int.Parse(body.Substring(5, 2)), int.Parse(body.Substring(7, 2)), 0) - DateTime.Now;
                    return "0";
                case 'G':
                    return now.ToString("MMdd") + PersianWeekday(now) + now.ToString("HHmm");
                case 'D':
                    return LastKeyNo.ToString("000") + Math.Min(_records.Count, 999).ToString("000") + (Status % 1000).ToString("000");
                case 'H':
                    _given = Math.Min(_records.Count, 2);
                    return Math.Min(_records.Count, 999).ToString("000")
                        + (_records.Count > 0 ? _records[0] : new string('0', 19))
                        + (_records.Count > 1 ? _records[1] : new string('0', 19)) + "00";
                case 'M':
                    _records.RemoveRange(0, _given);
                    _given = 0;
                    return "0";
                default:
                    return "3";
            }
        }
    }
}
