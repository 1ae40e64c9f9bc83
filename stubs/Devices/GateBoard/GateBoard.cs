// Stand-in of the gate board that NewGuardE3Tcp drives over TCP: requests 02 | type | length | parameters | CRC-16/MODBUS
// of type..parameters (low first) | 03, numbers one byte each (gate 12 is 0x0C). It opens gates
// (type 5: gate, seconds) and sounds its buzzer (type 7: volume, no answer); the status request, an HDLC frame (7E ... 7E),
// and OpenGate are answered 02 | type | 01 | 00 (done) | CRC | 03.
using System;
using System.Collections.Generic;
using System.Linq;
using Devices.Hdlc;

namespace Devices.GateBoard
{
    public class GateBoard : StandIn
    {
        private const byte OpenGate = 5, Status = 6, BuzzerTone = 7;
        private readonly List<Tuple<int, int>> _openedGates = new List<Tuple<int, int>>();
        private readonly List<int> _buzzes = new List<int>();

        /// <summary>Each opening asked: the gate and its seconds.</summary>
        public IList<Tuple<int, int>> OpenedGates { get { lock (_openedGates) return _openedGates.ToList(); } }
        public IList<int> BuzzerVolumes { get { lock (_buzzes) return _buzzes.ToList(); } }

        public override Action<byte[]> Attach(Action<byte[]> send)
        {
            var pending = new List<byte>();
            return bytes =>
            {
                pending.AddRange(bytes);
                while (pending.Count > 0)
                {
                    int length;
                    if (pending[0] == 0x7E)
                        length = pending.IndexOf(0x7E, 1) + 1;
                    else if (pending[0] == 0x02)
                        length = pending.Count > 2 ? 6 + pending[2] : 0;
                    else
                        length = 1;
                    if (length <= 0 || length > pending.Count)
                        return;
                    Answer(pending.Take(length).ToArray(), send);
                    pending.RemoveRange(0, length);
                }
            };
        }

        /// <summary>Command line: gateboard [port] (port 0, a free one, by default).</summary>
        public static void Run(string[] args)
        {
            new GateBoard().Serve("gate board", args.Length > 0 ? args[0] : "0");
        }

        private void Answer(byte[] request, Action<byte[]> send)
        {
            if (request[0] == 0x7E)
            {
                send(Reply(Status));
                return;
            }
            var length = request.Length - 6;
            if (length < 0 || request[request.Length - 1] != 0x03 || HdlcDevice.Crc(request.Skip(1).ToArray(), length + 2) != (request[length + 3] | request[length + 4] << 8))
                return;
            Func<int, int> number = i => request[i];
            if (request[1] == OpenGate && length == 2)
            {
                lock (_openedGates)
                    _openedGates.Add(Tuple.Create(number(3), number(4)));
                send(Reply(OpenGate));
            }
            else if (request[1] == BuzzerTone && length == 1)
                lock (_buzzes)
                    _buzzes.Add(number(3));
        }

        private static byte[] Reply(byte type)
        {
            var body = new byte[] { type, 1, 0 };
            var crc = HdlcDevice.Crc(body, body.Length);
            return new byte[] { 0x02 }.Concat(body).Concat(new[] { (byte)crc, (byte)(crc >> 8), (byte)0x03 }).ToArray();
        }
    }
}
