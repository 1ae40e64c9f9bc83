// Stand-in clock, part two: the files on the clock (read, and written under the daily password: the Shine valid-card
// list is the file \ValidList.bin), its log data by item type, its people with their fingerprint templates (the whole
// person of command 100 and the ST-Shine user and template commands, whose codes are TorleTor's Commands), a finger on
// its sensor for enrolling by scan, and the erasing of all records.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using TorleTor;

namespace Devices.Clock
{
    /// <summary>
    /// Files come in frames of up to 240 bytes: number (2 bytes), size, 8-bit sum, the bytes; a frame of size 0 ends them.
    /// A file is written in command 61 transactions: a first packet numbered 0 with the daily password and the path, the
    /// packets numbered from 1, and the last numbered FF FF, which stores it. An ST-Shine person is 132 bytes: id (5),
    /// card (10), first name (40), last name (60), sensor port, section (4), a delete flag, the flags IO image, manager,
    /// IO allowed, relay allowed, PIN (7); the user read gives its first 125 bytes. The user list pages hold up to
    /// 50 users, each its id (4 bytes) and number of templates; a ST-Shine template is 384 bytes, in 4 parts of 96.
    /// Numbers are little-endian; a command about an unknown user gets NoData.
    /// </summary>
    public partial class ClockDevice
    {
        private const int FilePacket = 240, UsersPerPage = 50, TemplatePart = 96;
        private readonly Dictionary<long, byte[]> _templateParts = new Dictionary<long, byte[]>();
        private string _upload;
        private MemoryStream _uploaded;
        private int _uploadPacket;

        /// <summary>The files by directory and name, e.g. @"Logs\2025-01.log" or @"\ValidList.bin".</summary>
        public Dictionary<string, byte[]> Files { get; } = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The entries of the log data of each item type.</summary>
        public Dictionary<int, List<byte[]>> LogData { get; } = new Dictionary<int, List<byte[]>>();

        /// <summary>The people by id; SectionId is the index of their section's name in Sections.</summary>
        public Dictionary<long, EmployeeRecord> Users { get; } = new Dictionary<long, EmployeeRecord>();

        public List<string> Sections { get; } = new List<string>();

        /// <summary>The template of the finger on the sensor (null: none), which an enroll by scan takes.</summary>
        public byte[] Finger { get; set; }

        private void AddFileAndUserCommands()
        {
            OnFrames(58, data => FileFrames(Files.TryGetValue(FileKey(Encoding.UTF8.GetString(data, 3, data[1]), Encoding.UTF8.GetString(data, 3 + data[1], data[2])), out var file) ? file : new byte[0]));
            On(61, data => new[] { WriteFile(data) ? Success : Error });
            On(0xB9, data => BitConverter.GetBytes(LogData.TryGetValue(BitConverter.ToInt32(data, 1), out var entries) ? entries.Count : 0));
            OnFrames(0xB7, data => LogData.TryGetValue(BitConverter.ToInt32(data, 1), out var entries) && entries.Count > 0
                ? PhotoBlocks(entries.SelectMany(e => e).ToArray()).Select(b => b.Take((b[2] | b[3] << 8) + 5).ToArray()).ToList()
                : new List<byte[]> { new[] { NoData } });
            On(100, data => new[] { AddPerson(data) ? Success : Error });
            On((byte)Commands.C, data => new[] { data.Length == 133 ? SetShineUser(data) : Error });
            On((byte)Commands.A, data => Users.TryGetValue(Id(data, 5), out var user) ? ShineUser(user).Take(125).ToArray() : new[] { NoData });
            On((byte)Commands.CheckContinue, data => BitConverter.GetBytes((short)Users.Values.Sum(u => u.Templates.Count))
                .Concat(BitConverter.GetBytes((short)Users.Count)).Concat(new[] { (byte)((Users.Count + UsersPerPage - 1) / UsersPerPage) }).ToArray());
            On((byte)Commands.M, data => Users.Values.OrderBy(u => u.EmployeeId).Skip(data[1] * UsersPerPage).Take(UsersPerPage)
                .SelectMany(u => BitConverter.GetBytes((int)u.EmployeeId).Concat(new[] { (byte)u.Templates.Count })).ToArray());
            On((byte)Commands.GetTemplate, data => Users.TryGetValue(Id(data, 4), out var user) && user.Templates.Any(t => t.FingerIndex == data[5])
                ? user.Templates.First(t => t.FingerIndex == data[5]).Template1.Skip(data[6] * TemplatePart).Take(TemplatePart).ToArray() : new[] { NoData });
            On((byte)Commands.SetTemplate, data => new[] { SetTemplatePart(data) });
            On((byte)Commands.DeleteUserAllTemplate, data => new[] { Known(data, 4, user => user.Templates.Clear()) });
            On((byte)Commands.D, data => new[] { Known(data, 5, user => Users.Remove(user.EmployeeId)) });
            On((byte)Commands.H, data => new[] { Finger == null ? Error : Known(data, 4, user => Enroll(user, Enumerable.Range(0, 10).First(f => user.Templates.All(t => t.FingerIndex != f)), Finger)) });
            On((byte)Commands.EraseAllRecords, data =>
            {
                lock (_records)
                    _records.Clear();
                ReadPointer = UserReadPointer = _batch = 0;
                return new[] { Success };
            });
        }

        private static string FileKey(string directory, string name)
        {
            return directory.Trim('\\', '/') + "\\" + name;
        }

        /// <summary>The frames of a file: its packets, then the empty one that ends it.</summary>
        private static IEnumerable<byte[]> FileFrames(byte[] file)
        {
            for (var number = 0; ; number++)
            {
                var part = file.Skip(number * FilePacket).Take(FilePacket).ToArray();
                yield return new[] { (byte)number, (byte)(number >> 8), (byte)part.Length, (byte)part.Sum(b => b) }.Concat(part).ToArray();
                if (part.Length == 0)
                    yield break;
            }
        }

        /// <summary>
        /// The password of the day: serial number XOR the minute, hour, day and month (a byte each), XOR the year, plus
        /// 305402420; the clock takes that of this minute or of the one before.
        /// </summary>
        private bool IsDailyPassword(uint password)
        {
            return new[] { Now, Now.AddMinutes(-1) }.Any(t =>
                ((uint)SerialNumber ^ (uint)(t.Minute | t.Hour << 8 | t.Day << 16 | t.Month << 24) ^ (uint)t.Year) + 305402420 == password);
        }

        private bool WriteFile(byte[] data)
        {
            var packet = data[1] | data[2] << 8;
            if (packet == 0)
            {
                _upload = IsDailyPassword(BitConverter.ToUInt32(data, 3)) ? FileKey(Encoding.UTF8.GetString(data, 9, data[7]), Encoding.UTF8.GetString(data, 9 + data[7], data[8])) : null;
                _uploaded = new MemoryStream();
                _uploadPacket = 0;
                return _upload != null;
            }
            if (_upload == null || packet != 0xFFFF && packet != _uploadPacket + 1)
                return false;
            if (packet == 0xFFFF)
            {
                Files[_upload] = _uploaded.ToArray();
                _upload = null;
                return true;
            }
            _uploadPacket = packet;
            _uploaded.Write(data, 3, data.Length - 3);
            return true;
        }

        /// <summary>
        /// A whole person (command 100): section name, id (8 bytes), first and last name (lengths 2 bytes), card (length
        /// 1 byte), flags IO image, manager, IO allowed, a manager password (length 1 byte), flag relay allowed, photo
        /// (length 2 bytes), the size of one template (2 bytes), the number of fingers, and for each finger its index,
        /// quality, two templates and image (length 2 bytes). What does not add up exactly is refused.
        /// </summary>
        private bool AddPerson(byte[] data)
        {
            var reader = new BinaryReader(new MemoryStream(data, 1, data.Length - 1));
            Func<int, byte[]> take = count =>
            {
                var bytes = reader.ReadBytes(count);
                if (bytes.Length < count)
                    throw new EndOfStreamException();
                return bytes;
            };
            try
            {
                var section = Encoding.UTF8.GetString(take(reader.ReadUInt16()));
                var user = new EmployeeRecord { EmployeeId = reader.ReadInt64(), FirstName = Encoding.UTF8.GetString(take(reader.ReadUInt16())) };
                user.LastName = Encoding.UTF8.GetString(take(reader.ReadUInt16()));
                user.CardId = Encoding.UTF8.GetString(take(reader.ReadByte()));
                user.GetIoImage = reader.ReadBoolean();
                user.Manager = reader.ReadBoolean();
                user.IsIoAllowed = reader.ReadBoolean();
                user.ManagerPassword = Encoding.UTF8.GetString(take(reader.ReadByte()));
                user.IsRelayAllowed = reader.ReadBoolean();
                user.PersonalImage = take(reader.ReadUInt16());
                var size = reader.ReadUInt16();
                for (var count = reader.ReadByte(); count > 0; count--)
                    user.Templates.Add(new FingerTemplate { FingerIndex = reader.ReadByte(), Quality = reader.ReadByte(), Template1 = take(size), Template2 = take(size), TemplateImage = take(reader.ReadUInt16()) });
                if (reader.BaseStream.Position != reader.BaseStream.Length)
                    return false;
                if (!Sections.Contains(section))
                    Sections.Add(section);
                user.SectionId = Sections.IndexOf(section);
                Users[user.EmployeeId] = user;
                return true;
            }
            catch (EndOfStreamException)
            {
                return false;
            }
        }

        /// <summary>Adds or updates an ST-Shine user (Commands.C); the templates stay.</summary>
        private byte SetShineUser(byte[] data)
        {
            Func<int, int, string> text = (start, length) => Encoding.UTF8.GetString(data, 1 + start, length).Split('\0')[0];
            if (!Users.TryGetValue(Id(data, 5), out var user))
                Users[Id(data, 5)] = user = new EmployeeRecord { EmployeeId = Id(data, 5) };
            user.CardId = text(5, 10);
            user.FirstName = text(15, 40);
            user.LastName = text(55, 60);
            user.SectionId = BitConverter.ToInt32(data, 117);
            user.GetIoImage = data[122] != 0;
            user.Manager = data[123] != 0;
            user.IsIoAllowed = data[124] != 0;
            user.IsRelayAllowed = data[125] != 0;
            user.ManagerPassword = text(125, 7);
            return Success;
        }

        /// <summary>The 132 bytes of an ST-Shine user.</summary>
        private static byte[] ShineUser(EmployeeRecord user)
        {
            Func<string, int, IEnumerable<byte>> text = (value, length) => Encoding.UTF8.GetBytes(value ?? string.Empty).Concat(new byte[length]).Take(length);
            return BitConverter.GetBytes(user.EmployeeId).Take(5).Concat(text(user.CardId, 10)).Concat(text(user.FirstName, 40)).Concat(text(user.LastName, 60))
                .Concat(new byte[] { 2 }).Concat(BitConverter.GetBytes(user.SectionId)).Concat(new byte[] { 0 })
                .Concat(new[] { user.GetIoImage, user.Manager, user.IsIoAllowed, user.IsRelayAllowed }.Select(b => (byte)(b ? 1 : 0)))
                .Concat(text(user.ManagerPassword, 7)).ToArray();
        }

        /// <summary>One part of a template (Commands.SetTemplate: id 4 bytes, finger, part 0-3, 96 bytes); the last stores it.</summary>
        private byte SetTemplatePart(byte[] data)
        {
            var id = Id(data, 4);
            var key = id << 8 | data[5];
            if (!Users.ContainsKey(id) || data.Length != 7 + TemplatePart || data[6] > 0 && !_templateParts.ContainsKey(key))
                return Users.ContainsKey(id) ? Error : NoData;
            if (data[6] == 0)
                _templateParts[key] = new byte[0];
            _templateParts[key] = _templateParts[key].Concat(data.Skip(7)).ToArray();
            if (data[6] == 3)
            {
                Enroll(Users[id], data[5], _templateParts[key]);
                _templateParts.Remove(key);
            }
            return Success;
        }

        private static void Enroll(EmployeeRecord user, int finger, byte[] template)
        {
            user.Templates.RemoveAll(t => t.FingerIndex == finger);
            user.Templates.Add(new FingerTemplate { FingerIndex = finger, Template1 = template });
        }

        /// <summary>Success after the action on the user whose id the command carries, or NoData for an unknown user.</summary>
        private byte Known(byte[] data, int idLength, Action<EmployeeRecord> action)
        {
            if (!Users.TryGetValue(Id(data, idLength), out var user))
                return NoData;
            action(user);
            return Success;
        }

        /// <summary>The user id after the command byte.</summary>
        private static long Id(byte[] data, int length)
        {
            return BitConverter.ToInt64(data.Skip(1).Take(length).Concat(new byte[8]).ToArray(), 0);
        }
    }
}
