// Stand-in for a fingerprint module (Suprema, ZK or SilkID dialect, see the subclasses), on loopback TCP or a serial
// line: it keeps users with their templates (one per finger index), the module parameters, the last scanned image,
// firmware and a clock, and answers the 13-byte frames (start, command, param, size, flag, checksum, 0x0A) and the
// multi-packet transfers that ZkSensor, SensorSuprema and SensorSilkId send. A test puts a finger on it by setting Finger
// (the template the finger gives); scans wait for it. Command line: Devices sensor <suprema|zk|silkid> <port>|serial
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Devices.Sensor
{
    public abstract class SensorModule : StandIn
    {
        public const byte Success = 0x61, ScanSuccess = 0x62, TimeOut = 0x6C, NotFound = 0x69, NotMatched = 0x6A,
            MemFull = 0x6D, ExistId = 0x6E, Unsupported = 0x75, Canceled = 0x81, DataError = 0x82, DataOk = 0x83,
            ExistFinger = 0x86;

        /// <summary>Pause between replies that the host reads without a length, so each arrives on its own.</summary>
        protected const int Gap = 300;

        private readonly byte _startByte;
        private readonly byte _cancelCommand;
        private TimeSpan _clockOffset;

        /// <summary>User id, then finger index, then template.</summary>
        public readonly SortedDictionary<int, SortedDictionary<int, byte[]>> Users = new SortedDictionary<int, SortedDictionary<int, byte[]>>();
        public readonly Dictionary<int, int> Parameters = new Dictionary<int, int>();
        /// <summary>The template of the finger on the sensor; null while no finger is there.</summary>
        public byte[] Finger { get; set; }
        /// <summary>The last scanned image: 28-byte header (width, height, 0, 0, format, pixels, 0) and gray pixels.</summary>
        public byte[] Image { get; protected set; }
        public byte[] Firmware { get; protected set; }
        public bool Enabled { get; protected set; } = true;
        /// <summary>Set while a scan waits for a finger.</summary>
        public readonly ManualResetEventSlim Waiting = new ManualResetEventSlim();
        protected const int Capacity = 100;

        public DateTime Clock
        {
            get { return DateTime.Now + _clockOffset; }
            set { _clockOffset = value - DateTime.Now; }
        }

        /// <summary>Template length this module makes from an image.</summary>
        protected abstract int TemplateSize { get; }

        protected SensorModule(byte startByte, byte cancelCommand)
        {
            _startByte = startByte;
            _cancelCommand = cancelCommand;
            ResetParameters();
        }

        protected virtual void ResetParameters()
        {
            Parameters.Clear();
            Parameters[98] = '0' + 10;      // user input timeout, seconds
            Parameters[101] = 0x31;         // enroll mode
            Parameters[104] = 0x33;         // sensor type: optical
            Parameters[108] = 0x30;         // image format: gray
            Parameters[113] = 0x34;         // baud rate: 57600
        }

        /// <summary>Values the module computes from its state; the others are stored ones.</summary>
        protected virtual int ReadParameter(int id)
        {
            switch (id)
            {
                case 115: return TemplateCount;
                case 116: return Capacity - TemplateCount;
                default: return Parameters.TryGetValue(id, out var value) ? value : 0;
            }
        }

        protected int TemplateCount => Users.Values.Sum(u => u.Count);

        private bool _baudRateChanged;

        /// <summary>Stores a parameter; a new baud rate (113) takes effect at the next reset.</summary>
        protected void WriteParameter(int id, int value)
        {
            if (id == 113 && ReadParameter(113) != value)
                _baudRateChanged = true;
            Parameters[id] = value;
        }

        /// <summary>
        /// Answers a reset with Scan_Success, except the reset that switches to a new baud rate: its answer goes out at that
        /// rate, which a host still at the old one does not read, so it is not sent.
        /// </summary>
        protected void Reset(Link link, Frame frame)
        {
            if (_baudRateChanged)
                _baudRateChanged = false;
            else
                link.Reply(frame, ScanSuccess);
        }

        protected abstract void Handle(Link link, Frame frame);

        /// <summary>Answers the frames of one host on a thread of its own.</summary>
        public override Action<byte[]> Attach(Action<byte[]> send)
        {
            var link = new Link(send, _startByte);
            new Thread(() =>
            {
                try
                {
                    Frame frame;
                    // An acceptance (flag 83) or refusal (82) of a packet with no transfer running is dropped.
                    while ((frame = link.ReadFrame()) != null)
                        if (frame.Flag != DataOk && frame.Flag != DataError)
                            lock (this) Handle(link, frame);
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            return link.Receive;
        }

        // ---- users and templates ----

        /// <summary>The user and finger index holding the template, or null.</summary>
        protected Tuple<int, int> Match(byte[] template)
        {
            foreach (var user in Users)
                foreach (var finger in user.Value)
                    if (finger.Value.SequenceEqual(template))
                        return Tuple.Create(user.Key, finger.Key);
            return null;
        }

        /// <summary>
        /// Enrolls a template under the option flag of the enroll command (71 add new, 79 auto id, 70 check id,
        /// 84 check finger, 85 check finger with auto id, 92 duress, 74 continue, 00 none). Gives the status and the id.
        /// </summary>
        protected byte Enroll(ref int id, byte flag, byte[] template)
        {
            if (TemplateCount >= Capacity)
                return MemFull;
            if ((flag == 0x84 || flag == 0x85) && Match(template) != null)
                return ExistFinger;
            if (flag == 0x79 || flag == 0x85)
                for (id = 1; Users.ContainsKey(id); id++) { }
            if (flag == 0x71 && Users.ContainsKey(id))
                return ExistId;
            if (flag == 0x70 && !Users.ContainsKey(id))
                return NotFound;
            if (!Users.TryGetValue(id, out var fingers))
                Users[id] = fingers = new SortedDictionary<int, byte[]>();
            var index = 0;
            while (fingers.ContainsKey(index)) index++;
            fingers[index] = template;
            return Success;
        }

        /// <summary>The Param that carries a user id in the replies of this module.</summary>
        protected virtual uint IdParam(int id) => (uint)id;

        protected void EnrollAndReply(Link link, Frame f, int id, byte flag, byte[] template)
        {
            var status = Enroll(ref id, flag, template);
            link.Reply(f, status, IdParam(id));
        }

        /// <summary>
        /// Answers a verify of the user: Success with the finger index in Size, Not_Matched, or Not_Found for an unknown user.
        /// </summary>
        protected void Verify(Link link, Frame f, int id, byte[] template)
        {
            var match = Match(template);
            if (!Users.ContainsKey(id)) link.Reply(f, NotFound, f.Param);
            else if (match == null || match.Item1 != id) link.Reply(f, NotMatched, f.Param);
            else link.Reply(f, Success, f.Param, (uint)match.Item2);
        }

        /// <summary>Answers an identify, or a delete by scan, with the user and finger index found, or Not_Found.</summary>
        protected void Identify(Link link, Frame f, byte[] template, bool delete)
        {
            var match = Match(template);
            if (match == null) { link.Reply(f, NotFound); return; }
            if (delete) Delete(match.Item1, match.Item2);
            link.Reply(f, Success, IdParam(match.Item1), (uint)match.Item2);
        }

        /// <summary>The template sent after a frame: Size bytes, then a 0x0A.</summary>
        protected static byte[] ReadTemplate(Link link, Frame f)
        {
            return link.Read((int)f.Size + 1).Take((int)f.Size).ToArray();
        }

        protected byte Delete(int id, int index)
        {
            if (!Users.TryGetValue(id, out var fingers) || !fingers.Remove(index))
                return NotFound;
            if (fingers.Count == 0)
                Users.Remove(id);
            return Success;
        }

        /// <summary>Every template of the user, in finger order; empty for an unknown user.</summary>
        protected List<byte[]> Templates(int id)
        {
            return Users.TryGetValue(id, out var fingers) ? fingers.Values.ToList() : new List<byte[]>();
        }

        // ---- scans and images ----

        /// <summary>
        /// Waits for a finger (or the module's timeout) and takes its image. On a cancel command the scan ends with
        /// Canceled and the cancel with Success; on timeout the scan ends with Time_Out. Then null is returned.
        /// </summary>
        protected byte[] Scan(Link link, Frame frame)
        {
            var deadline = DateTime.Now.AddSeconds(ReadParameter(98) - '0');
            Waiting.Set();
            try
            {
                while (Finger == null)
                {
                    if (link.DataAvailable)
                    {
                        var other = link.ReadFrame();
                        if (other != null && other.Command == _cancelCommand)
                        {
                            link.Reply(frame, Canceled);
                            link.Reply(other, Success);
                            return null;
                        }
                        link.Next = other;
                        Thread.Sleep(10);
                    }
                    if (DateTime.Now > deadline)
                    {
                        link.Reply(frame, TimeOut);
                        return null;
                    }
                    Thread.Sleep(10);
                }
            }
            finally { Waiting.Reset(); }
            var template = Finger;
            Image = ImageOf(template);
            return template;
        }

        /// <summary>The gray image a finger gives: 96 x 96 pixels repeating the bytes of its template.</summary>
        public static byte[] ImageOf(byte[] template)
        {
            const int width = 96, height = 96;
            var image = new byte[28 + width * height];
            foreach (var field in new[] { Tuple.Create(0, width), Tuple.Create(4, height), Tuple.Create(20, width * height) })
                BitConverter.GetBytes(field.Item2).CopyTo(image, field.Item1);
            for (var i = 0; i < width * height; i++)
                image[28 + i] = template[i % template.Length];
            return image;
        }

        /// <summary>The template of an image: its first TemplateSize pixels.</summary>
        protected byte[] TemplateOf(byte[] image)
        {
            var template = new byte[TemplateSize];
            Array.Copy(image, 28, template, 0, Math.Min(TemplateSize, image.Length - 28));
            return template;
        }

        /// <summary>The 28-byte user record of the ZK modules: id, template count and a bit per finger index.</summary>
        protected byte[] UserRecord(int id)
        {
            var record = new byte[28];
            BitConverter.GetBytes((ushort)id).CopyTo(record, 0);
            var fingers = Users[id];
            record[3] = (byte)fingers.Count;
            BitConverter.GetBytes((ushort)fingers.Keys.Sum(index => 1 << index)).CopyTo(record, 4);
            return record;
        }

        public static uint Sum(byte[] data, int offset, int count)
        {
            uint sum = 0;
            for (var i = offset; i < offset + count; i++)
                sum += data[i];
            return sum;
        }

        /// <summary>Data followed by the little-endian 32-bit byte sum.</summary>
        public static byte[] WithSum(byte[] data)
        {
            return data.Concat(BitConverter.GetBytes(Sum(data, 0, data.Length))).ToArray();
        }

        public static void Run(string[] args)
        {
            var module = Create(args.FirstOrDefault());
            module.Serve(module.GetType().Name, args.Length > 1 ? args[1] : "0");
        }

        /// <summary>The module of a dialect named on the command line: suprema, zk, or else silkid.</summary>
        public static SensorModule Create(string dialect)
        {
            switch (dialect?.ToLower())
            {
                case "suprema": return new SupremaModule();
                case "zk": return new ZkModule();
                default: return new SilkIdModule();
            }
        }

        /// <summary>One received frame: command, param, size and flag.</summary>
        public class Frame
        {
            public byte Command;
            public uint Param;
            public uint Size;
            public byte Flag;
            public int ParamLow => (int)(Param & 0xFFFF);
            public int ParamHigh => (int)(Param >> 16);
        }

        /// <summary>The bytes from and to one host.</summary>
        public class Link
        {
            private readonly Queue<byte> _input = new Queue<byte>();
            private readonly Action<byte[]> _send;
            private readonly byte _startByte;

            public Link(Action<byte[]> send, byte startByte)
            {
                _send = send;
                _startByte = startByte;
            }

            public void Receive(byte[] bytes)
            {
                lock (_input)
                {
                    foreach (var b in bytes) _input.Enqueue(b);
                    Monitor.PulseAll(_input);
                }
            }

            private byte ReadByte()
            {
                lock (_input)
                {
                    while (_input.Count == 0) Monitor.Wait(_input);
                    return _input.Dequeue();
                }
            }

            /// <summary>A frame read too early, handed out again by ReadFrame.</summary>
            public Frame Next;

            public bool DataAvailable
            {
                get { lock (_input) return Next != null || _input.Count > 0; }
            }

            /// <summary>The next frame, skipping bytes until a start byte.</summary>
            public Frame ReadFrame()
            {
                var next = Next;
                Next = null;
                if (next != null) return next;
                while (ReadByte() != _startByte) { }
                var rest = Read(12);
                return new Frame
                {
                    Command = rest[0],
                    Param = BitConverter.ToUInt32(rest, 1),
                    Size = BitConverter.ToUInt32(rest, 5),
                    Flag = rest[9]
                };
            }

            public byte[] Read(int count)
            {
                var data = new byte[count];
                for (var i = 0; i < count; i++)
                    data[i] = ReadByte();
                return data;
            }

            /// <summary>Whether the next frame accepts a packet of the command (flag 83); any other frame is kept.</summary>
            public bool Accepted(byte command)
            {
                var frame = ReadFrame();
                if (frame != null && frame.Command == command && frame.Flag == DataOk) return true;
                Next = frame;
                return false;
            }

            public byte[] Packet(byte command, uint param, uint size, byte flag)
            {
                var packet = new byte[13];
                packet[0] = _startByte;
                packet[1] = command;
                BitConverter.GetBytes(param).CopyTo(packet, 2);
                BitConverter.GetBytes(size).CopyTo(packet, 6);
                packet[10] = flag;
                packet[11] = (byte)Sum(packet, 0, 11);
                packet[12] = 0x0A;
                return packet;
            }

            public void Send(params byte[][] parts)
            {
                _send(parts.SelectMany(p => p).ToArray());
            }

            public void Reply(Frame frame, byte status, uint param = 0, uint size = 0)
            {
                Send(Packet(frame.Command, param, size, status));
            }
        }
    }
}
