/*
 * Exercises the Clock's PC-check mode, firmware upload, face-detection LCD, alarms, ranges and
 * actions over HDLC, RS485 text and RS232 text framings. Every test checks both Clock's return
 * values and what the ClockDevice recorded: PcCheckAnswers, Display, Uploads, Parameter entries
 * and Written text. PC-check records are pushed by the device and polled or awaited by the Clock,
 * so several steps loop or bound their wait instead of expecting the record at once. Bus puts two
 * devices on one shared line to show that a record pushed by one clock reaches that clock's Clock
 * object alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using BrirariaCommon;
using Devices.Clock;
using TorleTor;
using TorleTor.Enum;
using Xunit;

namespace Tests
{
    /// <summary>The clock's PC check, firmware upload, LCD and peripherals, alarms and ranges.</summary>
    public class ClockPcCheckTests : ClockLinks
    {
        /// <summary>
        /// The fixed time of the pushed PC-check records, compared exactly after parsing.
        /// </summary>
        private static readonly DateTime Start = new DateTime(2025, 2, 3, 8, 15, 0);

        /// <summary>
        /// Byte i is i * seed + i / 256, cut to a byte. With seed 1, byte 256 is 1, not 0, so a
        /// long payload does not repeat the same 256-byte block, and a misplaced packet shows.
        /// </summary>
        private static byte[] Bytes(int count, int seed = 1)
        {
            return Enumerable.Range(0, count).Select(i => (byte)(i * seed + i / 256)).ToArray();
        }

        // PC check over HDLC: the clock pushes a record and a template, the PC answers; a record that came before the
        // keep-alive is not dropped; a wait for a record or a template that does not come gives up; an answer by ID
        // connects first.
        [Fact]
        public void PcCheckOverHdlc()
        {
            var device = new ClockDevice();
            var clock = Open(device);
            // Until InPcCheckMode is set, asking for a record throws PcCheckModeException.
            Assert.Throws<PcCheckModeException>(() => clock.GetPcCheckRecord());
            Assert.True(clock.SetPCCheckState(true));
            Assert.True(clock.GetPCCheckState());
            Assert.True(clock.WaitForPcControl(true));
            Assert.True(device.PcControl);
            clock.InPcCheckMode = true;
            clock.PcCheckRecordWaitForRefresh = 1;
            // With a wait of 1 and nothing pushed, the call gives up and returns null.
            Assert.Null(clock.GetPcCheckRecord());

            clock.PcCheckRecordWaitForRefresh = 20;
            device.PushPcCheckRecord(4711, Start, IOType.Enter);
            var record = (ClockRecord)clock.GetPcCheckRecord();
            // The pushed record comes back with its ID, time and direction, and RecType2 "03".
            Assert.Equal(new object[] { 4711L, Start, IOType.Enter, "03" }, new object[] { record.ID, record.DateTime, record.IOType, record.RecType2 });
            Assert.True(clock.SendPcCheckAnswer(PcCheckResopnse.NotAuthorized));
            Assert.True(clock.SendPcCheckAnswer(PcCheckResopnse.NotAuthorized, "Not today"));
            // A 100-character message is refused with a plain Exception, while a short one goes
            // through.
            Assert.Throws<Exception>(() => clock.SendPcCheckAnswer(PcCheckResopnse.NotAuthorized, new string('x', 100)));

            var template = Bytes(400, 7);
            device.PushPcCheckTemplate(template, 3);
            Assert.Equal(template, clock.GetPcCheckTemplate());
            device.PushPcCheckTemplate(new byte[100], 3);
            // A 100-byte template yields null, unlike the 400-byte one above.
            Assert.Null(clock.GetPcCheckTemplate());
            clock.PcCheckRecordWaitForRefresh = 1;
            // Run on a task with a two-minute bound, so a wait that never gives up fails the test
            // instead of hanging it.
            var noTemplate = System.Threading.Tasks.Task.Run(() => clock.GetPcCheckTemplate());
            Assert.True(noTemplate.Wait(TimeSpan.FromMinutes(2)));
            Assert.Null(noTemplate.Result);
            clock.Disconnect();
            // The answer by ID follows Disconnect and still succeeds, since it connects first.
            Assert.True(clock.SendPcCheckAnswerByID(4711));
            // The device logs each answer as its reason, the reason plus the message, or "ID" and
            // the number.
            Assert.Equal(new[] { "NotAuthorized", "NotAuthorized Not today", "ID 4711" }, device.PcCheckAnswers);
            Assert.True(device.KeepAlives > 0);
            // Passing false clears the device's PcControl that WaitForPcControl(true) set.
            Assert.True(clock.WaitForPcControlStShine(false, false, false));
            Assert.False(device.PcControl);
        }

        // PC check, text protocol on an RS485 line: state and type, a pushed record, the answer on the display (Persian
        // text in the display's code page, each message on its line, right to left, Latin runs left to right).
        [Fact]
        public void PcCheckOverRs485SerialLine()
        {
            // The device's address 4 comes back as TRTAddress on the record.
            var device = new ClockDevice(Framing.RS485) { Address = 4 };
            var clock = Open(device, serial: true);
            Assert.True(clock.SetPCCheckState(true));
            Assert.True(clock.GetPCCheckState());
            Assert.True(clock.SetPCCheckType(PCCheckType.InhibitRecording));
            Assert.Equal(PCCheckType.InhibitRecording, clock.GetPCCheckType());
            Assert.Empty(clock.GetPCCheck());

            device.PushPcCheckRecord(5150, Start, IOType.Exit);
            var records = new PCCheckRecord[0];
            // Polls up to 100 times, since the pushed record reaches the clock only after some
            // polls.
            for (var i = 0; i < 100 && records.Length == 0; i++)
                records = clock.GetPCCheck();
            Assert.Equal(new object[] { 5150L, Start, IOType.Exit, 4 }, new object[] { records[0].ID, records[0].DateTime, records[0].IOType, records[0].TRTAddress });

            Assert.True(clock.SetPCCheck(true, "پاس", "کد 12"));
            // Each line is right-aligned to 16 characters. "پاس" is reversed character by
            // character to "ساپ", while in "کد 12" the number keeps its order and ends up first:
            // "12 دک".
            Assert.Equal(new[] { "ساپ".PadLeft(16), "12 دک".PadLeft(16) }, device.Display);
            // Latin words and times keep their order, on each line; Persian ی goes as the display's ي.
            Assert.True(clock.SetPCCheck(true, "Table 4", "Bon appetit"));
            Assert.Equal(new[] { "Table 4".PadLeft(16), "Bon appetit".PadLeft(16) }, device.Display);
            Assert.True(clock.SetPCCheck(true, "ناهار 12:30", "خوش آمدید"));
            // "ناهار 12:30" shows as "12:30 راهان", and "خوش آمدید" as "ديدمآ شوخ".
            Assert.Equal(new[] { "12:30 راهان".PadLeft(16), "ديدمآ شوخ".PadLeft(16) }, device.Display);
            Assert.Equal("OM", device.PcCheckAnswers.Last());
        }

        // PC check with two clocks on one RS485 line: a record of the second clock that comes to the first (the last to
        // write on the shared link) reaches the second, once.
        [Fact]
        public void PcCheckRecordsOfTwoClocksOnOneLine()
        {
            var first = new ClockDevice(Framing.RS485) { Address = 1 };
            var second = new ClockDevice(Framing.RS485) { Address = 2 };
            var bus = new Bus(first, second);
            var port = bus.ListenTcp();
            // Both Clock objects connect to the Bus's single port and differ only in the address
            // they use.
            var clocks = new[] { first, second }.Select(device =>
                new Clock(ConnectionFactory.CreateTCPIPConnection("127.0.0.1", port, 0, 2000, 1000), ProtocolType.RS485, device.Address, ProtocolType.Hdlc)).ToArray();
            // Registered with the base class's lists like the clocks made through Open.
            _clocks.AddRange(clocks);
            _devices.AddRange(new[] { first, second });
            foreach (var clock in clocks)
            {
                clock.Connect();
                Assert.Empty(clock.GetPCCheck());
            }

            Assert.True(clocks[0].SetPCCheckState(true));
            second.PushPcCheckRecord(6060, Start, IOType.Enter);
            var records = new PCCheckRecord[0];
            for (var i = 0; i < 100 && records.Length == 0; i++)
            {
                // Only the first clock enabled PC check, yet it never returns the second clock's
                // record.
                Assert.Empty(clocks[0].GetPCCheck());
                records = clocks[1].GetPCCheck();
            }
            Assert.Equal(new object[] { 1, 6060L, 2 }, new object[] { records.Length, records[0].ID, records[0].TRTAddress });
            // A further poll is empty, so the record was delivered once.
            Assert.Empty(clocks[1].GetPCCheck());
            bus.Dispose();
        }

        /// <summary>Devices on one RS485 line: each hears all that is sent and answers what is addressed to it.</summary>
        private sealed class Bus : Devices.StandIn
        {
            /// <summary>
            /// The devices sharing the line, in the order given to the constructor.
            /// </summary>
            private readonly Devices.StandIn[] _devices;

            public Bus(params Devices.StandIn[] devices)
            {
                _devices = devices;
            }

            public override Action<byte[]> Attach(Action<byte[]> send)
            {
                // Each device gets the same send callback, so whatever any device answers goes out
                // on the one link.
                var receivers = _devices.Select(device => device.Attach(send)).ToList();
                // Every incoming chunk goes to every device's receiver in turn, in constructor
                // order.
                return bytes => receivers.ForEach(receive => receive(bytes));
            }
        }

        // Firmware and sensor firmware by stream, the program file; packet counts, progress, the last packet's
        // number; a packet the clock does not acknowledge ends the upload.
        [Fact]
        public void FirmwareUpload()
        {
            var device = new ClockDevice();
            var clock = Open(device);
            var progress = new List<int>();
            clock.ProgressChangedUpdateFirmware += progress.Add;
            int count;
            var image = Bytes(600);
            // 600 bytes in packets of 256 make 3 packets: 256, 256, 88. Progress is truncated:
            // 256/600 gives 42, 512/600 gives 85, and the last gives 100.
            Assert.True(clock.UpgradeDeviceByStream(Clock.UpdateType.STVision, image, 256, out count));
            Assert.Equal(3, count);
            Assert.Equal(new[] { 42, 85, 100 }, progress);
            // The STVision image is stored under command U, and sensor firmware under UploadFile:
            // 1024 bytes in packets of 512 make 2.
            Assert.Equal(image, device.Uploads[(byte)Commands.U]);
            var sensorImage = Bytes(1024, 3);
            Assert.True(clock.UpgradeDeviceByStream(Clock.UpdateType.SensorFirmware, sensorImage, 512, out count));
            Assert.Equal(2, count);
            Assert.Equal(sensorImage, device.Uploads[(byte)Commands.UploadFile]);

            var program = Bytes(300, 5);
            Assert.True(clock.ProgramDeviceByStream(program, out count));
            // The program by stream also goes under U, replacing the STVision image there.
            Assert.Equal(program, device.Uploads[(byte)Commands.U]);
            var file = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(file, image);
                progress.Clear();
                Assert.True(clock.ProgramDevice(file, out count));
                // The program file goes under 0xF0 in 3 packets, and progress again ends at 100.
                Assert.Equal(new object[] { 3, 100, image }, new object[] { count, progress.Last(), device.Uploads[0xF0] });
            }
            finally
            {
                File.Delete(file);
            }

            // A packet size of 255 is refused, while 256 and 512 are accepted above.
            Assert.Throws<Briraria_OutOfRangeException>(() => clock.UpgradeDeviceByStream(Clock.UpdateType.STVision, image, 255, out count));
            device.RefusedPacket = 1;
            // With packet 1 refused, the upload returns false and count is 1. U still holds the
            // earlier program, so a failed upload leaves the stored one unchanged.
            Assert.False(clock.UpgradeDeviceByStream(Clock.UpdateType.STVision, Bytes(700), 256, out count));
            Assert.Equal(1, count);
            Assert.Equal(program, device.Uploads[(byte)Commands.U]);
        }

        // Buzzer, screen, text, IR LED, LED, key, bitmap (over TCP too) and the detection timeout; values out of
        // range are refused.
        [Fact]
        public void FaceDetectionLcd()
        {
            var device = new ClockDevice { KeyPressed = true };
            var clock = Open(device);
            Assert.True(clock.SetFaceDetectionLCD_BuzzerOn(0xFFFF));
            Assert.True(clock.SetFaceDetectionLCD_ClearScreen());
            Assert.True(clock.SetFaceDetectionLCDText("ABCDE"));
            Assert.True(clock.SetFaceDetectionLCD_IRLEDPWM(70));
            Assert.True(clock.SetFaceDetectionLCD_SetLEDStatus(1500, false));
            bool ready;
            Assert.True(clock.SetFaceDetectionLCD_GetKeyButtonStatus(out ready) && ready);
            // After the text call, the first LCD place value is 45; the bitmap call below sets the
            // place to 12, 22, 12, 30.
            Assert.Equal(new object[] { 0xFFFF, 1, "ABCDE", 45, 70, false, 1500 },
                         new object[] { device.Buzzer, device.ScreenClears, device.LcdText, device.LcdPlace[0], device.IrLed, device.LedGreen, device.LedTimeout });

            var bitmap = Bytes(400);
            Assert.True(clock.SetFaceDetectionLCDBitmap(bitmap, 12, 30));
            Assert.Equal(bitmap, device.LcdBitmap);
            Assert.Equal(new[] { 12, 22, 12, 30 }, device.LcdPlace);
            Assert.True(clock.SetFaceDetectionLCD_SetDetectionTimeout(5));
            // The timeout is stored as a four-byte little-endian int, and 11 is refused.
            Assert.Equal(5, BitConverter.ToInt32(device.Parameter(HdlcParameters.FaceDetectionLCD_Timeout), 0));
            Assert.Throws<HardwareException>(() => clock.SetFaceDetectionLCD_BuzzerOn(10000));
            Assert.Throws<HardwareException>(() => clock.SetFaceDetectionLCD_SetDetectionTimeout(11));
        }

        // Over HDLC: alarms (day 7 is sent as 0, a bad time as 00:00), reader and in/out ranges (a range without
        // an end is sent empty and disabled), the gate and the daily-pass actions (enable adds 1, new firmware 8 bytes).
        [Fact]
        public void AlarmsRangesAndActionsOverHdlc()
        {
            var device = new ClockDevice();
            var clock = Open(device);
            Assert.True(clock.SendAlarms(true, new Alarms { DayOfWeek = 7, Duration = 5, Times = new List<string> { "08:00", "12:30", "bad" } }));
            // Each alarm slot holds duration, day, hour and minute. Day 7 is stored as 0, and slot
            // 7, past the three times given, holds duration 5 with 00:00.
            Assert.Equal(new byte[] { 5, 0, 8, 0 }, device.Parameter(HdlcParameters.Alarm, 0));
            Assert.Equal(new byte[] { 5, 0, 12, 30 }, device.Parameter(HdlcParameters.Alarm, 1));
            Assert.Equal(new byte[] { 5, 0, 0, 0 }, device.Parameter(HdlcParameters.Alarm, 7));
            Assert.True(clock.SendAlarms(false, new Alarms { DayOfWeek = 2, Duration = 5, Times = new List<string> { "08:00" } }));
            // Sending with enable false leaves slot 0 all zero.
            Assert.Equal(new byte[4], device.Parameter(HdlcParameters.Alarm, 0));

            var ranges = new List<TimeRangeString> { new TimeRangeString("07:30", "09:00"), new TimeRangeString("17:00", ""), new TimeRangeString("10:00", "11:00") { Enable = false } };
            Assert.True(clock.SendEnableReaderRanges(ranges));
            // The caller's list is padded in place to eight ranges.
            Assert.Equal(8, ranges.Count);
            // A slot holds the enable flag, then start and end hour and minute. The range without
            // an end is sent as zeros, while the disabled one keeps its times with flag 0.
            Assert.Equal(new byte[] { 1, 7, 30, 9, 0 }, device.Parameter(HdlcParameters.ReaderSchedule, 0));
            Assert.Equal(new byte[5], device.Parameter(HdlcParameters.ReaderSchedule, 1));
            Assert.Equal(new byte[] { 0, 10, 0, 11, 0 }, device.Parameter(HdlcParameters.ReaderSchedule, 2));
            Assert.True(clock.SendInOutRanges(new List<TimeRangeString> { new TimeRangeString("06:00", "12:00") }));
            Assert.Equal(new byte[] { 1, 6, 0, 12, 0 }, device.Parameter(HdlcParameters.Displacement, 0));
            // In/out ranges fill four slots, so slot 3 is empty here.
            Assert.Equal(new byte[5], device.Parameter(HdlcParameters.Displacement, 3));

            Assert.True(clock.OpenGate());
            Assert.Equal(1, device.GateOpenings);
            Assert.True(clock.RemoveClockAllManagers("1234"));
            // The value is sent as a four-byte int. Enabling picture activity adds 1, giving 1235,
            // and the card-number removal sends an eight-byte long.
            Assert.Equal(BitConverter.GetBytes(1234), device.Parameter(HdlcParameters.RemoveALLManagers));
            Assert.True(clock.TakePictureActivity("1234", true));
            Assert.Equal(BitConverter.GetBytes(1235), device.Parameter(HdlcParameters.TakePictuteActivity));
            Assert.True(clock.RemovePersonnelsCardNumber("1234", false, false));
            Assert.Equal(BitConverter.GetBytes(1234L), device.Parameter(HdlcParameters.RemoveAllPersonelCardNumber));
            Assert.True(clock.SetClockRelayActivity("99", true));
            // Enabling relay activity adds 1 to 99, giving 100.
            Assert.Equal(BitConverter.GetBytes(100), device.Parameter(HdlcParameters.RelayActivity));
            // On HDLC the Mifare key is refused, but the RS232 text clock below accepts it.
            Assert.Throws<HardwareException>(() => clock.WriteMiferKey(5, 1, "FF"));
        }

        // On an RS232 text clock: PC-check state and answer, alarms, ranges, gate, Mifare key, program
        // mode and reset; the HDLC-only commands refuse it.
        [Fact]
        public void TextClockPcCheckAlarmsAndActions()
        {
            var device = new ClockDevice(Framing.RS232);
            var clock = Open(device);
            Assert.True(clock.SetPCCheckState(true));
            Assert.True(clock.GetPCCheckState());
            Assert.True(clock.SetPCCheck(false, "x", "y"));
            // A false answer goes out as "D".
            Assert.Equal("D", device.PcCheckAnswers.Last());

            Assert.True(clock.SendAlarms(true, new Alarms { DayOfWeek = 3, Duration = 7, Times = new List<string> { "08:00" } }));
            // The time is written as HHMM, an unused slot as FFFF, and the duration as two digits.
            Assert.Equal(new[] { "0800", "FFFF", "*", "07" }, new[] { device.Written["AT31"], device.Written["AT38"], device.Written["AD3"], device.Written["AL"] });
            Assert.True(clock.SendEnableReaderRanges(new List<TimeRangeString> { new TimeRangeString("07:30", "09:00") }));
            // Ranges go as one text: the first as HHMMHHMM, then "-FFFFFFFF" for each unused one,
            // eight in all; in/out ranges make four.
            Assert.Equal("07300900" + string.Concat(Enumerable.Repeat("-FFFFFFFF", 7)), device.Written["AR"]);
            Assert.True(clock.SendInOutRanges(new List<TimeRangeString> { new TimeRangeString("06:00", "12:00") }));
            Assert.Equal("06001200" + string.Concat(Enumerable.Repeat("-FFFFFFFF", 3)), device.Written["AS"]);
            Assert.True(clock.OpenGate());
            Assert.True(clock.WriteMiferKey(5, 1, "FF"));
            Assert.Equal("05B0000000000FF", device.Written["ASKR"]);
            // A key that is not hex gives ArgumentException, and a day of week of 8 gives
            // Briraria_OutOfRangeException.
            Assert.Throws<ArgumentException>(() => clock.WriteMiferKey(5, 0, "XYZ"));
            Assert.Throws<Briraria_OutOfRangeException>(() => clock.SendAlarms(true, new Alarms { DayOfWeek = 8, Times = new List<string>() }));

            clock.GotoProgramMode();
            clock.Reset();
            Assert.Equal("Ver 2.80", clock.GetFirmwareVersion());
            // One gate opening, from OpenGate above; one reset; and program mode stays set.
            Assert.Equal(new object[] { true, 1, 1 }, new object[] { device.ProgramMode, device.Resets, device.GateOpenings });
            int count;
            // Firmware upload and pushed PC-check records are HDLC-only, so the text clock refuses
            // both with HardwareException.
            Assert.Throws<HardwareException>(() => clock.UpgradeDeviceByStream(Clock.UpdateType.STVision, new byte[10], 256, out count));
            Assert.Throws<HardwareException>(() => clock.GetPcCheckRecord());
        }
    }
}
