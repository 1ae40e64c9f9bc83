// Stand-in of the R2 access controller (TorleTor's AccessControlR2) on the HDLC stand-in: keeps a clock, users, time
// zones, holiday tables, an event memory with a read pointer, and parameters, and answers the R2 commands from that state.
// Users, time zones and holiday tables are kept as the bytes that their create commands carry, so a get gives back what
// was created. Command line: Devices accesscontrolr2 [port | serial].
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Devices.Hdlc;
using TorleTor;

namespace Devices.AccessControlR2
{
    /// <summary>
    /// Replies are data or one HdlcResults byte (Success, Error for a refused command or an unknown user or table, NoData
    /// for nothing to give). Numbers are little-endian. Lists and events come a page at a time. Events are 16 bytes:
    /// user code (5), year (2), month, day, hour, minute, second, then 4 zero bytes. The plain dump command (64) gives the
    /// page at the read pointer; the poll (65) moves the pointer past the page last given and gives the next one.
    /// </summary>
    public class AccessControlR2Device : HdlcDevice
    {
        public const int UserCapacity = 1000, TableCapacity = 32, EventCapacity = 50000, Page = 4, IndexPage = 8;
        private const byte Success = (byte)HdlcResults.Success, Error = (byte)HdlcResults.Error, NoData = (byte)HdlcResults.NoData;
        private readonly SortedDictionary<short, byte[]> _users = new SortedDictionary<short, byte[]>();
        private readonly SortedDictionary<byte, byte[]> _timeZones = new SortedDictionary<byte, byte[]>();
        private readonly SortedDictionary<byte, byte[]> _holidayTables = new SortedDictionary<byte, byte[]>();
        private readonly List<byte[]> _events = new List<byte[]>();
        private int _readPointer, _pageGiven;
        private TimeSpan _offset;
        private byte _lastCommand;

        public AccessControlR2Device()
        {
            Parameters[AccessControlR2Parameters.DaylightSaving] = 0;
            Parameters[AccessControlR2Parameters.DeviceAddress] = 1;
            Parameters[AccessControlR2Parameters.BaudRate] = 3;
            Parameters[AccessControlR2Parameters.CalendarType] = 0;
            Handle(0x01, data => Encoding.ASCII.GetBytes(Model + ";" + Firmware + ";Rec " + _events.Count + ";CAM 0"));
            Handle(0x02, data => new[] { (byte)(_readPointer < _events.Count ? 1 : 0), _lastCommand }, false);
            Handle(3, data => Time(DateTime.Now + _offset));
            Handle(4, data =>
            {
                _offset = new DateTime(data[2] | data[3] << 8, data[4], data[5], data[6], data[7], data[8]) - DateTime.Now;
                return new[] { Success };
            });
            Handle(16, data => Store(_users, UserCapacity, data.Skip(1).ToArray(), FindUser(data.Skip(1).Take(5).ToArray()) ?? FreeSlot()));
            Handle(17, data => Delete(_users, FindUser(data.Skip(1).ToArray())));
            Handle(18, data => Erase(_users));
            Handle(19, data => Get(_users, FindUser(data.Skip(1).ToArray())));
            Handle(20, data => List(_users, (short)(data[1] | data[2] << 8), Page, (slot, user) => new[] { (byte)slot, (byte)(slot >> 8) }.Concat(user.Take(5)), Error));
            Handle(21, data => BitConverter.GetBytes((short)UserCapacity).Concat(BitConverter.GetBytes((short)_users.Count)).ToArray());
            Tables(32, _timeZones);
            Tables(48, _holidayTables);
            Handle(64, data => data.Length > 1 ? Events(BitConverter.ToInt32(data, 1), false) : Events(_readPointer, true));
            Handle(65, data =>
            {
                _readPointer += _pageGiven;
                return Events(_readPointer, true);
            });
            Handle(66, data =>
            {
                _events.Clear();
                _readPointer = 0;
                return new[] { Success };
            });
            Handle(69, data => new[] { EventCapacity, _events.Count, _readPointer, _events.Count }.SelectMany(BitConverter.GetBytes).ToArray());
            Handle(80, data => Parameters.ContainsKey((AccessControlR2Parameters)data[1]) ? new[] { Parameters[(AccessControlR2Parameters)data[1]] } : new[] { Error });
            Handle(81, data =>
            {
                Parameters[(AccessControlR2Parameters)data[1]] = data[2];
                return new[] { Success };
            });
        }

        public string Model { get; set; } = "AC-R2";
        public string Firmware { get; set; } = "VER 2.10";

        /// <summary>The parameters by code: daylight saving 0/1, address, baud rate code 0-7 (3: 9600), calendar 0 Christian / 1 Solar.</summary>
        public Dictionary<AccessControlR2Parameters, byte> Parameters { get; } = new Dictionary<AccessControlR2Parameters, byte>();

        /// <summary>Command line: accesscontrolr2 [port | serial]; the controller holds 10 sample events.</summary>
        public static void Run(string[] args)
        {
            var device = new AccessControlR2Device();
            for (var i = 1; i <= 10; i++)
                device.AddEvent(1000 + i, DateTime.Now.AddMinutes(-i));
            device.Serve("Access controller R2", args.Length > 0 ? args[0] : "0");
        }

        public void AddEvent(long code, DateTime time)
        {
            AddEvent(BitConverter.GetBytes(code).Take(5).Concat(Time(time)).Concat(new byte[4]).ToArray());
        }

        /// <summary>Adds an event as its 16 bytes (a damaged one too).</summary>
        public void AddEvent(byte[] record)
        {
            lock (_events)
                _events.Add(record);
        }

        /// <summary>Answers a command from the state, noting it as the last command (which command 2 reports) unless told not to.</summary>
        private void Handle(byte command, Func<byte[], byte[]> handler, bool noteCommand = true)
        {
            On(command, data =>
            {
                lock (_events)
                {
                    if (noteCommand)
                        _lastCommand = command;
                    return handler(data);
                }
            });
        }

        /// <summary>The six commands of a kind of table, from its create command on: create, delete, erase, get, list, status.</summary>
        private void Tables(byte create, SortedDictionary<byte, byte[]> tables)
        {
            Handle(create, data => Store(tables, TableCapacity, data.Skip(1).ToArray(), data[1]));
            Handle((byte)(create + 1), data => Delete(tables, tables.ContainsKey(data[1]) ? data[1] : (byte?)null));
            Handle((byte)(create + 2), data => Erase(tables));
            Handle((byte)(create + 3), data => Get(tables, tables.ContainsKey(data[1]) ? data[1] : (byte?)null));
            Handle((byte)(create + 4), data => List(tables, data[1], IndexPage, (index, table) => new[] { index }, NoData));
            Handle((byte)(create + 5), data => new[] { (byte)TableCapacity, (byte)tables.Count });
        }

        private static byte[] Time(DateTime time)
        {
            return new[] { (byte)time.Year, (byte)(time.Year >> 8), (byte)time.Month, (byte)time.Day, (byte)time.Hour, (byte)time.Minute, (byte)time.Second };
        }

        /// <summary>The slot of the user whose code (5 bytes) or slot (2 bytes) is given.</summary>
        private short? FindUser(byte[] key)
        {
            if (key.Length == 2)
                return _users.ContainsKey(BitConverter.ToInt16(key, 0)) ? BitConverter.ToInt16(key, 0) : (short?)null;
            return _users.Where(user => user.Value.Take(5).SequenceEqual(key)).Select(user => (short?)user.Key).FirstOrDefault();
        }

        private short FreeSlot()
        {
            short slot = 0;
            while (_users.ContainsKey(slot))
                slot++;
            return slot;
        }

        private static byte[] Store<T>(SortedDictionary<T, byte[]> items, int capacity, byte[] item, T key)
        {
            if (!items.ContainsKey(key) && items.Count >= capacity)
                return new[] { Error };
            items[key] = item;
            return new[] { Success };
        }

        private static byte[] Delete<T>(SortedDictionary<T, byte[]> items, T? key) where T : struct
        {
            return new[] { key.HasValue && items.Remove(key.Value) ? Success : Error };
        }

        private static byte[] Erase<T>(SortedDictionary<T, byte[]> items)
        {
            items.Clear();
            return new[] { Success };
        }

        private static byte[] Get<T>(SortedDictionary<T, byte[]> items, T? key) where T : struct
        {
            return key.HasValue ? items[key.Value] : new[] { NoData };
        }

        /// <summary>A page of the entries from the key given on, or the status byte none when there are none.</summary>
        private static byte[] List<T>(SortedDictionary<T, byte[]> items, T start, int page, Func<T, byte[], IEnumerable<byte>> entry, byte none) where T : IComparable<T>
        {
            var entries = items.Where(item => item.Key.CompareTo(start) >= 0).Take(page).SelectMany(item => entry(item.Key, item.Value)).ToArray();
            return entries.Length > 0 ? entries : new[] { none };
        }

        /// <summary>A page of events from the address, or NoData; atReadPointer notes the page for the next poll.</summary>
        private byte[] Events(int address, bool atReadPointer)
        {
            var page = _events.Skip(Math.Max(address, 0)).Take(Page).ToList();
            if (atReadPointer)
                _pageGiven = page.Count;
            return page.Count > 0 ? page.SelectMany(e => e).ToArray() : new[] { NoData };
        }
    }
}
