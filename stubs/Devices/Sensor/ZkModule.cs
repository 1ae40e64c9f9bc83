// Stand-in for a ZK fingerprint module (frames start with 0x70): the commands and transfers of ZkSensor. User ids and
// finger indexes travel as 16-bit little-endian numbers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Devices.Sensor
{
    public class ZkModule : SensorModule
    {
        private const int ImagePacket = 4100;
        private int _pendingId = -1, _pendingScans;
        private byte _pendingFlag;

        public ZkModule() : base(0x70, 0x78)
        {
        }

        protected override int TemplateSize => 1664;

        protected override int ReadParameter(int id)
        {
            return id == 122 ? Users.Count : base.ReadParameter(id);
        }

        protected override void Handle(Link link, Frame f)
        {
            var id = (int)f.Param;
            byte[] template;
            switch (f.Command)
            {
                case 0x11:
                    WriteParameter(f.Flag, (int)f.Size);
                    link.Reply(f, Success);
                    break;
                case 0x12:
                case 0x78:
                case 0xF8:
                    if (f.Command == 0xF8) Users.Clear();
                    link.Reply(f, Success);
                    break;
                case 0x13:
                    link.Reply(f, Success, 0, (uint)ReadParameter(f.Flag));
                    break;
                case 0x14:
                    link.Reply(f, Success);
                    break;
                case 0x15:
                    EnrollByScan(link, f, id);
                    break;
                case 0x17:
                case 0x80:
                    template = ReadTemplate(link, f);
                    EnrollAndReply(link, f, id, f.Flag, f.Command == 0x80 ? TemplateOf(template) : template);
                    break;
                case 0x87:
                    link.Reply(f, Success, f.Param);
                    var header = link.ReadFrame();
                    var data = link.Read((int)header.Size + 4);
                    if (Sum(data, 0, (int)header.Size) != BitConverter.ToUInt32(data, (int)header.Size))
                    {
                        link.Reply(header, DataError);
                        break;
                    }
                    link.Reply(header, DataOk);
                    Thread.Sleep(Gap);
                    EnrollAndReply(link, f, id, f.Flag, data.Take((int)header.Size).ToArray());
                    break;
                case 0x18:
                    if ((template = Scan(link, f)) != null) Verify(link, f, id, template);
                    break;
                case 0x20:
                    Verify(link, f, id, ReadTemplate(link, f));
                    break;
                case 0x21:
                case 0x2E:
                    if ((template = Scan(link, f)) != null) Identify(link, f, template, f.Command == 0x2E);
                    break;
                case 0x26:
                    link.Reply(f, Delete(id, (int)f.Size), f.Param);
                    break;
                case 0x27:
                    foreach (var fingers in Users.Values) fingers.Clear();
                    link.Reply(f, Success);
                    break;
                case 0x24:
                    // Serial form: the template of the finger index in the flag, ended by 0x0A.
                    if (!Users.TryGetValue(id, out var userFingers) || !userFingers.TryGetValue(f.Flag, out template))
                        link.Reply(f, NotFound, f.Param);
                    else
                        link.Send(link.Packet(f.Command, f.Param, (uint)template.Length, Success), template, new byte[] { 0x0A });
                    break;
                case 0x28:
                    link.Send(link.Packet(f.Command, (uint)Users.Count, 0, Success),
                        Users.Keys.SelectMany(BitConverter.GetBytes).ToArray(), new byte[] { 0x0A });
                    break;
                case 0x49:
                    ResetParameters();
                    link.Reply(f, Success);
                    break;
                case 0x4A:
                    // Param: year - 2000, month, day; size: hour, minute, second; each byte two decimal digits.
                    var p = BitConverter.GetBytes(f.Param);
                    var s = BitConverter.GetBytes(f.Size);
                    Func<byte, int> d = b => int.Parse(b.ToString("X"));
                    Clock = new DateTime(2000 + d(p[0]), d(p[1]), d(p[2]), d(s[0]), d(s[1]), d(s[2]));
                    link.Reply(f, Success);
                    break;
                case 0x83:
                    if ((template = Scan(link, f)) == null) break;
                    ImageTransfer(link, f, Image);
                    break;
                case 0x84:
                    ImageTransfer(link, f, Image ?? new byte[0]);
                    break;
                case 0x86:
                    var list = Users.SelectMany(u => u.Value.Keys.Select(sub =>
                        BitConverter.GetBytes(u.Key).Concat(new byte[] { (byte)sub, 0, 0, 0 }))).SelectMany(e => e);
                    Transfer(link, f, list.ToArray());
                    break;
                case 0x89:
                    var fingerIndex = (int)(f.Size >> 16);
                    if (!Users.TryGetValue(id, out userFingers) || !userFingers.TryGetValue(fingerIndex, out template))
                        link.Reply(f, NotFound, f.Param);
                    else
                        Transfer(link, f, template);
                    break;
                case 0xA0:
                    var users = Users.Keys.SelectMany(UserRecord).ToArray();
                    link.Reply(f, Success, 0, (uint)users.Length);
                    link.Send(link.Packet(f.Command, 1, (uint)users.Length, Success));
                    Thread.Sleep(Gap);
                    link.Send(users);
                    if (link.Accepted(f.Command)) link.Reply(f, Success);
                    break;
                case 0xD0:
                    Reset(link, f);
                    break;
                case 0xF2:
                    if (Users.ContainsKey(id)) link.Send(link.Packet(f.Command, f.Param, 28, Success), UserRecord(id));
                    else link.Reply(f, NotFound, f.Param);
                    break;
                case 0xF3:
                    link.Reply(f, Users.Remove(id) ? Success : NotFound, f.Param);
                    break;
                case 0xF5:
                    Users.Clear();
                    link.Reply(f, Success);
                    break;
                case 0xFA:
                case 0xFB:
                    Enabled = f.Command == 0xFB;
                    link.Reply(f, Success);
                    break;
                default:
                    link.Reply(f, Unsupported);
                    break;
            }
        }

        /// <summary>
        /// Enroll mode 0x30 answers the three scans of one command on its own; mode 0x31 answers each command, the
        /// second and third with flag 74. Scans before the last answer Scan_Success.
        /// </summary>
        private void EnrollByScan(Link link, Frame f, int id)
        {
            byte[] template;
            if (f.Flag != 0x74 || _pendingId < 0)
            {
                _pendingId = id;
                _pendingFlag = f.Flag;
                _pendingScans = 0;
            }
            do
            {
                if ((template = Scan(link, f)) == null) { _pendingId = -1; return; }
                if (++_pendingScans < 3)
                {
                    link.Reply(f, ScanSuccess, (uint)_pendingId);
                    if (ReadParameter(101) != 0x30) return;
                    Thread.Sleep(Gap);
                }
            } while (_pendingScans < 3);
            var pendingId = _pendingId;
            _pendingId = -1;
            EnrollAndReply(link, f, pendingId, _pendingFlag, template);
        }

        /// <summary>
        /// Success with the size; the packet count with the first packet; each further packet once the host accepted
        /// the one before (flag 83); after the last, a closing Success.
        /// </summary>
        private void Transfer(Link link, Frame f, byte[] data)
        {
            const int packetSize = 4096;
            link.Reply(f, Success, 0, (uint)data.Length);
            if (data.Length == 0) return;
            var count = (data.Length + packetSize - 1) / packetSize;
            for (var index = 0; index < count; index++)
            {
                var packet = data.Skip(index * packetSize).Take(packetSize).ToArray();
                if (index == 0)
                    link.Send(link.Packet(f.Command, (uint)count, (uint)packet.Length, Success), packet);
                else
                    link.Send(packet);
                if (!link.Accepted(f.Command)) return;
            }
            link.Reply(f, Success);
        }

        /// <summary>
        /// Success with the image size; the packet count (one more than the image packets) and a 32-byte block the host
        /// skips; then, each on the host's request, an image packet behind a status frame.
        /// </summary>
        private void ImageTransfer(Link link, Frame f, byte[] image)
        {
            link.Reply(f, Success, 0, (uint)image.Length);
            if (image.Length == 0) return;
            var count = (image.Length + ImagePacket - 1) / ImagePacket;
            link.Send(link.Packet(f.Command, (uint)count + 1, ImagePacket, Success), new byte[32]);
            for (var index = 0; index < count; index++)
            {
                if (!link.Accepted(f.Command)) return;
                link.Send(link.Packet(f.Command, (uint)count + 1, (uint)index, DataOk),
                    image.Skip(index * ImagePacket).Take(ImagePacket).ToArray());
            }
            link.Accepted(f.Command);
        }
    }
}
