/*
 * Runs the AccessControl and AccessControlR2 classes over real TCP or serial connections to
 * in-process device objects, then checks both the values returned and the state the device object
 * kept (Passwords, Status, Parameters, SessionRequests). Each test gets its link from Tcp or
 * Serial, and both go through Keep, so Dispose finds every link and device the test made. Dispose
 * disconnects all links before it disposes any device, and xUnit calls it even when an assertion
 * throws. The AccessControl tests pass an address that must match the device's, while the R2 tests
 * open a session in the constructor and then page through events, users, zones and tables.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using Devices;
using Devices.AccessControl;
using Devices.AccessControlR2;
using FP_CLOCKLib;
using TorleTor;
using Xunit;

namespace Tests
{
    /// <summary>The RS485 access controller and the R2 access controller (HDLC) against their stand-ins.</summary>
    public class AccessControlTests : IDisposable
    {
        /// <summary>
        /// Every connection the test opened, in creation order; Dispose disconnects them all before
        /// the devices in _devices are disposed.
        /// </summary>
        private readonly List<Connection> _connections = new List<Connection>();
        private readonly List<StandIn> _devices = new List<StandIn>();

        /// <summary>Closes the links and then the stand-ins of the test, even a failed one.</summary>
        public void Dispose()
        {
            // Links go down first, so each connection is closed while the device it talks to still
            // exists.
            foreach (var connection in _connections)
                connection.Disconnect();
            foreach (var device in _devices)
                device.Dispose();
        }

        /// <summary>
        /// The device picks a loopback port through ListenTcp, and the connection is made to that
        /// port.
        /// </summary>
        private Connection Tcp(StandIn device)
        {
            return Keep(device, ConnectionFactory.CreateTCPIPConnection("127.0.0.1", device.ListenTcp(), 0, 2000, 2000, 200));
        }

        private Connection Serial(StandIn device)
        {
            // The device opens the serial port, and the connection uses its PortNumber at 9600
            // baud without parity.
            var connection = Keep(device, ConnectionFactory.CreateSerialConnection(device.OpenSerial().PortNumber, 9600, Parity.None, 2000, 2000, 0));
            connection.ReadInCompleteTimeOut = 200;
            return connection;
        }

        /// <summary>
        /// Records the device and then its connection before returning, so a test that fails right
        /// after connecting still has both cleaned up in Dispose.
        /// </summary>
        private Connection Keep(StandIn device, Connection connection)
        {
            _devices.Add(device);
            _connections.Add(connection);
            return connection;
        }

        /// <summary>
        /// Gives a DateTime that carries only a time of day, on DateTime.MinValue's date: At(13, 0)
        /// is 1 January 0001 at 13:00. Only TimeOfDay is compared later, so the date part never
        /// matters.
        /// </summary>
        private static DateTime At(int hour, int minute)
        {
            return DateTime.MinValue.AddHours(hour).AddMinutes(minute);
        }

        // Over a serial line: a key with its window written and read back, one by ID alone (a refused one throws), passwords
        // (an unknown key refused), a deleted slot read back empty, all keys deleted.
        [Fact]
        public void AccessControlKeys()
        {
            // The device and the AccessControl both use address 12; AccessControlSetupAndRecords
            // shows that once the addresses differ, the controller's answers are rejected with
            // InvalidateResult.
            var device = new AccessControlDevice { Address = 12 };
            var control = new AccessControl(Serial(device), 12);
            // The key allows ID 4321 from 3/5 to 11/20, between 8:30 and 17:00, Sunday to Tuesday,
            // as the read-back below confirms. WriteKey returns the slot it used.
            var slot = control.WriteKey(new AccessControlKey(4321, 3, 5, 11, 20, 8, 30, 17, 0, DayOfWeekPersian.Sunday, DayOfWeekPersian.Tuesday));
            // A key by ID alone takes the next slot, 1. After the first key's slot is deleted
            // further down, WriteKey(777) gets slot 0, so freed slots are taken again.
            Assert.Equal(1, control.WriteKey(555));
            // The device refuses this nine-digit ID, and the refusal surfaces as UnknownError; the
            // password keys below are eight digits wide.
            Assert.Throws<UnknownError>(() => control.WriteKey(123456789));
            var key = control.ReadKey(slot);
            // The key holds month and day only, so its dates come back in the current year, and
            // its times come back on 1 January of that year.
            var year = DateTime.Now.Year;
            Assert.Equal(new object[] { 4321, new DateTime(year, 3, 5), new DateTime(year, 11, 20), new DateTime(year, 1, 1, 8, 30, 0), new DateTime(year, 1, 1, 17, 0, 0), DayOfWeekPersian.Sunday, DayOfWeekPersian.Tuesday },
                         new object[] { key.ID, key.DateRange.Start, key.DateRange.End, key.TimeRange.Start, key.TimeRange.End, key.DayOfWeekRange.Start, key.DayOfWeekRange.End });

            // The device pads a password to four characters with '?', so 42 is stored as "42??"
            // and -1 clears it to "????". Keys are IDs zero-padded to eight digits.
            control.ChangePassword(4321, 42);
            control.ChangePassword(555, -1);
            Assert.Equal("42??", device.Passwords["00004321"]);
            Assert.Equal("????", device.Passwords["00000555"]);
            // No key has ID 999, so the change is refused just as a bad ID is.
            Assert.Throws<UnknownError>(() => control.ChangePassword(999, 1));

            control.DeleteKey(slot);
            Assert.Equal(0, control.ReadKey(slot).ID);
            Assert.Equal(0, control.WriteKey(777));
            // DeleteAllKeys also removes 555, so a password change for it now fails like the one
            // for 999.
            control.DeleteAllKeys();
            Assert.Throws<UnknownError>(() => control.ChangePassword(555, 1));
        }

        // Status bits and clock; records one at a time (a damaged second record of a reply marked on itself), the rest
        // through StartDumping and NewRecordRecieved; after SetAddress only the new address answers.
        [Fact]
        public void AccessControlSetupAndRecords()
        {
            // No address is set on the device, and the controller is built with address 1, which
            // the test expects the device to answer.
            var device = new AccessControlDevice();
            var connection = Tcp(device);
            var control = new AccessControl(connection, 1);
            control.SetStatus(true, false, true);
            var status = control.GetStatus();
            // SetStatus's three flags come back in the same order, as HasRelayBoard, HasDoorSensor
            // and HasAcknowledge.
            Assert.Equal(new[] { true, false, true }, new[] { status.HasRelayBoard, status.HasDoorSensor, status.HasAcknowledge });
            var time = new DateTime(DateTime.Now.Year, 2, 14, 9, 45, 0);
            control.SetDateTime(time);
            // The device clock keeps running after it is set, so the time read back may be up to a
            // minute later, and never earlier.
            Assert.InRange(control.GetDateTime() - time, TimeSpan.Zero, TimeSpan.FromMinutes(1));

            Assert.True(control.IsEmpty());
            var first = new DateTime(DateTime.Now.Year, 1, 2, 7, 30, 15);
            device.AddRecord(11, first);
            // A raw record text that is queued second; the controller hands it back with BadRecord
            // holding that text instead of an ID and time.
            device.AddRecord("000000121332073015x");
            for (var id = 13; id <= 15; id++)
                device.AddRecord(id, first.AddHours(id));
            Assert.False(control.IsEmpty());
            // GetRecord does not advance. NextRecord does, so each record is read once before the
            // next call moves on; BadRecord is null for a good record.
            var record = (AccessControlRecord)control.GetRecord();
            Assert.Equal(new object[] { 11L, first, null }, new object[] { record.ID, record.DateTime, record.BadRecord });
            control.NextRecord();
            Assert.Equal("000000121332073015x", ((AccessControlRecord)control.GetRecord()).BadRecord);
            // After two NextRecord calls, records 13 to 15 are left for dumping.
            control.NextRecord();

            var dumped = new List<Tuple<long, DateTime, int>>();
            // The handler gets each record with the count still left, so IDs 13, 14, 15 arrive
            // with 2, 1, 0.
            control.NewRecordRecieved += (sender, r, left) => dumped.Add(Tuple.Create(r.ID, r.DateTime, left));
            // StartDumping returns true when it delivered records; once memory is empty it returns
            // false.
            Assert.True(control.StartDumping());
            Assert.Equal(new[] { 13, 14, 15 }.Select((id, i) => Tuple.Create((long)id, first.AddHours(id), 2 - i)), dumped);
            // After the dump, the test expects the bit of value 4 to be set in the device's
            // Status.
            Assert.Equal(4, device.Status & 4);
            Assert.False(control.StartDumping());

            // The controller now answers only at 7. The old object at 1 gets InvalidateResult,
            // while a new AccessControl at 7 on the same connection works and reports 0 records,
            // since all were read.
            control.SetAddress(7);
            Assert.Throws<InvalidateResult>(() => control.GetStatus());
            Assert.Equal(0, new AccessControl(connection, 7).GetStatus().RecordCount);
        }

        // Over a serial line: the constructor opens the session; clock, model, firmware; events one at a time across
        // pages; Dump from an address (no more than asked, a damaged event kept apart, the end of memory ends it); memory
        // status; erase.
        [Fact]
        public void AccessControlR2ClockInfoAndEvents()
        {
            var device = new AccessControlR2Device();
            var control = new AccessControlR2(Serial(device));
            // The constructor alone has sent one session request, before any other call.
            Assert.Equal(1, device.SessionRequests);
            var time = new DateTime(2025, 6, 1, 12, 0, 5);
            control.SetDateTime(time);
            Assert.InRange(control.GetDateTime() - time, TimeSpan.Zero, TimeSpan.FromMinutes(1));
            Assert.Equal("AC-R2", control.GetModel());
            Assert.Equal("VER 2.10", control.GetFirmwareVersion());

            Assert.True(control.IsEmpty());
            // Six events with consecutive IDs and minutes, enough for the reading loop to cross a
            // page.
            for (var i = 0; i < 6; i++)
                device.AddEvent(0x1234567800 + i, time.AddMinutes(i));
            var read = new List<TorleTor.Record>();
            // Each NextRecord moves the read pointer; after six events it stands at 6, as the
            // memory status further down shows.
            while (!control.IsEmpty())
            {
                read.Add(control.GetRecord());
                control.NextRecord();
            }
            Assert.Equal(Enumerable.Range(0, 6).Select(i => Tuple.Create(0x1234567800L + i, time.AddMinutes(i))), read.Select(r => Tuple.Create(r.ID, r.DateTime)));

            // A seventh event of sixteen 0xFF bytes, which the controller cannot read as an event.
            device.AddEvent(Enumerable.Repeat((byte)0xFF, 16).ToArray());
            List<byte[]> bad;
            // Dump(address, count) reads that many events from that address: 2, 3, 4, shown as
            // offsets from the base ID.
            Assert.Equal(new[] { 2L, 3, 4 }, control.Dump(2, 3, out bad).Select(r => r.ID - 0x1234567800));
            Assert.Empty(bad);
            // Asking for ten from address 4 gives 4 and 5. The 0xFF event at 6 goes into bad, and
            // the end of memory at 7 stops the dump short of ten.
            Assert.Equal(new[] { 4L, 5 }, control.Dump(4, 10, out bad).Select(r => r.ID - 0x1234567800));
            Assert.Single(bad);
            int capacity, used, readPointer, writePointer;
            control.GetEventsMemoryStatus(out capacity, out used, out readPointer, out writePointer);
            // Dump leaves the read pointer at 6 while used and the write pointer are 7. Event 6 is
            // the damaged one, so GetRecord throws InvalidRecordException.
            Assert.Equal(new[] { AccessControlR2Device.EventCapacity, 7, 6, 7 }, new[] { capacity, used, readPointer, writePointer });
            Assert.Throws<InvalidRecordException>(() => control.GetRecord());

            Assert.True(control.DeleteAllEvents());
            control.GetEventsMemoryStatus(out capacity, out used, out readPointer, out writePointer);
            Assert.Equal(0, used);
        }

        // Users created and read back by code and by index, listed over two pages, deleted both ways (a missing user
        // gives null, deleting it again is refused), memory status, all deleted.
        [Fact]
        public void AccessControlR2Users()
        {
            var device = new AccessControlR2Device();
            var control = new AccessControlR2(Tcp(device));
            var from = new DateTime(2025, 1, 1, 8, 0, 0);
            var until = new DateTime(2026, 12, 31, 18, 30, 0);
            // Creation order gives the six users indexes 0 to 5, with password 1000 + i and
            // TimeZoneId i.
            for (var i = 0; i < 6; i++)
                Assert.True(control.CreateUser(new AccessControlUser { Code = 0x1234567890 + i, Password = 1000 + i, ValidFrom = from, ValidUntil = until, TimeZoneId = i }));
            var user = control.GetUserDataByCode(0x1234567892);
            Assert.Equal(new object[] { 0x1234567892L, 1002, from, until, 2 }, new object[] { user.Code, user.Password, user.ValidFrom, user.ValidUntil, user.TimeZoneId });
            Assert.Equal(0x1234567893, control.GetUserDataByIndex(3).Code);
            // The list spans two pages and keeps creation order, with each index as a short.
            Assert.Equal(Enumerable.Range(0, 6).Select(i => Tuple.Create((short)i, 0x1234567890L + i)), control.GetUsersList().Select(u => Tuple.Create(u.Index, u.Code)));
            int capacity, used;
            control.GetUsersMemoryStatus(out capacity, out used);
            Assert.Equal(new[] { AccessControlR2Device.UserCapacity, 6 }, new[] { capacity, used });

            // Deleting index 0 by code and index 3 by index leaves indexes 1, 2, 4, 5; the other
            // users keep their indexes.
            Assert.True(control.DeleteUserByCode(0x1234567890));
            Assert.True(control.DeleteUserByIndex(3));
            Assert.Null(control.GetUserDataByCode(0x1234567890));
            Assert.Null(control.GetUserDataByIndex(3));
            // Reading an empty index gives null, but deleting it again is refused with
            // HardwareException.
            Assert.Throws<HardwareException>(() => control.DeleteUserByIndex(3));
            Assert.Equal(new short[] { 1, 2, 4, 5 }, control.GetUsersList().Select(u => u.Index));

            Assert.True(control.DeleteAllUsers());
            control.GetUsersMemoryStatus(out capacity, out used);
            Assert.Equal(0, used);
            Assert.Empty(control.GetUsersList());
        }

        // A time zone and a holiday table created and read back section by section and day by day, lists over two
        // pages without repeats, memory status, deleted one by one (then missing) and all.
        [Fact]
        public void AccessControlR2TimeZonesAndHolidayTables()
        {
            var device = new AccessControlR2Device();
            var control = new AccessControlR2(Tcp(device));
            // Only two sections are set, and every other section keeps its default. The compare
            // loop below covers every day type and section, so those defaults must read back
            // unchanged too.
            var zone = new AccessControlTimeZone { Index = 3, HolidayTableIndex = 2 };
            zone[AccessControlDayType.Monday][AccessControlDaySection.Second] = new TimeRange { Start = At(13, 0), End = At(17, 45) };
            zone[AccessControlDayType.Holiday3][AccessControlDaySection.Fourth] = new TimeRange { Start = At(22, 15), End = At(23, 59) };
            Assert.True(control.CreateTimeZone(zone));
            // Nine more zones, 10 to 18, bring the count to ten, enough for the list to span two
            // pages; their results are not checked.
            for (byte index = 10; index < 19; index++)
                control.CreateTimeZone(new AccessControlTimeZone { Index = index });
            var readZone = control.GetTimeZone(3);
            Assert.Equal(2, readZone.HolidayTableIndex);
            foreach (AccessControlDayType dayType in Enum.GetValues(typeof(AccessControlDayType)))
                foreach (AccessControlDaySection daySection in Enum.GetValues(typeof(AccessControlDaySection)))
                {
                    // Only the time of day is compared, since the controller keeps no date for a
                    // section.
                    Assert.Equal(zone[dayType][daySection].Start.TimeOfDay, readZone[dayType][daySection].Start.TimeOfDay);
                    Assert.Equal(zone[dayType][daySection].End.TimeOfDay, readZone[dayType][daySection].End.TimeOfDay);
                }
            // The two pages join in ascending order, without repeats.
            Assert.Equal(new byte[] { 3, 10, 11, 12, 13, 14, 15, 16, 17, 18 }, control.GetTimeZonesList());
            int capacity, used;
            control.GetTimeZonesMemoryStatus(out capacity, out used);
            Assert.Equal(new[] { AccessControlR2Device.TableCapacity, 10 }, new[] { capacity, used });
            Assert.True(control.DeleteTimeZone(3));
            Assert.Null(control.GetTimeZone(3));
            Assert.Throws<HardwareException>(() => control.DeleteTimeZone(3));
            Assert.True(control.DeleteAllTimeZones());
            Assert.Empty(control.GetTimeZonesList());

            var table = new AccessControlHolidayTable { Index = 2 };
            // Holiday types are set on scattered days, up to slot 30 of Month12, so the
            // month-by-month compare below checks that each day slot keeps its own value.
            table[AccessControlMonthType.Month1][0] = AccessControlHolidayType.Holiday1;
            table[AccessControlMonthType.Month1][1] = AccessControlHolidayType.Holiday3;
            table[AccessControlMonthType.Month7][12] = AccessControlHolidayType.Holiday2;
            table[AccessControlMonthType.Month12][30] = AccessControlHolidayType.Holiday1;
            Assert.True(control.CreateHolidayTable(table));
            Assert.True(control.CreateHolidayTable(new AccessControlHolidayTable { Index = 5 }));
            var readTable = control.GetHolidayTable(2);
            foreach (AccessControlMonthType month in Enum.GetValues(typeof(AccessControlMonthType)))
                Assert.Equal(table[month], readTable[month]);
            Assert.Equal(new byte[] { 2, 5 }, control.GetHolidayTablesList());
            control.GetHolidayTablesMemoryStatus(out capacity, out used);
            Assert.Equal(new[] { AccessControlR2Device.TableCapacity, 2 }, new[] { capacity, used });
            Assert.True(control.DeleteHolidayTable(2));
            Assert.Null(control.GetHolidayTable(2));
            Assert.True(control.DeleteAllHolidayTables());
            Assert.Empty(control.GetHolidayTablesList());
        }

        // Daylight saving, address, baud rate (rounded up to a rate the controller has) and calendar type written and
        // read back; codes that the controller should not hold are refused.
        [Fact]
        public void AccessControlR2Parameters()
        {
            var device = new AccessControlR2Device();
            var control = new AccessControlR2(Tcp(device));
            // A fresh device reads back daylight saving off, 9600 baud and the Christian calendar.
            Assert.False(control.GetDayLightSaving());
            Assert.True(control.SetDayLightSaving(true));
            Assert.True(control.GetDayLightSaving());
            Assert.True(control.SetAddress(9));
            Assert.Equal(9, control.GetAddress());
            Assert.Equal(9600, control.GetBaudRate());
            // 10000 rounds up to 19200, the next rate the controller has; 200000 is above them all
            // and gives 115200.
            Assert.True(control.SetBaudRate(10000));
            Assert.Equal(19200, control.GetBaudRate());
            Assert.True(control.SetBaudRate(200000));
            Assert.Equal(115200, control.GetBaudRate());
            Assert.Equal(DateType.Christian, control.GetCalendarType());
            // Setting Persian reads back as Solar, so one calendar type is reported for both.
            Assert.True(control.SetCalendarType(DateType.Persian));
            Assert.Equal(DateType.Solar, control.GetCalendarType());

            // These values are written straight into the device's parameters, bypassing the
            // setters. Each getter then throws HardwareException instead of mapping the value.
            device.Parameters[TorleTor.AccessControlR2Parameters.DaylightSaving] = 2;
            device.Parameters[TorleTor.AccessControlR2Parameters.BaudRate] = 8;
            device.Parameters[TorleTor.AccessControlR2Parameters.CalendarType] = 2;
            Assert.Throws<HardwareException>(() => control.GetDayLightSaving());
            Assert.Throws<HardwareException>(() => control.GetBaudRate());
            Assert.Throws<HardwareException>(() => control.GetCalendarType());
        }
    }
}
