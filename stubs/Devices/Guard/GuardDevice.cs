// Stand-in of the ST-GUARD E3 guard-tour reader as its TCP form serves it (HDLC frames without the guard serial): a clock,
// the counters of its log, an event memory with read and write pointers, and fingerprints with a duress map. The codes
// that the library chose (SearchEvent, the internal receiver's serial, the fingerprint results) come from its own enums.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Devices.Hdlc;
using TorleTor;

namespace Devices.Guard
{
    /// <summary>
    /// An event is 8 bytes: Unix seconds (big-endian), the event byte (bit 0: 1 record, 0 impact; bits 7-1: finger id) and
    /// the tag in 3 bytes, each nibble's bits reversed. GetRecord (0x20) hands out up to 4 unread events, IncrementPointer
    /// (0x23) moves the read pointer past them; BulkGetEvent (0x22) answers with one frame: index 0 and up to 180 events,
    /// unwritten ones all 0xFF. A finger is a name that a test puts on the sensor (<see cref="Finger"/>).
    /// </summary>
    public class GuardDevice : HdlcDevice
    {
        private const int RecordBatch = 4, EventsPerFrame = 180, FingerCapacity = 100, DuressCapacity = 4;
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private readonly List<byte[]> _events = new List<byte[]>();
        private readonly Dictionary<int, string> _fingers = new Dictionary<int, string>();
        private readonly HashSet<int> _duress = new HashSet<int>();
        private TimeSpan _clockOffset;
        private int _lastBatch;

        public string Model { get; set; } = "ST-GUARD E3";
        public string Version { get; set; } = "Ver 3.1";
        public int Capacity { get; set; } = 1000;
        public uint Serial { get; set; } = 0x08DCFB67;
        public int Address { get; set; } = 0x14;
        public int ReceiverSerial { get; set; } = 0x00A1B2C3;
        public byte Battery { get; set; } = 80;
        public byte RecordTag { get; set; } = 1;
        public byte LongRange { get; set; }
        public int ReadIndex { get; set; }
        public int WriteIndex => _events.Count;
        public int Unlocks { get; private set; }
        public string Finger { get; set; }

        /// <summary>Finger id to name of every enrolled finger.</summary>
        public IReadOnlyDictionary<int, string> Fingers => _fingers;
        private DateTime Clock => DateTime.Now + _clockOffset;

        public GuardDevice()
        {
            On(0x01, d => Encoding.GetEncoding(1252).GetBytes(Model + ";" + Version + ";Event:" + Capacity));
            On(0x03, d => DateBytes(Clock));
            On(0x04, d =>
            {
                _clockOffset = BytesToDate(d, 1) - DateTime.Now;
                return new[] { (byte)ResponseId.Success };
            });
            On(0x05, d => BitConverter.GetBytes(Serial));
            On(0x07, d => Number(Address, 2));
            On(0x09, d => Number(ReadIndex, 2).Concat(Number(WriteIndex, 2)).Concat(Number(SessionRequests, 2)).Concat(Number(0, 2))
                .Concat(Number(_events.Count, 4)).Concat(Number(_events.Count(e => (e[4] & 1) == 1), 4)).Concat(Number(Unlocks, 2))
                .Concat(new byte[14]).ToArray());
            On(0x10, d => new[] { Battery });
            On(0x11, d => new[] { RecordTag });
            On(0x12, d => new[] { RecordTag = d[1] });
            On(0x17, d => new[] { LongRange });
            On(0x1B, d =>
            {
                ReadIndex = BitConverter.ToInt32(d, 1);
                return new byte[] { 1 };
            });
            On(0x1C, d => Number(ReadIndex, 2));
            On(0x1D, d => Number(WriteIndex, 2));
            On((byte)BrirariaLatestCommands.GetInternalRecieverSeriaNumber, d => Number(ReceiverSerial, 4));
            On(0x62, d =>
            {
                Unlocks++;
                return new byte[] { 1 };
            });
            On((byte)CommandId.GetRecord, d =>
            {
                _lastBatch = Math.Min(RecordBatch, WriteIndex - ReadIndex);
                return _lastBatch > 0 ? _events.Skip(ReadIndex).Take(_lastBatch).SelectMany(e => e).ToArray() : new[] { (byte)NewGuardE3Response.EmptyStatus };
            });
            On((byte)CommandId.IncrementPointer, d =>
            {
                ReadIndex += _lastBatch;
                var moved = _lastBatch > 0;
                _lastBatch = 0;
                return new[] { (byte)(moved ? ResponseId.Success : ResponseId.Failed) };
            });
            On((byte)CommandId.SearchEvent, d =>
            {
                var seconds = (BytesToDate(d, 1) - Epoch).TotalSeconds;
                var index = _events.FindIndex(e => Seconds(e) >= seconds);
                return Number(index < 0 ? 0xFFFF : index, 2);
            });
            On((byte)CommandId.BulkGetEvent, d =>
            {
                int start = d[1] | d[2] << 8 | d[3] << 16, count = Math.Min(EventsPerFrame, d[4] | d[5] << 8);
                return new byte[] { 0 }.Concat(Enumerable.Range(start, count)
                    .SelectMany(i => i < WriteIndex ? _events[i] : Enumerable.Repeat((byte)0xFF, 8).ToArray())).ToArray();
            });
            On(0x30, d =>
            {
                var map = new byte[32];
                foreach (var id in _duress)
                    map[id / 8] |= (byte)(1 << id % 8);
                return map;
            });
            On(0x0C, d => Enroll(false));
            On(0x31, d => Enroll(true));
            On(0x0E, d => FindFinger(out var id) ? Result(HdlcGaudE3Results.Success, id) : Result(Finger == null ? HdlcGaudE3Results.NoFinger : HdlcGaudE3Results.UnregisteredUser, 0));
            On(0x0A, d => DeleteAll(false));
            On(0x32, d => DeleteAll(true));
            On(0x0B, d => DeleteByScan(false));
            On(0x33, d => DeleteByScan(true));
            On(0x0D, d => Delete(d[1], false).Take(1).ToArray());
            On(0x34, d => Delete(d[1], true).Take(1).ToArray());
        }

        /// <summary>Command line: guard [port] (port 0, a free one, by default).</summary>
        public new static void Run(string[] args)
        {
            var guard = new GuardDevice();
            guard.AddEvent(DateTime.UtcNow.AddMinutes(-10), 100123, 0);
            guard.AddEvent(DateTime.UtcNow.AddMinutes(-5), 200456, 3);
            guard.Serve("ST-GUARD E3", args.Length > 0 ? args[0] : "0");
        }

        /// <summary>Writes an event at the write pointer: a tag read (record) or an impact, at a time taken as UTC.</summary>
        public void AddEvent(DateTime time, long tag, int finger, bool record = true)
        {
            var seconds = (uint)(DateTime.SpecifyKind(time, DateTimeKind.Utc) - Epoch).TotalSeconds;
            int high = (int)(tag / 100000), low = (int)(tag % 100000);
            _events.Add(new[] { (byte)(seconds >> 24), (byte)(seconds >> 16), (byte)(seconds >> 8), (byte)seconds,
                    (byte)(finger << 1 | (record ? 1 : 0)), Reversed(high), Reversed(low >> 8), Reversed(low) });
        }

        private byte[] Enroll(bool duress)
        {
            if (FindFinger(out var found))
                return Result(HdlcGaudE3Results.FingerExists, found);
            if (Finger == null)
                return Result(HdlcGaudE3Results.NoFinger, 0);
            if (duress && _duress.Count >= DuressCapacity)
                return Result(HdlcGaudE3Results.DuressFingerMapIsFull, 0);
            var id = Enumerable.Range(1, FingerCapacity).FirstOrDefault(i => !_fingers.ContainsKey(i));
            if (id == 0)
                return Result(HdlcGaudE3Results.UserAreaIsFull, 0);
            _fingers[id] = Finger;
            if (duress)
                _duress.Add(id);
            return Result(HdlcGaudE3Results.Success, id);
        }

        private byte[] DeleteAll(bool duress)
        {
            foreach (var id in _fingers.Keys.Where(i => _duress.Contains(i) == duress).ToList())
                Delete(id, duress);
            return Result(HdlcGaudE3Results.Success, 0).Take(1).ToArray();
        }

        private byte[] DeleteByScan(bool duress)
        {
            return FindFinger(out var id) ? Delete(id, duress) : Result(Finger == null ? HdlcGaudE3Results.NoFinger : HdlcGaudE3Results.UnregisteredUser, 0);
        }

        /// <summary>Deletes a finger of the kind asked: a duress finger only through the duress commands, and back.</summary>
        private byte[] Delete(int id, bool duress)
        {
            if (!_fingers.ContainsKey(id))
                return Result(duress ? HdlcGaudE3Results.DuressFingerIDNotFound : HdlcGaudE3Results.UnregisteredUser, id);
            if (_duress.Contains(id) != duress)
                return Result(duress ? HdlcGaudE3Results.DuressFingerIDNotFound : HdlcGaudE3Results.FingerIsInUnderDuress, id);
            _fingers.Remove(id);
            _duress.Remove(id);
            return Result(HdlcGaudE3Results.Success, id);
        }

        private bool FindFinger(out int id)
        {
            id = _fingers.FirstOrDefault(f => f.Value == Finger).Key;
            return Finger != null && id != 0;
        }

        private static byte[] Result(HdlcGaudE3Results result, int id)
        {
            return new[] { (byte)result, (byte)id };
        }

        /// <summary>The low bytes of a number, low byte first.</summary>
        private static byte[] Number(int value, int count)
        {
            return BitConverter.GetBytes(value).Take(count).ToArray();
        }

        private static byte[] DateBytes(DateTime time)
        {
            return Number(time.Year, 2).Concat(new[] { time.Month, time.Day, time.Hour, time.Minute, time.Second }.Select(n => (byte)n)).ToArray();
        }

        private static DateTime BytesToDate(byte[] data, int at)
        {
            return new DateTime(data[at] | data[at + 1] << 8, data[at + 2], data[at + 3], data[at + 4], data[at + 5], data[at + 6], DateTimeKind.Utc);
        }

        private static long Seconds(byte[] e)
        {
            return (uint)(e[0] << 24 | e[1] << 16 | e[2] << 8 | e[3]);
        }

        /// <summary>The byte whose two nibbles are those of the value's low byte, each with its 4 bits in reverse order.</summary>
        private static byte Reversed(int value)
        {
            Func<int, int> nibble = n => (n & 1) << 3 | (n & 2) << 1 | (n & 4) >> 1 | (n & 8) >> 3;
            return (byte)(nibble(value >> 4 & 0xF) << 4 | nibble(value & 0xF));
        }
    }
}
