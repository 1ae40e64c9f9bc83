/*
 * Tests drive the Clock client against in-process ClockDevice objects, over TCP on the loopback
 * address or over a serial port that the device opens. ClockLinks holds the shared state. Open
 * builds a Connection, lets a factory build the Clock, connects it, and registers the clock and
 * its device so that Dispose can close them. Each test first sets up the device: its records,
 * parameters and frame handlers. It then calls Clock methods and checks both the return values and
 * state on the device, such as ReadPointer or Parameter. ReadAll drains records by enumerating the
 * Clock itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using Devices.Clock;
using TorleTor;
using TorleTor.Exceptions;
using Xunit;

namespace Tests
{
    /// <summary>Clocks opened on stand-in clocks (stubs/Devices/Clock) by the clock tests, and closed after each test.</summary>
    public abstract class ClockLinks : IDisposable
    {
        /// <summary>
        /// Filled by Open only after Connect has returned, so a clock whose Connect throws is never
        /// disconnected by Dispose.
        /// </summary>
        protected readonly List<Clock> _clocks = new List<Clock>();
        /// <summary>
        /// Gets one entry for each Open call, in the same order as _clocks.
        /// </summary>
        protected readonly List<Devices.StandIn> _devices = new List<Devices.StandIn>();

        /// <summary>
        /// Each test's links are closed after it (a serial port stays shared by name while it is open), before the
        /// stand-ins stop.
        /// </summary>
        public void Dispose()
        {
            _clocks.ForEach(clock => clock.Disconnect());
            _devices.ForEach(device => device.Dispose());
        }

        /// <summary>
        /// Chooses the Clock constructor from device.Framing. Hdlc uses the HDLC overload with
        /// addresses 1 and 1 and no encryption. RS232 and RS485 map to their ProtocolType and use
        /// device.Address, so an RS485 device with Address 3 gives a text clock at address 3.
        /// </summary>
        protected Clock Open(ClockDevice device, bool serial = false)
        {
            return Open(device, connection => device.Framing == Framing.Hdlc
                ? new Clock(connection, ProtocolType.Hdlc, 1, 1, EncryptionMode.None, ProtocolType.Hdlc)
                : new Clock(connection, device.Framing == Framing.RS232 ? ProtocolType.RS232 : ProtocolType.RS485, device.Address, ProtocolType.Hdlc), serial);
        }

        /// <summary>Opens the clock (of any kind) that create makes on a link to the device.</summary>
        protected T Open<T>(ClockDevice device, Func<Connection, T> create, bool serial = false) where T : Clock
        {
            // The arguments follow the factory's order. Serial takes port number, 9600 baud, no
            // parity, read 2000, write 1000 and wait 0. TCP takes IP, port, wait 0, read 2000 and
            // write 1000.
            Connection connection = serial
                ? ConnectionFactory.CreateSerialConnection(device.OpenSerial().PortNumber, 9600, Parity.None, 2000, 1000, 0)
                : ConnectionFactory.CreateTCPIPConnection("127.0.0.1", device.ListenTcp(), 0, 2000, 1000);
            // The factory gets an unopened connection; Connect below opens it through the clock.
            var clock = create(connection);
            clock.Connect();
            _clocks.Add(clock);
            _devices.Add(device);
            return clock;
        }

        /// <summary>
        /// Enumerating the clock yields records until it reports none left. Each one is cast to T,
        /// so a record of another type throws InvalidCastException.
        /// </summary>
        protected static List<T> ReadAll<T>(Clock clock) where T : TorleTor.Record
        {
            var records = new List<T>();
            foreach (var record in clock)
                records.Add((T)record);
            return records;
        }
    }

    /// <summary>The Clock (joined with NewClock) against the stand-in clock in stubs/Devices/Clock.</summary>
    public class ClockTests : ClockLinks
    {
        /// <summary>
        /// Base time that record times are offset from, by minutes, hours or days, so the expected
        /// times can be rebuilt in the asserts.
        /// </summary>
        private static readonly DateTime Start = new DateTime(2025, 1, 2, 8, 0, 0);

        // Identity, serial, time and the link test over HDLC.
        [Fact]
        public void IdentityAndTime()
        {
            var device = new ClockDevice { Model = "ST-PRO", Firmware = "Ver 2.91", SerialNumber = 4711 };
            var clock = Open(device);
            Assert.Equal("ST-PRO", clock.GetModel());
            Assert.Equal("Ver 2.91", clock.GetFirmwareVersion());
            // The integer serial number set on the device comes back as a string.
            Assert.Equal("4711", clock.GetSerial());
            var time = new DateTime(2025, 3, 4, 5, 6, 7);
            clock.SetDateTime(time);
            // The window allows up to five seconds to pass between the set and the read.
            Assert.InRange(clock.GetDateTime(), time, time.AddSeconds(5));
            Assert.True(clock.TestConnection(false, false));
        }

        // An ST_Elite clock answers only after the Stz login; the password changes only with the old one.
        [Fact]
        public void StzLoginLogoutAndPassword()
        {
            var device = new ClockDevice { Model = "ST_Elite", StzPassword = 4321 };
            var clock = Open(device);
            // After SetStz, any call made before a successful StzLogin throws DeviceLoginExeption,
            // as the next line shows.
            clock.SetStz();
            Assert.Throws<DeviceLoginExeption>(() => clock.GetDateTime());
            Assert.False(clock.StzLogin("1111"));
            // A non-numeric password returns false just like a wrong number, rather than throwing.
            Assert.False(clock.StzLogin("not a number"));
            Assert.True(clock.StzLogin("4321"));
            clock.GetDateTime();
            // A wrong old password leaves the password as it was, so 4321 is still accepted on the
            // next line.
            Assert.False(clock.SetStzPassword(1111, 5555));
            Assert.True(clock.SetStzPassword(4321, 5555));
            Assert.True(clock.StzLogOut());
            Assert.Throws<DeviceLoginExeption>(() => clock.GetDateTime());
            Assert.True(clock.StzLogin("5555"));
            // The device holds no records, so a five-record dump from address 0 comes back empty.
            Assert.Empty(clock.Dump(0, 5, out List<string> bad));
        }

        // Over a serial line, text protocol: baud rate, identity and time (the date reply comes framed).
        [Fact]
        public void TextClockOverSerialLine()
        {
            var device = new ClockDevice(Framing.RS232) { Model = "ST-TEXT", SerialNumber = 12345678 };
            var clock = Open(device, serial: true);
            // The baud rate found matches the 9600 that Open uses for serial links.
            Assert.Equal(9600, clock.FindBaudRate());
            Assert.Equal("ST-TEXT", clock.GetModel());
            // No firmware is set on this device, so "Ver 2.80" is the device's own default for
            // this model.
            Assert.Equal("Ver 2.80", clock.GetFirmwareVersion());
            Assert.Equal("12345678", clock.GetSerial());
            var time = new DateTime(2024, 12, 30, 23, 58, 0);
            clock.SetDateTime(time);
            // The window is one minute wide.
            Assert.InRange(clock.GetDateTime(), time, time.AddMinutes(1));
            Assert.Equal(DateType.Christian, clock.DateType);
            Assert.True(clock.TestConnection(false, false));
        }

        // Records one at a time in batches, each with its photo; ID 0x5901 must not lose bytes to the
        // model-prefix stripper.
        [Fact]
        public void RecordsOneAtATimeWithPhotos()
        {
            var device = new ClockDevice();
            // A 1300-byte photo whose bytes follow the pattern i*3, wrapping at 256, so a shifted
            // or truncated copy fails the equality check.
            var photo = Enumerable.Range(0, 1300).Select(i => (byte)(i * 3)).ToArray();
            device.AddRecord(0x5901, Start, IOType.Enter, 5, photo);
            for (var i = 1; i < 6; i++)
                device.AddRecord(1000 + i, Start.AddMinutes(i), i % 2 == 0 ? IOType.Enter : IOType.Exit, 2, i == 5 ? new byte[] { 9, 8, 7 } : null);
            var clock = Open(device);
            // With All, enumeration also fetches each record's photo into ImageData.
            clock.GetRecordIoImagesState = ClockGetIoImagesState.All;

            var records = ReadAll<ClockRecord>(clock);
            Assert.Equal(new long[] { 0x5901, 1001, 1002, 1003, 1004, 1005 }, records.Select(r => r.ID));
            Assert.Equal(Enumerable.Range(0, 6).Select(i => Start.AddMinutes(i)), records.Select(r => r.DateTime));
            // RecType2 follows the IOType given above: the Enter records show "03" and the Exit
            // records "02".
            Assert.Equal(new[] { "03", "02", "03", "02", "03", "02" }, records.Select(r => r.RecType2));
            // The device value 5 yields FingerPrint and Camera on record 0x5901, and the value 2
            // yields Card on record 1001.
            Assert.True(records[0].FingerPrint && records[0].Camera && records[1].Card);
            Assert.Equal(photo, records[0].ImageData.ToArray());
            Assert.Empty(records[1].ImageData.ToArray());
            Assert.Equal(new byte[] { 9, 8, 7 }, records[5].ImageData.ToArray());
            Assert.True(clock.IsEmpty());
            // After full enumeration the device's read pointer has advanced once for each of the
            // six records.
            Assert.Equal(6, device.ReadPointer);

            var image = new MemoryStream();
            // Fetches the photo of record 0 again by index, separately from enumeration.
            Assert.True(clock.GetRecordImage(0, image));
            Assert.Equal(photo, image.ToArray());

            // A photo block that fails its checksum is asked for again: the image holds the retry's bytes only.
            var tries = 0;
            // Replaces the device's reply to frame 0x30 with a 512-byte block sent as two 256-byte
            // frames. Byte 2 holds the length 3, bytes 4 to 6 hold the data, and byte 7 holds the
            // sum 3+9+8+7=27. The first call sends 28.
            device.OnFrames(0x30, data =>
            {
                var block = new byte[512];
                block[2] = 3;
                new byte[] { 9, 8, 7 }.CopyTo(block, 4);
                block[7] = (byte)(3 + 9 + 8 + 7 + (tries++ == 0 ? 1 : 0));
                return new[] { block.Take(256).ToArray(), block.Skip(256).ToArray() };
            });
            // image still holds the record-0 photo from above, so this equality also shows that
            // the call replaces the stream's contents instead of appending to them.
            Assert.True(clock.GetRecordImage(5, image));
            Assert.Equal(new byte[] { 9, 8, 7 }, image.ToArray());

            // A block that fails its checksum on every try gives no image.
            device.OnFrames(0x30, data =>
            {
                var block = new byte[512];
                // In the same layout, length 1 with data byte 5 puts the check in byte 5. That
                // byte stays 0 and never equals 1+5=6.
                block[2] = 1;
                block[4] = 5;
                return new[] { block.Take(256).ToArray(), block.Skip(256).ToArray() };
            });
            Assert.False(clock.GetRecordImage(5, new MemoryStream()));

            // ST_SHINE photos come by command 50 in numbered packets; a bad reply is asked for again, the rest still count.
            var shine = new ClockDevice { Model = "ST_SHINE" };
            var bad = true;
            // A request with data[1] equal to 83 gets a header reply echoing data[2..4]. Any other
            // request gets data[1..7] echoed, followed by ten copies of data[5]. The assignment
            // inside !(bad = false) clears bad and evaluates true, so only the first request with
            // data[5] equal to 1 gets the one-byte bad reply.
            shine.On(50, data => data[1] == 83 ? new byte[] { 83, data[2], data[3], data[4], 184, 3, 0, 0 }
                : data[5] == 1 && bad && !(bad = false) ? new byte[] { 1 }
                : data.Skip(1).Take(7).Concat(Enumerable.Repeat(data[5], 10)).ToArray());
            image = new MemoryStream();
            Assert.True(Open(shine).GetRecordImage(0, image));
            // Thirty bytes in three packets of ten, packet n carrying the value n. Packet 1
            // appears once even though it was asked for twice.
            Assert.Equal(Enumerable.Range(0, 30).Select(i => (byte)(i / 10)), image.ToArray());
        }

        // Over a serial line (HDLC): the record reads log the link without casting it to TCP.
        [Fact]
        public void RecordsOverSerialLine()
        {
            var device = new ClockDevice();
            device.AddRecord(2001, Start, IOType.Enter);
            // The second record is nine hours after the first, so the two times differ in the hour
            // field.
            device.AddRecord(2002, Start.AddHours(9), IOType.Exit);
            var clock = Open(device, serial: true);
            Assert.Equal(new long[] { 2001, 2002 }, ReadAll<ClockRecord>(clock).Select(r => r.ID));
        }

        // Text protocol on an RS485 bus: records with their in/out type, mission and leave.
        [Fact]
        public void TextRecordsOverRs485()
        {
            var device = new ClockDevice(Framing.RS485) { Address = 3 };
            // On the text protocol the value 16 yields IsLeaveOfAbsence and 8 yields IsMission, as
            // the assert on records below shows.
            device.AddRecord(777, new DateTime(2025, 5, 6, 7, 8, 0), IOType.Exit, 16);
            device.AddRecord(778, new DateTime(2025, 5, 6, 17, 9, 0), IOType.Enter, 8);
            var clock = Open(device);
            var records = ReadAll<ClockRecord>(clock);
            Assert.Equal(new long[] { 777, 778 }, records.Select(r => r.ID));
            Assert.Equal(new[] { new DateTime(2025, 5, 6, 7, 8, 0), new DateTime(2025, 5, 6, 17, 9, 0) }, records.Select(r => r.DateTime));
            Assert.Equal(new[] { IOType.Exit, IOType.Enter }, records.Select(r => r.IOType).ToArray());
            Assert.True(records[0].IsLeaveOfAbsence && records[1].IsMission);
            // Reading both records moved the clock's read pointer to 2.
            Assert.Equal(2, clock.GetReadPointer());
        }

        // Dumps by address and by date range, and the pointers, over HDLC and the text protocol.
        [Fact]
        public void DumpAndPointers()
        {
            var device = new ClockDevice();
            var textDevice = new ClockDevice(Framing.RS232);
            for (var i = 0; i < 10; i++)
            {
                device.AddRecord(100 + i, Start.AddDays(i), IOType.Enter);
                textDevice.AddRecord(100 + i, Start.AddDays(i), IOType.Enter);
            }
            var clock = Open(device);
            // Five records from address 2 are addresses 2 to 6, which hold IDs 102 to 106.
            Assert.Equal(new long[] { 102, 103, 104, 105, 106 }, clock.Dump(2, 5, out List<string> bad).Select(r => r.ID));
            Assert.Empty(bad);
            // Only addresses 8 and 9 exist, yet this overload still returns true with the two
            // records it found.
            Assert.True(clock.Dump(8, 5, out List<ClockRecord> records, out bad));
            Assert.Equal(new long[] { 108, 109 }, records.Select(r => r.ID));
            var range = clock.Dump(100, Start.AddDays(3), Start.AddDays(6), out bad);
            // The range is inclusive at both ends, giving days 3 to 6. The IDs are sorted before
            // comparing, so the order of the scan is not part of the check.
            Assert.Equal(new long[] { 103, 104, 105, 106 }, range.Select(r => r.ID).OrderBy(id => id));
            // The write pointer equals the number of records written, 10.
            Assert.Equal(10, clock.GetWritePointer());
            Assert.True(clock.SetReadPointer(7));
            Assert.Equal(7, clock.GetReadPointer());
            // GetRecord reads at the read pointer just set, address 7, which holds 107.
            Assert.Equal(107, ((ClockRecord)clock.GetRecord()).ID);
            // Over HDLC the user read pointer is not available and throws HardwareException.
            Assert.Throws<HardwareException>(() => clock.GetUserReadPointer());

            var textClock = Open(textDevice);
            Assert.Equal(new long[] { 104, 105, 106 }, textClock.Dump(4, 3, out bad).Select(r => r.ID));
            // The text dump of three records from address 4 leaves the user read pointer at 4+3=7.
            Assert.Equal(7, textClock.GetUserReadPointer());
            Assert.True(textClock.SetReadPointer(9));
            Assert.Equal(9, textClock.GetReadPointer());
            // With the read pointer at 9, enumeration yields only the last record.
            Assert.Equal(new long[] { 109 }, ReadAll<ClockRecord>(textClock).Select(r => r.ID));

            // A range at the top of memory: the scan wraps and reads no address twice, address 0 included.
            for (var i = 10; i < 19; i++)
            {
                // Nine more records fill addresses 10 to 18, so nineteen are stored.
                device.AddRecord(100 + i, Start.AddDays(i), IOType.Enter);
                textDevice.AddRecord(100 + i, Start.AddDays(i), IOType.Enter);
            }
            range = clock.Dump(100, Start.AddDays(16), Start.AddDays(18), out bad);
            Assert.Equal(new long[] { 116, 117, 118 }, range.Select(r => r.ID).OrderBy(id => id));
            range = textClock.Dump(19, Start.AddDays(-1), Start.AddDays(2), out bad);
            // Days -1 to 2 match only addresses 0, 1 and 2, and each comes back once.
            Assert.Equal(new long[] { 100, 101, 102 }, range.Select(r => r.ID).OrderBy(id => id));

            // A cancel from the caller's form during the first block (addresses 1-18) ends the dump: address 0 is not read.
            using (var timer = new System.Windows.Forms.Timer { Interval = 1 })
            {
                // A Windows Forms timer raises Tick through the message loop of the thread that
                // started it. The cancel therefore runs during Dump only if messages are processed
                // while it works. The timer is stopped first so the cancel is sent once.
                timer.Tick += (sender, e) => { timer.Stop(); textClock.CancelOperation(); };
                timer.Start();
                range = textClock.Dump(19, Start.AddDays(-1), Start.AddDays(30), out bad);
            }
            // Only the record at address 0, ID 100, is checked; records read before the cancel may
            // still be in range.
            Assert.DoesNotContain(100L, range.Select(r => r.ID));
        }

        // Settings written and read back over HDLC, raw data commands, and the text protocol's settings.
        [Fact]
        public void Settings()
        {
            var device = new ClockDevice();
            var textDevice = new ClockDevice(Framing.RS232);
            var clock = Open(device);
            Assert.True(clock.SetDayLightSaving(true));
            Assert.True(clock.GetDayLightSaving());
            Assert.True(clock.SetNetworkPort(5005));
            Assert.Equal(5005, clock.GetNetworkPort());
            Assert.True(clock.SetIpAddress("172.16.140.150"));
            Assert.Equal("172.16.140.150", clock.GetIpAddress());
            Assert.True(clock.SetSubnet("255.255.128.0"));
            Assert.Equal("255.255.128.0", clock.GetSubnet());
            Assert.True(clock.SetTouchKeys("3"));
            Assert.Equal(3, clock.GetTouchKeys());
            Assert.True(clock.SetBaudRate(19200));
            Assert.Equal(19200, clock.GetBaudRate());
            Assert.True(clock.SetCalendarType(DateType.Solar));
            Assert.Equal(DateType.Solar, clock.GetCalendarType());
            Assert.True(clock.SetClockParameter(HdlcParameters.CardType, 1));
            Assert.Equal((CardType)1, clock.GetCardType());
            Assert.True(clock.SetClockParameter(HdlcParameters.SoundMessage, (int)SoundMessagesType.Weak));
            Assert.Equal(SoundMessagesType.Weak, clock.GetSoundMessagesType());
            // Stores 30 under the BatteryOffInterval item of PowerManagement_R directly on the
            // device, so the getter is tested without a setter.
            device.SetParameter(HdlcParameters.PowerManagement_R, new byte[] { 30 }, (int)PowerManagementItems.BatteryOffInterval);
            Assert.Equal(30, clock.GetPowerManagementItems(PowerManagementItems.BatteryOffInterval));
            Assert.Equal(NetworkType.CABLED, clock.GetNetworkType());
            Assert.True(clock.SetDeviceSerial(987654321));
            // The device stores the serial as bytes that BitConverter.ToInt64 reads back as
            // 987654321.
            Assert.Equal(987654321, BitConverter.ToInt64(device.Parameter(HdlcParameters.DeviceSerialNumber), 0));
            Assert.True(clock.SetDeviceReset("1234"));
            // The reset code is passed as the string "1234" and stored as the integer 1234.
            Assert.Equal(1234, BitConverter.ToInt32(device.Parameter(HdlcParameters.ClockReset), 0));
            Assert.Equal("IO:AUTO", clock.GetIOModeSetting());
            Assert.True(clock.SetDeviceAbility(false));
            // Passing false to SetDeviceAbility makes IsDeviceDisable report true.
            Assert.True(clock.IsDeviceDisable());
            // A raw command made of 0x50, the Speaker parameter and 1 returns Success and turns
            // the speaker on, as GetSpeakerState then shows.
            Assert.Equal(HdlcResults.Success, clock.SendDataCommand(new byte[] { 0x50, (byte)HdlcParameters.Speaker, 1 }));
            Assert.True(clock.GetSpeakerState());
            // An unknown command byte returns Error instead of throwing.
            Assert.Equal(HdlcResults.Error, clock.SendDataCommand(new byte[] { 0x99 }));
            device.SetParameter(HdlcParameters.Backlight, new byte[] { 7 });
            // With 7 stored as the backlight value on the device, GetBacklightState throws
            // HardwareException.
            Assert.Throws<HardwareException>(() => clock.GetBacklightState());

            var textClock = Open(textDevice);
            // A fresh text device starts with daylight saving off.
            Assert.False(textClock.GetDayLightSaving());
            Assert.True(textClock.SetDayLightSaving(true));
            Assert.True(textClock.GetDayLightSaving());
            Assert.True(textClock.SetCalendarType(DateType.Solar));
            Assert.Equal(DateType.Solar, textClock.GetCalendarType());
            // Touch keys are available only over HDLC; the text clock throws HardwareException.
            Assert.Throws<HardwareException>(() => textClock.GetTouchKeys());
        }

        // The public message and a user's message.
        [Fact]
        public void Messages()
        {
            var device = new ClockDevice();
            var textDevice = new ClockDevice(Framing.RS232);
            var clock = Open(device);
            Assert.True(clock.SetPublicMessage("Welcome"));
            Assert.Equal("Welcome", clock.GetPublicMessage());
            Assert.True(clock.SetUserMessage(1001, "See HR"));
            Assert.Equal("See HR", device.UserMessages[1001]);
            // A message of 100 characters is refused with InvalidDataException.
            Assert.Throws<InvalidDataException>(() => clock.SetPublicMessage(new string('x', 100)));
            // User messages are available only over HDLC; the text clock throws HardwareException.
            Assert.Throws<HardwareException>(() => Open(textDevice).SetUserMessage(1, "x"));
        }

        // The record layouts: the century and calendar of text records, the R2 layout, damaged frames and fields; R2 and
        // damaged 14-byte HDLC records.
        [Fact]
        public void RecordLayouts()
        {
            var clockTime = new DateTime(2025, 1, 10);
            // With the clock's time in 2025, the two-digit year 99 resolves to 1999, giving 23:00
            // on 31 December.
            Assert.Equal(new DateTime(1999, 12, 31, 23, 0, 0), ClockRecord.Parse("A000001X230012316990000000", clockTime, DateType.Christian).DateTime);
            // The same layout read as Solar gives Persian 1403/10/15 at 09:30, converted to a
            // DateTime.
            Assert.Equal(new PersianCalendar().ToDateTime(1403, 10, 15, 9, 30, 0, 0), ClockRecord.Parse("A000001X093010151030000000", clockTime, DateType.Solar).DateTime);
            // The final true selects the R2 layout.
            var r2 = ClockRecord.Parse("000000004225010508150001X", clockTime, DateType.Christian, true);
            Assert.Equal(new object[] { 42L, new DateTime(2025, 1, 5, 8, 15, 0), IOType.Enter }, new object[] { r2.ID, r2.DateTime, r2.IOType });

            var text = "A00000123X081501051250000103";
            // The check character is '0' plus the sum of the body's characters mod 64. The frame
            // below adds 1 to it, so the frame is rejected.
            var check = (char)('0' + text.Sum(c => c) % 64);
            Assert.Throws<InvalidRecordException>(() => ClockRecord.Parse("\u000101" + text + (char)(check + 1) + "\r", clockTime, DateType.Christian));
            Assert.Throws<InvalidRecordException>(() => ClockRecord.Parse("A00000123\r", clockTime, DateType.Christian));
            Assert.Throws<InvalidRecordException>(() => ClockRecord.Parse("", clockTime, DateType.Christian));
            // The field 0105 becomes 1305, month 13: the frame is well formed but a field is not,
            // which gives the other exception type.
            Assert.Throws<InvalidDataInRecordException>(() => ClockRecord.Parse("A00000123X081513051250000103", clockTime, DateType.Christian));

            // Bytes 0 to 4 hold ID 0x3039 = 12345, and 0xE9 0x07 is 0x07E9 = 2025. Month, day,
            // hour, minute and second follow, then IOType at byte 12 and 0x0C at byte 13.
            var hdlc = new byte[] { 0x39, 0x30, 0, 0, 0, 0xE9, 0x07, 2, 3, 4, 5, 6, (byte)IOType.Exit, 0x0C };
            // The true flag with model "ST-PRO R2" gives ClockRecordVersion.Ver2.
            Assert.True(ClockRecord.TryParseHdlc(hdlc, out var record, true, "ST-PRO R2"));
            Assert.Equal(new object[] { 12345L, new DateTime(2025, 2, 3, 4, 5, 6), IOType.Exit, true, true, false, ClockRecordVersion.Ver2 },
                         new object[] { record.ID, record.DateTime, record.IOType, record.Camera, record.IsMission, record.Card, record.RecordVersion });
            Assert.False(ClockRecord.TryParseHdlc(Enumerable.Repeat((byte)0xFF, 14).ToArray(), out record, false, "ST-PRO"));
            hdlc[12] = 9;
            // 9 at byte 12 is not accepted as an in/out type.
            Assert.False(ClockRecord.TryParseHdlc(hdlc, out record, false, "ST-PRO"));
            hdlc[12] = 0;
            hdlc[7] = 13;
            // Byte 12 is restored, and month 13 at byte 7 makes the parse fail.
            Assert.False(ClockRecord.TryParseHdlc(hdlc, out record, false, "ST-PRO"));
        }
    }
}
