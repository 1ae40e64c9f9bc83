// Stand-in of a time-attendance clock: keeps its time, model, firmware, serial number, parameters, messages and a record
// memory with read, write and user pointers (some records with photos), and answers from that state the HDLC commands of
// TorleTor's Clock (HdlcParameters is that library's own definition) or, with Framing set to RS232 or RS485, its text
// protocol in that framing. Command line: Devices clock [port | serial] [hdlc | rs232 | rs485].
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Devices.Hdlc;
using TorleTor;

namespace Devices.Clock
{
    /// <summary>How the clock talks: HDLC frames or the text protocol, plain (RS232) or RS485-framed.</summary>
    public enum Framing { Hdlc, RS232, RS485 }

    /// <summary>
    /// HDLC records are 14 bytes: the ID (5 bytes), the year (2 bytes), month, day, hour, minute, second, the in/out type and
    /// flags (1 fingerprint, 2 card, 4 camera, 8 mission, 16 leave); numbers little-endian. Text records are
    /// "A00000" + ID + "X" + hhmm MMdd weekday yy "000" RecType1 RecType2. Photos go in blocks of
    /// up to 506 bytes: number and length (2 bytes each), the bytes, their 8-bit sum, in a 512-byte block sent as two
    /// 256-byte frames (HDLC) or as it is (text). The clock answers an unknown command with the result byte Error.
    /// </summary>
    public partial class ClockDevice : HdlcDevice
    {
        private const byte Success = 0x00, Error = 0x01, NoData = 0x02;
        private const int BatchSize = 4, PhotoBlock = 506;
        private static readonly Encoding Ansi = Encoding.GetEncoding(1252);
        private readonly List<Punch> _records = new List<Punch>();
        private readonly Dictionary<int, byte[]> _parameters = new Dictionary<int, byte[]>();
        private readonly Dictionary<string, string> _settings = new Dictionary<string, string>();
        private TimeSpan _offset;
        private int _batch;
        private bool _loggedIn;

        public ClockDevice(Framing framing = Framing.Hdlc)
        {
            Framing = framing;
            foreach (var command in new byte[] { 0x01, 0x02, 0x03, 0x04, 0x09, 0x20, 0x21, 0x22, 0x30, 0x4B, 0x50, 0x51, 0x65, 0xEE })
                OnFrames(command, data => Answer(data));
            OnPcCheckAndPeripherals();
            Unknown = data => Guard() ?? new[] { Error };
            AddFileAndUserCommands();
            AddKindCommands();
        }

        /// <summary>Command line: clock [port | serial] [hdlc | rs232 | rs485]; the clock holds 12 sample records.</summary>
        public static void Run(string[] args)
        {
            var clock = new ClockDevice(args.Length > 1 ? (Framing)Enum.Parse(typeof(Framing), args[1], true) : Framing.Hdlc);
            clock.AddSampleRecords(12);
            clock.Serve("Clock (" + clock.Framing + ")", args.Length > 0 ? args[0] : "0");
        }

        public Framing Framing { get; set; }

        /// <summary>The clock's RS485 address, also in the frame of its "E" (date) reply over RS232.</summary>
        public int Address { get; set; } = 1;

        public string Model { get; set; } = "ST-PRO";
        public string Firmware { get; set; } = "Ver 2.80";
        public int SerialNumber { get; set; } = 23456789;

        /// <summary>The password of an ST_Elite clock, which answers only 0x01 and 0x09 until logged in.</summary>
        public uint StzPassword { get; set; } = 1234;

        public bool Disabled { get; set; }
        public string PublicMessage { get; private set; } = string.Empty;
        public Dictionary<long, string> UserMessages { get; } = new Dictionary<long, string>();

        /// <summary>The clock's time: set, it keeps running from there.</summary>
        public DateTime Now
        {
            get { return DateTime.Now + _offset; }
            set { _offset = value - DateTime.Now; }
        }

        public int ReadPointer { get; set; }
        public int UserReadPointer { get; set; }
        public int WritePointer => _records.Count;

        /// <summary>Stores a record at the write pointer; photo null for none.</summary>
        public void AddRecord(long id, DateTime time, IOType ioType, byte flags = 2, byte[] photo = null)
        {
            lock (_records)
                _records.Add(new Punch { Id = id, Time = time, IOType = ioType, Flags = flags, Photo = photo });
        }

        /// <summary>Some records of the last days: every third with a photo (with the camera flag).</summary>
        public void AddSampleRecords(int count)
        {
            for (var i = 0; i < count; i++)
            {
                var photo = i % 3 == 0 ? Enumerable.Range(0, 700 + 150 * i).Select(b => (byte)(b * 7 + i)).ToArray() : null;
                AddRecord(1001 + i % 4, Now.Date.AddDays(i - count).AddHours(8 + i % 9).AddMinutes(7 * i), i % 2 == 0 ? IOType.Enter : IOType.Exit, (byte)(photo != null ? 6 : 1), photo);
            }
        }

        /// <summary>The value a parameter holds (4 zero bytes until written).</summary>
        public byte[] Parameter(HdlcParameters parameter, int index = -1)
        {
            lock (_records)
            {
                byte[] value;
                return _parameters.TryGetValue(Key((byte)parameter, index), out value) || _parameters.TryGetValue((byte)parameter, out value) ? value : new byte[4];
            }
        }

        /// <summary>Sets what a parameter (or one entry of an indexed one) holds.</summary>
        public void SetParameter(HdlcParameters parameter, byte[] value, int index = -1)
        {
            lock (_records)
                _parameters[Key((byte)parameter, index)] = value;
        }

        public override Action<byte[]> Attach(Action<byte[]> send)
        {
            _link = send;
            if (Framing == Framing.Hdlc)
                return base.Attach(send);
            var line = new List<byte>();
            return bytes =>
            {
                foreach (var b in bytes)
                {
                    if (b != 0x0D)
                    {
                        line.Add(b);
                        continue;
                    }
                    var text = Ansi.GetString(line.ToArray());
                    line.Clear();
                    if (Framing == Framing.RS485)
                    {
                        if (text.Length < 4 || text[0] != 0x01 || text.Substring(1, 2) != Address.ToString("D2") || text[text.Length - 1] != Check(text.Substring(3, text.Length - 4)))
                            continue;
                        text = text.Substring(3, text.Length - 4);
                    }
                    foreach (var reply in AnswerText(text))
                        send(reply);
                }
            };
        }

        private static int Key(byte code, int index)
        {
            return index < 0 ? code : code << 8 | index;
        }

        private static char Check(string text)
        {
            return (char)('0' + text.Sum(c => c) % 64);
        }

        /// <summary>The 08 25 FE A9 reply of an ST_Elite clock not logged in, or null.</summary>
        private byte[] Guard()
        {
            return Model.ToUpper().Contains("ST_ELITE") && !_loggedIn ? new byte[] { 0x08, 0x25, 0xFE, 0xA9 } : null;
        }

        private IEnumerable<byte[]> Answer(byte[] data)
        {
            lock (_records)
            {
                var guard = data[0] == 0x01 || data[0] == 0x09 ? null : Guard();
                return guard != null ? new[] { guard } : AnswerHdlc(data).ToList();
            }
        }

        private IEnumerable<byte[]> AnswerHdlc(byte[] data)
        {
            switch (data[0])
            {
                case 0x01:
                    yield return Ansi.GetBytes(Model + ";" + Firmware + ";Rec 50000;CAM");
                    break;
                case 0x02:
                    yield return new[] { (byte)(ReadPointer < WritePointer ? 1 : 0), (byte)0x20 };
                    break;
                case 0x03:
                    yield return Date(Now).Take(7).ToArray();
                    break;
                case 0x04:
                    Now = new DateTime(data[2] | data[3] << 8, data[4], data[5], data[6], data[7], data[8]);
                    yield return new[] { Success };
                    break;
                case 0x09:
                    if (data.Length == 1)
                        yield return _loggedIn ? new byte[] { 0x01, 0x09 } : new byte[] { 0x00, 0x09 };
                    else if (data[1] == 0)
                    {
                        _loggedIn = false;
                        yield return new byte[] { 0x00, 0x00 };
                    }
                    else
                    {
                        _loggedIn = BitConverter.ToUInt32(data, 2) == StzPassword;
                        yield return _loggedIn ? new byte[] { 0x00, 0x01 } : new byte[] { 0x01, 0x00 };
                    }
                    break;
                case 0x20:
                case 0x21:
                    if (data[0] == 0x21)
                        ReadPointer = Math.Min(ReadPointer + _batch, WritePointer);
                    _batch = Math.Min(BatchSize, WritePointer - ReadPointer);
                    yield return _batch == 0 ? new[] { NoData } : Records(ReadPointer, _batch);
                    break;
                case 0x22:
                    var start = data[1] | data[2] << 8 | data[3] << 16;
                    var count = data[4] | data[5] << 8 | data[6] << 16;
                    var end = Math.Min(start + count, WritePointer);
                    for (var at = start; at < end; at += BatchSize)
                        yield return Records(at, Math.Min(BatchSize, end - at));
                    if (end - start < count)
                        yield return new byte[0];
                    break;
                case 0x30:
                    var address = data[1] | data[2] << 8 | data[3] << 16;
                    foreach (var block in PhotoBlocks(address < WritePointer ? _records[address].Photo : null))
                    {
                        yield return block.Take(256).ToArray();
                        yield return block.Skip(256).ToArray();
                    }
                    break;
                case 0x4B:
                    var message = Encoding.UTF8.GetString(data, 6, data.Length - 6);
                    UserMessages[BitConverter.ToInt64(data.Skip(1).Take(5).Concat(new byte[3]).ToArray(), 0)] = message.TrimEnd('\0');
                    yield return new[] { Success };
                    break;
                case 0x50:
                    yield return new[] { Write(data) ? Success : Error };
                    break;
                case 0x51:
                    yield return Read(data[1], data.Length > 2 ? data[2] : -1);
                    break;
                case 0x65:
                    yield return Ansi.GetBytes("IO:AUTO");
                    break;
                case 0xEE:
                    Disabled = data[1] == 1;
                    yield return new[] { Success };
                    break;
            }
        }

        private byte[] Read(byte code, int index)
        {
            switch ((HdlcParameters)code)
            {
                case HdlcParameters.ReadPointer:
                    return BitConverter.GetBytes(ReadPointer).Take(3).ToArray();
                case HdlcParameters.WritePointer:
                    return BitConverter.GetBytes(WritePointer).Take(3).ToArray();
                case HdlcParameters.SerialNumber:
                    return BitConverter.GetBytes(SerialNumber);
                case HdlcParameters.PublicMessage:
                    return Encoding.UTF8.GetBytes(PublicMessage);
                case HdlcParameters.SetupPassword:
                    return BitConverter.GetBytes(StzPassword);
            }
            return code == 0x50 ? new byte[] { 0x50, (byte)(Disabled ? 1 : 0) } : Parameter((HdlcParameters)code, index);
        }

        private bool Write(byte[] data)
        {
            var value = data.Skip(2).ToArray();
            switch ((HdlcParameters)data[1])
            {
                case HdlcParameters.ReadPointer:
                    ReadPointer = value[0] | value[1] << 8 | value[2] << 16;
                    _batch = 0;
                    return ReadPointer <= WritePointer;
                case HdlcParameters.PublicMessage:
                    PublicMessage = Encoding.UTF8.GetString(value).Split('\0')[0];
                    return true;
                case HdlcParameters.SetupPassword:
                    if (value.Length == 14 && BitConverter.ToUInt32(value, 10) != StzPassword)
                        return false;
                    StzPassword = BitConverter.ToUInt32(value.Concat(new byte[4]).ToArray(), 0);
                    return true;
                case HdlcParameters.WritePointer:
                    return false;
            }
            _parameters[data[1]] = value;
            return true;
        }

        /// <summary>The replies to one command of the text protocol.</summary>
        private IEnumerable<byte[]> AnswerText(string command)
        {
            lock (_records)
            {
                var number = new string(command.Where(char.IsDigit).ToArray());
                var kinds = AnswerKinds(command);
                if (kinds != null)
                    return kinds;
                switch (command)
                {
                    case "A":
                        return Text(ReadPointer < WritePointer ? "0" : "1", false);
                    case "I":
                        ReadPointer = Math.Min(ReadPointer + 1, WritePointer);
                        return Text("G", false);
                    case "C":
                        return Text(TextRecord(ReadPointer));
                    case "U":
                        return Text(TextRecord(UserReadPointer++));
                    case "E":
                        var date = Date(Now).ToArray();
                        var text = (date[0] | date[1] << 8).ToString("D4") + date[2].ToString("D2") + date[3].ToString("D2") + ((int)Now.DayOfWeek + 1) + Now.ToString("HHmm");
                        return new[] { Ansi.GetBytes("\x01" + Address.ToString("D2") + text + Check(text) + "\r") };
                    case "G":
                        return Text("!");
                    case "X":
                        return Text(Model);
                    case "AFV?":
                        return Text(Firmware);
                    case "ACFG?":
                        return Text(SerialNumber.ToString("D8"));
                    case "ACM?":
                        return Text("YES");
                    case "ARI?":
                        return Text(ReadPointer.ToString("D5"));
                    case "AWI?":
                        return Text(WritePointer.ToString("D5"));
                    case "AUR?":
                        return Text(UserReadPointer.ToString("D5"));
                    case "AU2R":
                        ReadPointer = UserReadPointer;
                        return Text("OK");
                }
                var more = AnswerPcCheckAndPeripherals(command);
                if (more != null)
                    return more;
                if (command.StartsWith("T") && number.Length == 13)
                {
                    Now = DateTime.ParseExact(number.Substring(0, 8) + number.Substring(9), "yyyyMMddHHmm", CultureInfo.InvariantCulture);
                    return Text("G", false);
                }
                if (command.StartsWith("AUR="))
                {
                    UserReadPointer = int.Parse(number);
                    return Text("OK");
                }
                if (command.StartsWith("RDML="))
                {
                    var address = (int.Parse(number) - 20000) / 20;
                    return PhotoBlocks(address >= 0 && address < WritePointer ? _records[address].Photo : null);
                }
                string value;
                if (command.Length == 4 && command[0] == 'R')
                    return Text(_settings.TryGetValue(command.Substring(1), out value) ? value : Setting(command.Substring(1), null));
                if (command.Length > 4 && command[0] == 'W' && Setting(command.Substring(1, 3), command.Substring(4)) != null)
                {
                    _settings[command.Substring(1, 3)] = Setting(command.Substring(1, 3), command.Substring(4));
                    return Text(WriteReplies[command.Substring(1, 3)]);
                }
                return Text("I", false);
            }
        }

        private static readonly Dictionary<string, string> WriteReplies = new Dictionary<string, string>
        {
            { "DLS", "DLS OK" }, { "CAL", "CALENDAR OK" }, { "LNG", "LNG OK" }, { "BDR", "BAUD OK" }, { "ADR", "ADR OK" }
        };

        /// <summary>What the R command of a setting reads once W wrote arg to it (arg null: before any write).</summary>
        private string Setting(string key, string arg)
        {
            switch (key)
            {
                case "DLS":
                    return arg == "Y" ? "ENABLE" : "DISABLE";
                case "CAL":
                    return arg == "SO" ? "SOLAR" : "CHRISTIAN";
                case "LNG":
                    return arg == "EN" ? "ENGLISH" : arg == "AR" ? "ARABIC" : "PERSIAN";
                case "BDR":
                    return arg == null ? "9600" : (int.Parse(arg) * (arg == "192" || arg == "576" ? 100 : 10)).ToString();
                case "ADR":
                    return arg == null ? Address.ToString() : int.Parse(arg).ToString();
            }
            return null;
        }

        /// <summary>A reply of the text protocol: over RS232 the text and, unless of fixed length, a CR; over RS485 framed.</summary>
        private byte[][] Text(string text, bool lineEnd = true)
        {
            return new[] { Ansi.GetBytes(Framing == Framing.RS485 ? "\x01" + Address.ToString("D2") + text + Check(text) + "\r" : text + (lineEnd ? "\r" : "")) };
        }

        /// <summary>The record at an address in the text form, or an empty reply past the last one.</summary>
        private string TextRecord(int address)
        {
            if (address < 0 || address >= WritePointer)
                return string.Empty;
            var r = _records[address];
            var date = Date(r.Time).ToArray();
            var inOut = r.IOType == IOType.Exit ? "02" : r.IOType == IOType.Enter ? "03" : "00";
            var absence = (r.Flags & 16) != 0 ? "01" : (r.Flags & 8) != 0 ? "02" : "00";
            return "A00000" + r.Id + "X" + r.Time.ToString("HHmm") + date[2].ToString("D2") + date[3].ToString("D2") + ((int)r.Time.DayOfWeek + 1)
                + ((date[0] | date[1] << 8) % 100).ToString("D2") + "000" + absence + inOut;
        }

        /// <summary>Records at the given addresses as 14-byte HDLC records, one after the other.</summary>
        private byte[] Records(int start, int count)
        {
            return _records.Skip(start).Take(count).SelectMany(r =>
                BitConverter.GetBytes(r.Id).Take(5).Concat(Date(r.Time).Take(7)).Concat(new[] { (byte)r.IOType, r.Flags }).Concat(Position(r))).ToArray();
        }

        /// <summary>Year (2 bytes), month, day, hour, minute, second.</summary>
        private static IEnumerable<byte> Date(DateTime time)
        {
            return new[] { (byte)time.Year, (byte)(time.Year >> 8), (byte)time.Month, (byte)time.Day, (byte)time.Hour, (byte)time.Minute, (byte)time.Second };
        }

        private static IEnumerable<byte[]> PhotoBlocks(byte[] photo)
        {
            photo = photo ?? new byte[0];
            for (var number = 0; ; number++)
            {
                var length = Math.Min(PhotoBlock, photo.Length - number * PhotoBlock);
                var block = new byte[512];
                block[0] = (byte)number;
                block[1] = (byte)(number >> 8);
                block[2] = (byte)length;
                block[3] = (byte)(length >> 8);
                Array.Copy(photo, number * PhotoBlock, block, 4, length);
                block[length + 4] = (byte)block.Take(length + 4).Sum(b => b);
                yield return block;
                if (length < PhotoBlock)
                    yield break;
            }
        }

        private sealed class Punch
        {
            public long Id;
            public DateTime Time;
            public IOType IOType;
            public byte Flags;
            public byte[] Photo;
        }
    }
}
