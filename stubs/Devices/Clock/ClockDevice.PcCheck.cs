// Stand-in clock, second part: the PC check (records and templates that the clock pushes to the PC, the PC's answers, the
// PC-check state and type), firmware uploads, the face-detection LCD and its peripherals, alarms, reader and in/out
// ranges, the gate, Mifare keys, program mode and reset; in HDLC or in the text protocol, as the clock's Framing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Devices.Hdlc;
using TorleTor;
using TorleTor.Enum;

namespace Devices.Clock
{
    /// <summary>
    /// HDLC: 0x68 and Commands.W (1 enters, else leaves PC control) answer Success; 0x3B 0xEE is a keep-alive (no
    /// reply), 0x3B code [message 0] and 0x3C id (4 bytes) are the PC's answers. A pushed record is a 14-byte record
    /// frame, a pushed template the template and its finger number. Firmware
    /// packets (Commands.U, Commands.UploadFile, 0xF0) are number (2 bytes, 0xFFFF the last) and data, echoed by number.
    /// LCD: Commands.SetFaceDetectionLCD_Buzzer, _ClearScreen, _Text, 0x65 (IR LED, 2 bytes) and 0x67 (LED) get no reply;
    /// 0x72 (bitmap) answers Success, 0x66 (key) 1 when pressed. Alarm, ReaderSchedule and Displacement are written by
    /// index (0x50 code index value); 0x75 opens the gate.
    /// </summary>
    public partial class ClockDevice
    {
        private static readonly byte[] IndexedParameters = { (byte)HdlcParameters.Alarm, (byte)HdlcParameters.ReaderSchedule, (byte)HdlcParameters.Displacement };
        private readonly Dictionary<byte, List<byte[]>> _uploading = new Dictionary<byte, List<byte[]>>();
        private Action<byte[]> _link;

        /// <summary>Whether the clock waits for the PC's control (the PC-check mode of HDLC clocks).</summary>
        public bool PcControl { get; private set; }
        public int KeepAlives { get; private set; }

        /// <summary>The PC's answers as they came: "Authorized", "NotAuthorized message", "ID 1234", "O", "DM" ...</summary>
        public List<string> PcCheckAnswers { get; } = new List<string>();

        /// <summary>The text protocol's PC-check state (S, P, Q) and type (RPCF, WPCF).</summary>
        public bool PcCheck { get; set; }
        public string PcCheckType { get; private set; } = "ONLINE";

        /// <summary>The two 16-character lines of the display, as the PC-check answer put them, from left to right.</summary>
        public string[] Display { get; } = { string.Empty, string.Empty };

        /// <summary>Uploaded images by command (Commands.U, Commands.UploadFile, 0xF0), once their last packet came.</summary>
        public Dictionary<byte, byte[]> Uploads { get; } = new Dictionary<byte, byte[]>();

        /// <summary>A firmware packet number that the clock answers with Error instead of its number (-1: none).</summary>
        public int RefusedPacket { get; set; } = -1;

        public bool ProgramMode { get; private set; }
        public int Resets { get; private set; }
        public int GateOpenings { get; private set; }

        public int Buzzer { get; private set; }
        public int ScreenClears { get; private set; }
        public string LcdText { get; private set; }
        /// <summary>Where the LCD text or bitmap starts; and the bitmap's width and height.</summary>
        public int[] LcdPlace { get; private set; }
        public byte[] LcdBitmap { get; private set; }
        public int IrLed { get; private set; }
        public bool LedGreen { get; private set; }
        public int LedTimeout { get; private set; }
        public bool KeyPressed { get; set; }

        /// <summary>What the text protocol wrote as key=value (alarms AT.., AD.., AL; ranges AR, AS; Mifare keys ASKR).</summary>
        public Dictionary<string, string> Written { get; } = new Dictionary<string, string>();

        /// <summary>The clock stores a punch and pushes it to the PC at once (a 14-byte frame, or a text record).</summary>
        public void PushPcCheckRecord(long id, DateTime time, IOType ioType, byte flags = 2)
        {
            lock (_records)
            {
                AddRecord(id, time, ioType, flags);
                _link(Framing == Framing.Hdlc ? HdlcDevice.Frame(1, 1, 0, Records(WritePointer - 1, 1)) : Text(TextRecord(WritePointer - 1))[0]);
            }
        }

        /// <summary>The clock pushes a template that a finger gave to the PC.</summary>
        public void PushPcCheckTemplate(byte[] template, byte finger)
        {
            _link(HdlcDevice.Frame(1, 1, 0, template.Concat(new[] { finger }).ToArray()));
        }

        private void OnPcCheckAndPeripherals()
        {
            On(0x68, data => Control(data[1] == 1));
            On((byte)Commands.W, data => Control(data[1] == 1));
            On(0x3B, data =>
            {
                if (data[1] == 0xEE)
                {
                    KeepAlives++;
                    return null;
                }
                var message = Encoding.UTF8.GetString(data, 2, data.Length - 2).TrimEnd('\0');
                PcCheckAnswers.Add(((PcCheckResopnse)data[1] + " " + message).Trim());
                return new[] { Success };
            });
            On(0x3C, data =>
            {
                PcCheckAnswers.Add("ID " + BitConverter.ToUInt32(data, 1));
                return new[] { Success };
            });
            foreach (var command in new[] { (byte)Commands.U, (byte)Commands.UploadFile, (byte)0xF0 })
                On(command, Upload);
            On((byte)Commands.SetFaceDetectionLCD_Buzzer, data => NoReply(() => Buzzer = data[1] | data[2] << 8));
            On((byte)Commands.SetFaceDetectionLCD_ClearScreen, data => NoReply(() =>
            {
                ScreenClears++;
                LcdText = null;
                LcdBitmap = null;
            }));
            On((byte)Commands.SetFaceDetectionLCD_Text, data => NoReply(() =>
            {
                LcdPlace = new int[] { data[1], data[2] };
                LcdText = Encoding.UTF8.GetString(data, 3, data.Length - 3);
            }));
            On(0x72, data =>
            {
                LcdPlace = new int[] { data[1], data[2], data[3], data[4] };
                LcdBitmap = data.Skip(5).ToArray();
                return new[] { Success };
            });
            OnFrames(0x65, data =>
            {
                if (data.Length != 3)
                    return Answer(data);
                IrLed = data[1] | data[2] << 8;
                return new byte[0][];
            });
            On(0x66, data => new[] { (byte)(KeyPressed ? 1 : 0) });
            On(0x67, data => NoReply(() =>
            {
                LedGreen = data[1] == 1;
                LedTimeout = data[2] | data[3] << 8;
            }));
            On(0x75, data =>
            {
                GateOpenings++;
                return new[] { Success };
            });
            OnFrames(0x50, data => data.Length > 3 && IndexedParameters.Contains(data[1]) ? WriteIndexed(data) : Answer(data));
        }

        private byte[] Control(bool toPc)
        {
            PcControl = toPc;
            return new[] { Success };
        }

        private static byte[] NoReply(Action change)
        {
            change();
            return null;
        }

        private IEnumerable<byte[]> WriteIndexed(byte[] data)
        {
            lock (_records)
                SetParameter((HdlcParameters)data[1], data.Skip(3).ToArray(), data[2]);
            return new[] { new[] { Success } };
        }

        /// <summary>Keeps a firmware packet (a packet sent again replaces its first copy) and echoes its number.</summary>
        private byte[] Upload(byte[] data)
        {
            var number = data[1] | data[2] << 8;
            if (number == RefusedPacket)
                return new[] { Error };
            List<byte[]> packets;
            if (number == 0 || !_uploading.TryGetValue(data[0], out packets))
                _uploading[data[0]] = packets = new List<byte[]>();
            var packet = data.Skip(3).ToArray();
            if (number == 0xFFFF)
            {
                Uploads[data[0]] = packets.Concat(new[] { packet }).SelectMany(p => p).ToArray();
                _uploading.Remove(data[0]);
            }
            else if (number < packets.Count)
                packets[number] = packet;
            else
                packets.Add(packet);
            return new[] { data[1], data[2] };
        }

        /// <summary>The replies to the text commands of this part, or null for another command.</summary>
        private byte[][] AnswerPcCheckAndPeripherals(string command)
        {
            switch (command)
            {
                case "S":
                    return Text(PcCheck ? "Y" : "N", false);
                case "P":
                case "Q":
                    PcCheck = command == "P";
                    return Text("G", false);
                case "O":
                case "D":
                    PcCheckAnswers.Add(command);
                    return Text("G", false);
                case "RPCF":
                    return Text(PcCheckType);
                case "APRG":
                    ProgramMode = true;
                    return new byte[0][];
                case "WRST":
                    Resets++;
                    return new byte[0][];
                case "AOPN":
                    GateOpenings++;
                    return Text("OK");
                case "ALAR":
                case "AWAL":
                case "ARCS":
                case "AIOS":
                    return Text("OK");
            }
            if (command.StartsWith("WPCF") && command.Length == 5)
            {
                PcCheckType = command[4] == 'R' ? "ANYWAY" : command[4] == 'I' ? "INHIBIT" : "ONLINE";
                return Text("PCFAIL OK");
            }
            if ((command.StartsWith("OM") || command.StartsWith("DM")) && command.Length == 34)
            {
                var display = Encoding.GetEncoding(1256).GetString(Ansi.GetBytes(command.Substring(2)));
                Display[0] = display.Substring(0, 16);
                Display[1] = display.Substring(16);
                PcCheckAnswers.Add(command.Substring(0, 2));
                return Text("G", false);
            }
            var key = command.Split('=')[0];
            if (command.Contains("=") && (key.StartsWith("AT") || key.StartsWith("AD") || new[] { "AL", "AR", "AS", "ASKR" }.Contains(key)))
            {
                Written[key] = command.Substring(key.Length + 1);
                return Text(key == "ASKR" ? "MF OK" : "OK");
            }
            return null;
        }
    }
}
