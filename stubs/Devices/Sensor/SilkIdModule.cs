// Stand-in for a ZK SilkID fingerprint module (frames start with 0x70): the commands and transfers of SensorSilkId.
// Parameters are read back in Param; user ids and finger indexes travel as 16-bit little-endian numbers. The commands
// that it answers as the ZK module does are left to ZkModule.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Devices.Sensor
{
    public class SilkIdModule : ZkModule
    {
        private const int SegmentSize = 128;
        private List<byte> _upload;
        private int _uploadId, _uploadLength;

        public SilkIdModule()
        {
            Parameters[110] = 'V' << 24 | '1' << 16 | '0' << 8 | '0';   // firmware "V100"
            Parameters[81] = '0';                                         // template format: ZK
        }

        protected override int ReadParameter(int id)
        {
            switch (id)
            {
                case 116: return Capacity;
                case 121: return Users.Count;
                default: return base.ReadParameter(id);
            }
        }

        protected override void Handle(Link link, Frame f)
        {
            var id = (int)(f.Param & 0xFFFFFF);
            byte[] template, data;
            switch (f.Command)
            {
                case 0x11:
                    WriteParameter(f.ParamLow, f.ParamHigh);
                    link.Reply(f, Success);
                    break;
                case 0x42:
                case 0x43:
                case 0xAB:
                case 0xCC:
                    link.Reply(f, Success);
                    break;
                case 0x13:
                    link.Reply(f, Success, (uint)ReadParameter(f.Flag));
                    break;
                case 0x15:
                    // Three scans; the first two answer Scan_Success.
                    for (var scan = 1; scan <= 3; scan++)
                    {
                        if ((template = Scan(link, f)) == null) return;
                        if (scan < 3) link.Reply(f, ScanSuccess, (uint)id);
                        else EnrollAndReply(link, f, id, f.Flag, template);
                    }
                    break;
                case 0x17:
                    data = link.Read((int)f.Size);
                    if (Sum(data, 0, data.Length - 4) != BitConverter.ToUInt32(data, data.Length - 4)) link.Reply(f, DataError);
                    else EnrollAndReply(link, f, id, f.Flag, data.Take(data.Length - 4).ToArray());
                    break;
                case 0xFC:
                    if ((template = Scan(link, f)) != null) link.Reply(f, Success, 0, (uint)template.Length);
                    break;
                case 0x26:
                    // Flag 77: one template (id, finger index); otherwise all templates of the user.
                    if (f.Flag == 0x77) link.Reply(f, Delete(f.ParamLow, f.ParamHigh), f.Param);
                    else link.Reply(f, Users.Remove(id) ? Success : NotFound, f.Param);
                    break;
                case 0x27:
                    Users.Clear();
                    link.Reply(f, Success);
                    break;
                case 0x4A:
                    // Date in Param (year - 2000, month, day); then hour, minute and second, when the frame brings them.
                    data = link.Read((int)f.Size);
                    var date = BitConverter.GetBytes(f.Param);
                    if (data.Length >= 3)
                        Clock = new DateTime(2000 + date[0], date[1], date[2], data[0], data[1], data[2]);
                    link.Reply(f, Success);
                    break;
                case 0x4B:
                    // Date in Param (year - 2000, month, day); then hour, minute, a spare byte and second.
                    var now = Clock;
                    link.Send(link.Packet(f.Command, (uint)(now.Year - 2000 | now.Month << 8 | now.Day << 16), 4, Success),
                        new[] { (byte)now.Hour, (byte)now.Minute, (byte)0, (byte)now.Second });
                    break;
                case 0x72:
                    UpdateFirmware(link, f);
                    break;
                case 0x80:
                    UploadImage(link, f);
                    break;
                case 0x83:
                    if ((template = Scan(link, f)) == null) break;
                    // Size and the page count (1); then, apart, the page: two headers, the image, its sum.
                    link.Send(link.Packet(f.Command, (uint)Image.Length, 0, Success), link.Packet(f.Command, 1, 0, Success));
                    Thread.Sleep(Gap);
                    link.Send(link.Packet(f.Command, (uint)Image.Length + 4, 0, Success), link.Packet(f.Command, 0, 0, Success), WithSum(Image));
                    link.ReadFrame();
                    break;
                case 0x89:
                    var fingers = Users.TryGetValue(f.ParamLow, out var found) ? found : new SortedDictionary<int, byte[]>();
                    if (f.Flag == 1 && fingers.TryGetValue(f.ParamHigh, out template))
                        Pages(link, f, template);
                    else if (f.Flag == 0 && fingers.Count > 0)
                    {
                        data = fingers.Values.SelectMany(t => t).ToArray();
                        link.Send(link.Packet(f.Command, (uint)data.Length, 0, Success),
                            link.Packet(f.Command, (uint)fingers.Count, (uint)fingers.Values.First().Length, Success), data);
                    }
                    else
                        link.Reply(f, NotFound, f.Param);
                    break;
                case 0xA0:
                    var users = Users.Keys.SelectMany(UserRecord).ToArray();
                    if (f.Param != 0)
                    {
                        if (users.Length == 0) link.Reply(f, Success);
                        else Pages(link, f, users);
                        break;
                    }
                    // All users: Success, the page count, the users, each apart; then an answer to each page's acceptance.
                    link.Reply(f, Success);
                    Thread.Sleep(Gap);
                    link.Send(link.Packet(f.Command, users.Length == 0 ? 0u : 1u, (uint)users.Length, Success));
                    if (users.Length == 0) break;
                    Thread.Sleep(Gap);
                    link.Send(users);
                    if (link.Accepted(f.Command)) link.Reply(f, Success);
                    break;
                case 0xA2:
                    // The template data base: Success, then users, templates and template size, then each user's templates apart.
                    var withTemplates = Users.Values.Where(u => u.Count > 0).ToList();
                    var size = withTemplates.Select(u => u.Values.First().Length).FirstOrDefault();
                    link.Send(link.Packet(f.Command, 0, 0, Success),
                        link.Packet(f.Command, (uint)(withTemplates.Count | withTemplates.Sum(u => u.Count) << 16), (uint)size, Success));
                    for (var i = 0; i < withTemplates.Count; i++)
                    {
                        if (i > 0) Thread.Sleep(Gap);
                        link.Send(withTemplates[i].Values.SelectMany(t => t).ToArray());
                    }
                    break;
                default:
                    base.Handle(link, f);
                    break;
            }
        }

        /// <summary>
        /// The paged transfer: Success with the byte count, then a record whose Param is the page count and also the
        /// length of the first page (its bytes and their 4-byte sum). Each page is sent with its sum; once the host
        /// accepted it (flag 83), the next one follows behind a header whose Param is its length.
        /// </summary>
        private static void Pages(Link link, Frame f, byte[] data)
        {
            var count = 4;
            while (count - 4 + (count - 1) * 508 < data.Length) count++;
            var first = count - 4;
            int rest = data.Length - first, pages = count - 1, offset = first;
            link.Send(link.Packet(f.Command, (uint)data.Length, 0, Success), link.Packet(f.Command, (uint)count, 0, Success),
                WithSum(data.Take(first).ToArray()));
            for (var i = 0; i < pages; i++)
            {
                var length = rest / pages + (i < rest % pages ? 1 : 0);
                var page = WithSum(data.Skip(offset).Take(length).ToArray());
                offset += length;
                if (!link.Accepted(f.Command)) return;
                link.Send(link.Packet(f.Command, (uint)page.Length, 0, Success), page);
            }
            link.Accepted(f.Command);
        }

        /// <summary>
        /// The image length (4 bytes, high first, and their sum), then 128-byte segments padded by 4 bytes, each with
        /// its sum; the last one enrolls the image.
        /// </summary>
        private void UploadImage(Link link, Frame f)
        {
            var first = f.ParamHigh == 0;
            var data = link.Read((int)f.Size + (first ? 0 : 4));
            if (first)
            {
                _uploadId = f.ParamLow;
                _uploadLength = data[0] << 24 | data[1] << 16 | data[2] << 8 | data[3];
                _upload = new List<byte>();
                link.Reply(f, Success, f.Param);
                return;
            }
            if (_upload == null || Sum(data, 0, data.Length - 4) != BitConverter.ToUInt32(data, data.Length - 4))
            {
                link.Reply(f, DataError);
                return;
            }
            _upload.AddRange(data.Take(Math.Min(SegmentSize, _uploadLength - _upload.Count)));
            if (f.ParamHigh < f.ParamLow)
            {
                link.Reply(f, Success);
                return;
            }
            var id = _uploadId;
            EnrollAndReply(link, f, id, 0, TemplateOf(_upload.ToArray()));
            _upload = null;
        }

        /// <summary>The firmware length first; then 508-byte blocks with their sums, answered Data_Ok, the last Success.</summary>
        private void UpdateFirmware(Link link, Frame f)
        {
            if (f.Size == 0)
            {
                _uploadLength = (int)f.Param;
                _upload = new List<byte>();
                link.Reply(f, Success);
                return;
            }
            var data = link.Read((int)f.Size);
            if (_upload == null || Sum(data, 0, data.Length - 4) != BitConverter.ToUInt32(data, data.Length - 4))
            {
                link.Reply(f, DataError);
                return;
            }
            _upload.AddRange(data.Take(data.Length - 4));
            if (f.ParamLow + 1 < f.ParamHigh)
            {
                link.Reply(f, DataOk);
                return;
            }
            Firmware = _upload.Take(_uploadLength).ToArray();
            _upload = null;
            link.Reply(f, Success);
        }
    }
}
