// Stand-in of a device that speaks HDLC frames (the clocks, access control R2, POS units build on it): frames
// 7E | src dst ctrl lenLo lenHi | data | crcLo crcHi | 7E with 7E and 7D escaped, CRC-16/MODBUS over src..data; a session
// request is answered with the session key, and each other frame goes to the handler of its command (its first data byte).
using System;
using System.Collections.Generic;

namespace Devices.Hdlc
{
    /// <summary>
    /// Replies swap source and destination. A damaged frame is dropped; Ack, Nack and Busy frames get no reply. A command
    /// without a handler gets <see cref="Unknown"/>'s reply, by default a Nack frame without data. Handlers run one at a
    /// time, so a device's state needs no other lock.
    /// </summary>
    public class HdlcDevice : StandIn
    {
        /// <summary>Bits of the control byte (data frames have none).</summary>
        public const byte Ack = 0x01, Nack = 0x02, Busy = 0x04, Session = 0x08;

        private readonly Dictionary<byte, Func<byte[], IEnumerable<byte[]>>> _handlers = new Dictionary<byte, Func<byte[], IEnumerable<byte[]>>>();

        /// <summary>The key that a session request gets.</summary>
        public const byte SessionKey = 0x5A;

        /// <summary>How many session requests (opening or closing) the device has answered.</summary>
        public int SessionRequests { get; private set; }

        /// <summary>Answers the commands that have no handler, as <see cref="On"/>'s handlers do.</summary>
        public Func<byte[], byte[]> Unknown { get; set; }

        /// <summary>
        /// Sets what answers a command: the handler gets the frame's data (the command byte first) and returns the data
        /// of the reply (a data frame), or null for no reply.
        /// </summary>
        public void On(byte command, Func<byte[], byte[]> handler)
        {
            OnFrames(command, data => Frames(handler(data)));
        }

        /// <summary>Sets what answers a command with several data frames (a dump, a photo): one frame for each array.</summary>
        public void OnFrames(byte command, Func<byte[], IEnumerable<byte[]>> handler)
        {
            lock (_handlers)
                _handlers[command] = handler;
        }

        private static IEnumerable<byte[]> Frames(byte[] reply)
        {
            return reply == null ? new byte[0][] : new[] { reply };
        }

        public override Action<byte[]> Attach(Action<byte[]> send)
        {
            var frame = new List<byte>();
            var escaped = false;
            return bytes =>
            {
                foreach (var b in bytes)
                {
                    if (b == 0x7E)
                    {
                        if (frame.Count > 0)
                            Answer(frame.ToArray(), send);
                        frame.Clear();
                        escaped = false;
                    }
                    else if (b == 0x7D)
                        escaped = true;
                    else
                    {
                        frame.Add(escaped ? (byte)(b ^ 0x20) : b);
                        escaped = false;
                    }
                }
            };
        }

        /// <summary>Command line: hdlc [port | serial] (port 0, a free one, by default).</summary>
        public static void Run(string[] args)
        {
            new HdlcDevice().Serve("HDLC device", args.Length > 0 ? args[0] : "0");
        }

        /// <summary>Builds a frame: flag, header, data, CRC (low byte first), flag, with 7E and 7D escaped in between.</summary>
        public static byte[] Frame(byte source, byte destination, byte control, byte[] data)
        {
            var body = new List<byte> { source, destination, control, (byte)data.Length, (byte)(data.Length >> 8) };
            body.AddRange(data);
            var crc = Crc(body.ToArray(), body.Count);
            body.Add((byte)crc);
            body.Add((byte)(crc >> 8));
            var frame = new List<byte> { 0x7E };
            foreach (var b in body)
            {
                if (b == 0x7E || b == 0x7D)
                    frame.AddRange(new[] { (byte)0x7D, (byte)(b ^ 0x20) });
                else
                    frame.Add(b);
            }
            frame.Add(0x7E);
            return frame.ToArray();
        }

        /// <summary>CRC-16/MODBUS of the first <paramref name="count"/> bytes: reflected polynomial 0xA001, start 0xFFFF.</summary>
        public static int Crc(byte[] bytes, int count)
        {
            var crc = 0xFFFF;
            for (var i = 0; i < count; i++)
            {
                crc ^= bytes[i];
                for (var bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
            }
            return crc;
        }

        /// <summary>Answers one unescaped frame (the bytes between two flags).</summary>
        private void Answer(byte[] frame, Action<byte[]> send)
        {
            var length = frame.Length - 7;
            if (length < 0 || length != (frame[3] | frame[4] << 8) || Crc(frame, frame.Length - 2) != (frame[frame.Length - 2] | frame[frame.Length - 1] << 8))
                return;
            var data = new byte[length];
            Array.Copy(frame, 5, data, 0, length);
            var control = frame[2];
            byte replyControl = 0;
            IEnumerable<byte[]> replies;
            lock (_handlers)
            {
                Func<byte[], IEnumerable<byte[]>> handler;
                if ((control & Session) != 0)
                {
                    SessionRequests++;
                    replyControl = Ack | Session;
                    replies = Frames(new[] { SessionKey });
                }
                else if ((control & (Ack | Nack | Busy)) != 0 || length == 0)
                    return;
                else if (_handlers.TryGetValue(data[0], out handler))
                    replies = handler(data);
                else if (Unknown != null)
                    replies = Frames(Unknown(data));
                else
                {
                    replyControl = Nack;
                    replies = Frames(new byte[0]);
                }
            }
            foreach (var reply in replies)
                send(Frame(frame[1], frame[0], replyControl, reply));
        }
    }
}
