// Stand-in for a Suprema fingerprint module (frames start with 0x40): the commands and transfers of SensorSuprema.
// User ids travel as decimal digits in hex nibbles (id 12 is 0x12).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Devices.Sensor
{
    public class SupremaModule : SensorModule
    {
        private int _pendingId = -1;
        private byte _pendingFlag;

        /// <summary>Set by a test: the next packet of a transfer goes out with one byte changed after its sum was taken.</summary>
        public bool DamageNextPacket { get; set; }

        public SupremaModule() : base(0x40, 0x60)
        {
            // Firmware version: series 'A', model 'A', version "1.8" (bytes 6..9 of the reply).
            Parameters[110] = 'A' | '8' << 8 | '1' << 16 | 'A' << 24;
        }

        protected override int TemplateSize => 384;

        private static int FromDigits(uint value) => int.Parse(value.ToString("X"));
        protected override uint IdParam(int id) => Convert.ToUInt32(id.ToString(), 16);

        protected override void Handle(Link link, Frame f)
        {
            var id = FromDigits(f.Param);
            byte[] template;
            switch (f.Command)
            {
                case 0x01:
                    WriteParameter(f.Flag, (int)f.Size);
                    link.Reply(f, Success);
                    break;
                case 0x02:
                    link.Reply(f, Success);
                    break;
                case 0x03:
                    link.Reply(f, Success, 0, (uint)ReadParameter(f.Flag));
                    break;
                case 0x04:
                    link.Reply(f, Success);
                    break;
                case 0x05:
                    EnrollByScan(link, f, id);
                    break;
                case 0x06:
                    template = TemplateOf(link.Read((int)f.Size + 1));
                    EnrollAndReply(link, f, id, f.Flag, template);
                    break;
                case 0x07:
                    EnrollAndReply(link, f, id, f.Flag, ReadTemplate(link, f));
                    break;
                case 0x08:
                    if ((template = Scan(link, f)) != null) Verify(link, f, id, template);
                    break;
                case 0x10:
                    Verify(link, f, id, ReadTemplate(link, f));
                    break;
                case 0x11:
                case 0x1E:
                    if ((template = Scan(link, f)) != null) Identify(link, f, template, f.Command == 0x1E);
                    break;
                case 0x16:
                    var found = Users.ContainsKey(id);
                    if (f.Flag == 0x70) link.Reply(f, Delete(id, (int)f.Size), f.Param);
                    else { Users.Remove(id); link.Reply(f, found ? Success : NotFound, f.Param); }
                    break;
                case 0x17:
                    Users.Clear();
                    link.Reply(f, Success);
                    break;
                case 0x14:
                    // Serial form: each template behind its record, the last one Success, the others Continue.
                    var all = Templates(id);
                    if (all.Count == 0) link.Reply(f, NotFound, f.Param);
                    for (var i = 0; i < all.Count; i++)
                        link.Send(link.Packet(f.Command, f.Param, (uint)all[i].Length, i == all.Count - 1 ? Success : (byte)0x74),
                            all[i], new byte[] { 0x0A });
                    break;
                case 0x20:
                    if (Image == null) link.Reply(f, NotFound);
                    else link.Send(link.Packet(f.Command, 0, (uint)Image.Length, Success), Image, new byte[] { 0x0A });
                    break;
                case 0x19:
                    if (Users.ContainsKey(id)) link.Reply(f, ExistId, f.Param, (uint)Users[id].Count);
                    else link.Reply(f, NotFound, f.Param);
                    break;
                case 0x60:
                    link.Reply(f, Success);
                    break;
                case 0x84:
                    Transfer(link, f, Image ?? new byte[0], f.Size);
                    break;
                case 0x86:
                    var list = Users.SelectMany(u => u.Value.Keys.Select(sub =>
                        BitConverter.GetBytes(IdParam(u.Key)).Concat(new byte[] { 0, (byte)sub, 0, 0 }))).SelectMany(e => e);
                    Transfer(link, f, list.ToArray(), f.Size);
                    break;
                case 0x89:
                    // Flag 1 asks for one template, whose index is the high half of Size; otherwise all of them.
                    var templates = Templates(id);
                    if (f.Flag == 1)
                        templates = Users.TryGetValue(id, out var fingers) && fingers.TryGetValue((int)(f.Size >> 16), out var one)
                            ? new List<byte[]> { one } : new List<byte[]>();
                    if (templates.Count == 0) { link.Reply(f, NotFound, f.Param); break; }
                    Transfer(link, f, templates.SelectMany(t => t).ToArray(), f.Size & 0xFFFF,
                        (uint)(templates.Count << 16 | templates[0].Length));
                    break;
                case 0xD0:
                    Reset(link, f);
                    break;
                default:
                    link.Reply(f, Unsupported);
                    break;
            }
        }

        /// <summary>
        /// One scan per reply: enroll mode 0x30 takes one, 0x31 and 0x41 two for one command (two replies), 0x32 and
        /// 0x42 two commands, the second with flag 74.
        /// </summary>
        private void EnrollByScan(Link link, Frame f, int id)
        {
            var mode = ReadParameter(101);
            byte[] template;
            if (f.Flag == 0x74 && _pendingId >= 0)
            {
                if ((template = Scan(link, f)) == null) return;
                var pendingId = _pendingId;
                _pendingId = -1;
                EnrollAndReply(link, f, pendingId, _pendingFlag, template);
                return;
            }
            if ((template = Scan(link, f)) == null) return;
            if (mode == 0x32 || mode == 0x42)
            {
                _pendingId = id;
                _pendingFlag = f.Flag;
                link.Reply(f, Success, IdParam(id));
                return;
            }
            if (mode == 0x31 || mode == 0x41)
            {
                link.Reply(f, Success, IdParam(id));
                if ((template = Scan(link, f)) == null) return;
            }
            EnrollAndReply(link, f, id, f.Flag, template);
        }

        /// <summary>
        /// The extended transfer: Success with the size, then packets of a header (count, index, body size), the body
        /// and its byte sum, each sent when the host accepted the one before (flag 83).
        /// </summary>
        private void Transfer(Link link, Frame f, byte[] data, uint packetSize, uint? size = null)
        {
            link.Reply(f, Success, 0, size ?? (uint)data.Length);
            if (data.Length == 0) return;
            var count = (data.Length + (int)packetSize - 1) / (int)packetSize;
            for (var index = 0; index < count; index++)
            {
                var body = WithSum(data.Skip(index * (int)packetSize).Take((int)packetSize).ToArray());
                if (DamageNextPacket)
                {
                    DamageNextPacket = false;
                    body[0]++;
                }
                link.Send(link.Packet(f.Command, (uint)(count | index << 16), (uint)body.Length - 4, 0), body);
                if (!link.Accepted(f.Command)) return;
            }
        }
    }
}
