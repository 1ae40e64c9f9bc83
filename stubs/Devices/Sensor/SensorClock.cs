// Stand-in for a clock with a fingerprint module inside: the stand-in clock (Clock/ClockDevice, HDLC) whose command 0x52
// (1: to the PC, 0: back to the main board) hands its line to a module stand-in. While the module has the line, all the
// host sends goes to the module, until the HDLC frame that hands the line back.
// Command line: Devices sensorclock <suprema|zk|silkid> [port | serial]
using System;
using System.Collections.Generic;
using Devices.Clock;

namespace Devices.Sensor
{
    public class SensorClock : ClockDevice
    {
        public SensorModule Module { get; }

        /// <summary>Whether the module has the line.</summary>
        public bool PcToFpm { get; private set; }

        public SensorClock(SensorModule module)
        {
            Module = module;
            On(0x52, data =>
            {
                PcToFpm = data.Length > 1 && data[1] == 1;
                return new byte[] { 0x00 };
            });
        }

        public override Action<byte[]> Attach(Action<byte[]> send)
        {
            var board = base.Attach(send);
            Action<byte[]> module = null;
            var last = new List<byte>();
            return bytes =>
            {
                foreach (var b in bytes)
                {
                    if (!PcToFpm)
                    {
                        module = null;
                        board(new[] { b });
                        continue;
                    }
                    if (module == null)
                        module = Module.Attach(send);
                    module(new[] { b });
                    last.Add(b);
                    if (last.Count > 11)
                        last.RemoveAt(0);
                    if (IsHandBack(last))
                    {
                        board(last.ToArray());
                        last.Clear();
                    }
                }
            };
        }

        /// <summary>The frame 7E src dst 00 02 00 52 00 crc crc 7E, which hands the line back to the main board.</summary>
        private static bool IsHandBack(List<byte> b)
        {
            return b.Count == 11 && b[0] == 0x7E && b[10] == 0x7E && b[3] == 0 && b[4] == 2 && b[5] == 0 && b[6] == 0x52 && b[7] == 0;
        }

        public static new void Run(string[] args)
        {
            var module = SensorModule.Create(args.Length > 0 ? args[0] : null);
            new SensorClock(module).Serve("Clock with a " + module.GetType().Name, args.Length > 1 ? args[1] : "0");
        }
    }
}
