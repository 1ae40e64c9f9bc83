using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Authentication;
using Devices.EClock;
using TorleTor;
using TorleTor.Exceptions;
using Xunit;

namespace Tests
{
    /// <summary>
    /// EClocks_E512 and EClock_E512 refuse the stand-in E512 terminal (its serial is not approved); the EClock commands
    /// behind that check run through EClock itself. SetAutoDateTime on a FaceFingerDevice (EClock).
    /// </summary>
    [Collection("kernel32 clock")]
    public class EClockTests
    {
        /// <summary>
        /// This is the fixed base for punch times. Each punch is an offset from it, so the time of
        /// the last deleted record can be compared exactly.
        /// </summary>
        private static readonly DateTime Day = new DateTime(2024, 5, 1);

        private static TCPIPConnection Connection(int port)
        {
            return new TCPIPConnection("127.0.0.1", port, 3000, 3000);
        }

        [Fact]
        public void E512RefusesATerminalWhoseSerialIsNotApproved()
        {
            using (var terminal = new E512Terminal())
            {
                var connection = Connection(terminal.ListenTcp());
                var device = new EClocks_E512(connection, 0);
                // Connect throws an AuthenticationException whose message contains the terminal's
                // serial. The failed attempt leaves both the device and the shared connection
                // closed.
                Assert.Contains(terminal.Serial, Assert.Throws<AuthenticationException>(() => device.Connect()).Message);
                Assert.False(device.Connected);
                Assert.False(connection.Connected);

                // The wrapper is built on the same closed connection. GetDeviceType still returns
                // EClock_E512, but GetDateTime raises the same AuthenticationException and the
                // connection stays closed.
                var wrapper = new EClock_E512(connection, 0);
                Assert.Equal(StFaceType.EClock_E512, wrapper.GetDeviceType());
                Assert.Throws<AuthenticationException>(() => wrapper.GetDateTime());
                Assert.False(wrapper.Connected);
                Assert.False(connection.Connected);
            }
        }

        [Fact]
        public void EClockLogsInWithItsPasswordAndKeepsTheTime()
        {
            using (var terminal = new E512Terminal { Password = 1234 })
            {
                var port = terminal.ListenTcp();
                // A wrong password (99 against 1234) makes Connect throw DeviceLoginExeption and
                // leaves the client disconnected. The same port then accepts a second client that
                // gives the right password.
                var intruder = new EClock(Connection(port), 99);
                Assert.Throws<DeviceLoginExeption>(() => intruder.Connect());
                Assert.False(intruder.Connected);

                var clock = new EClock(Connection(port), 1234);
                clock.Connect();
                Assert.True(clock.Connected);
                string serial;
                Assert.True(clock.GetSerialNumber(out serial));
                // GetSerialNumber and GetSerial both return the terminal's serial, and the model
                // and firmware texts are read from the terminal.
                Assert.Equal((terminal.Serial, terminal.Serial, "E512", "Ver 6.60"), (serial, clock.GetSerial(), clock.GetModel(), clock.GetFirmwareVersion()));
                clock.SetDateTime(new DateTime(2025, 3, 4, 5, 6, 7));
                clock.Disconnect();
                Assert.False(clock.Connected);
                // A command connects again by itself.
                Assert.InRange(clock.GetDateTime(), new DateTime(2025, 3, 4, 5, 6, 7), new DateTime(2025, 3, 4, 5, 16, 7));
                // The call reports success and clears the terminal's Enabled flag.
                Assert.True(clock.ChangeDeviceAbility(false));
                Assert.False(terminal.Enabled);
                clock.Dispose();
            }
        }

        [Fact]
        public void EClockReadsEachRecordOnceUntilItDeletesTheLog()
        {
            using (var terminal = new E512Terminal())
            {
                // Two pages of records.
                for (var i = 0; i < 5; i++)
                    terminal.Log.Add(new E512Terminal.Punch { Id = 7 + i, Name = "User" + i, Time = Day.AddMinutes(i) });
                var port = terminal.ListenTcp();
                var buffer = new List<FaceIdRecord>();
                // The fourth argument is the shared buffer list. A later EClock given the same
                // list skips the records already held in it.
                var clock = new EClock(Connection(port), 0, 1, buffer);
                // This property reads the count from the terminal, which holds the five punches
                // added above.
                Assert.Equal(5, clock.GetDeviceRecordCount);
                var read = new List<long>();
                // The loop stops at 10 reads, so a clock that never reports empty fails the
                // assertion below instead of looping forever. HasNextRecord is true for IDs 7
                // through 10 and false at 11, the last of the five punches.
                while (read.Count < 10 && !clock.IsEmpty())
                {
                    var record = (FaceIdRecord)clock.GetRecord();
                    read.Add(record.ID);
                    Assert.Equal(record.ID < 11, clock.HasNextRecord());
                    clock.NextRecord();
                }
                Assert.Equal(new long[] { 7, 8, 9, 10, 11 }, read);
                Assert.Equal(5, clock.BufferCount);

                // Another instance given the buffer reads only what came since.
                terminal.Log.Add(new E512Terminal.Punch { Id = 12, Time = Day.AddHours(1) });
                // All of punches 7 to 12 are still on the terminal. With the shared buffer,
                // GetGeneralLogData returns only punch 12.
                var next = new EClock(Connection(port), 0, 1, buffer);
                List<FaceIdRecord> records;
                next.GetGeneralLogData(out records);
                Assert.Equal(12, records.Single().ID);

                next.DoCreateFaceZLog = true;
                // With DoCreateFaceZLog set, DeleteDeviceRecords writes the records it deletes to
                // this file. The file is deleted first so that only this run's records are read
                // back.
                var log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FaceZLog", "127_0_0_1.txt");
                File.Delete(log);
                Assert.True(next.DeleteDeviceRecords());
                // Deletion empties both the terminal's log and the buffer.
                Assert.Equal((0, 0), (terminal.Log.Count, next.BufferCount));
                // The deleted records, as StFile reads them back from the log.
                List<ClockRecord> deleted;
                // The file holds all six IDs, including 12. The time of punch 12 is Day plus one
                // hour.
                Assert.True(new StFile().GetRecordsFromFile(log, FileRecordType.EClock_E512, out deleted));
                Assert.Equal(new long[] { 7, 8, 9, 10, 11, 12 }, deleted.Select(r => r.ID));
                Assert.Equal(Day.AddHours(1), deleted.Last().DateTime);
                File.Delete(log);

                terminal.Log.Add(new E512Terminal.Punch { Id = 13, Time = Day.AddHours(2) });
                // With ForceDeleteReadRecord set, GetGeneralLogData also deletes what it read.
                // After punch 13 is returned, the terminal log is empty.
                next.ForceDeleteReadRecord = true;
                next.GetGeneralLogData(out records);
                Assert.Equal(13, records.Single().ID);
                Assert.Empty(terminal.Log);
                next.Dispose();
                clock.Dispose();
            }
        }

        [Fact]
        public void RecordsTakeTheE500InOutAndVerifyCodes()
        {
            using (var terminal = new E512Terminal())
            {
                // Each pair is (Io, Verify) for one punch, and the expected tuples show the
                // mapping index by index. Io 2 gives Enter, 3 gives Exit, 4 gives Vacation with
                // IsLeaveOfAbsence, 5 gives Mission with IsMission, and 1 gives None. Verify 1 and
                // 7 give FingerPrint, 3 gives Card, 4 gives FingerPrintAndCard, and 8 gives Face
                // with Camera.
                var codes = new[] { (2, 1), (3, 3), (4, 4), (5, 8), (1, 7) };
                for (var i = 0; i < codes.Length; i++)
                    terminal.Log.Add(new E512Terminal.Punch { Id = i, Time = Day.AddMinutes(i), Io = codes[i].Item1, Verify = codes[i].Item2 });
                var clock = new EClock(Connection(terminal.ListenTcp()), 0);
                List<FaceIdRecord> records;
                clock.GetGeneralLogData_E512(out records);
                Assert.Equal(new[]
                {
                    (IOType.Enter, false, false, FaceIdCheckmethodType.FingerPrint, false, true, false),
                    (IOType.Exit, false, false, FaceIdCheckmethodType.Card, true, false, false),
                    (IOType.Vacation, true, false, FaceIdCheckmethodType.FingerPrintAndCard, true, true, false),
                    (IOType.Mission, false, true, FaceIdCheckmethodType.Face, false, false, true),
                    (IOType.None, false, false, FaceIdCheckmethodType.FingerPrint, false, true, false)
                }, records.Select(r => (r.IOType, r.IsLeaveOfAbsence, r.IsMission, r.FaceIdCheckmethodType, r.Card, r.FingerPrint, r.Camera)));
                // The first record's RawData is compared as exact text, so any change in the width
                // or order of its fields breaks this check.
                Assert.Equal("000000000024050100000401X", records[0].RawData);
                clock.Dispose();
            }
        }

        [Fact]
        public void EClockKeepsUsersWithTheirTemplatesAndEnrollsAFinger()
        {
            using (var terminal = new E512Terminal())
            {
                var clock = new EClock(Connection(terminal.ListenTcp()), 0);
                // Two pages of users.
                for (var i = 1; i <= 5; i++)
                    Assert.True(clock.SetUserInfo(new StFaceFingerUserInfo { Id = i, UserName = "علی" + i, CardNumber = "10" + i, CalculateID = -1, FaceData = { "RkFDRQ==" },
                        FingerData = { [0] = Convert.ToBase64String(new byte[] { 1, 2, (byte)i }) } }));
                var user = clock.GetUserInfo(3);
                // For user 3 the finger template is the bytes 1, 2, 3, which is "AQID" in Base64.
                Assert.Equal(("علی3", "103", "RkFDRQ==", "AQID"), (user.UserName, user.CardNumber, user.FaceData.Single(), user.FingerData[0]));
                // An unknown id gives null rather than an exception.
                Assert.Null(clock.GetUserInfo(99));
                Assert.Equal(Enumerable.Range(1, 5), clock.GetUserList().Select(u => (int)u.Id));
                List<StFaceFingerUserInfo> users;
                // GetOnlyUserListAsync returns all five users without any templates. Once
                // TemplateFilterType is FingerPrint, GetUserListAsync returns the five finger
                // templates and still no face templates.
                Assert.True(clock.GetOnlyUserListAsync(out users));
                Assert.Equal((5, 0, 0), (users.Count, users.Sum(u => u.FingerData.Count), users.Sum(u => u.FaceData.Count)));
                clock.TemplateFilterType = FaceFingerDevice.MediaSupport.FingerPrint;
                Assert.True(clock.GetUserListAsync(out users));
                Assert.Equal((5, 0), (users.Sum(u => u.FingerData.Count), users.Sum(u => u.FaceData.Count)));
                Assert.Equal((5, 5, 5), (clock.GetDeviceAvailableFingerPrint(), clock.EnrolledFingerPrintCount, clock.GetDeviceAvailableFacePrint()));

                // EnrollFinger fails while terminal.Finger is unset, and it still fails for the
                // unknown user 99 once a finger is present. For user 3 it stores the bytes 9, 9 in
                // slot 6, which read back as "CQk=".
                Assert.False(clock.EnrollFinger(3L, 6));
                terminal.Finger = new byte[] { 9, 9 };
                Assert.False(clock.EnrollFinger(99L, 6));
                Assert.True(clock.EnrollFinger(3L, 6));
                Assert.Equal((6, "CQk="), (clock.EnrolledTemplateIndex, clock.GetUserInfo(3).FingerData[6]));
                Assert.True(clock.DeleteUserFingerTemplate(3, 6));
                // Deleting a template that is already gone returns false.
                Assert.False(clock.DeleteUserFingerTemplate(3, 6));
                Assert.True(clock.DeleteUserFaceTemplate(3, 0));
                // Removing user 3's face template leaves 4 face templates. The finger count is
                // back to 5 after slot 6 was removed, so subtracting 1 makes both sides of the
                // tuple 4.
                Assert.Equal((4, 4), (clock.GetDeviceAvailableFacePrint(), clock.GetDeviceAvailableFingerPrint() - 1));
                Assert.True(clock.DeleteUser(3));
                // Deleting a user that no longer exists returns false.
                Assert.False(clock.DeleteUser(3));
                Assert.Null(clock.GetUserInfo(3));
                Assert.True(clock.DeleteAllUsers());
                Assert.Empty(clock.GetUserList());
                clock.Dispose();
            }
        }

        [Fact]
        public void EClockKeepsDailyAndWeeklySchedulesAndOpensTheGate()
        {
            using (var terminal = new E512Terminal())
            {
                var clock = new EClock(Connection(terminal.ListenTcp()), 0);
                var ranges = new List<EClock.DailySchedule>
                {
                    new EClock.DailySchedule { Start = new TimeSpan(8, 0, 0), End = new TimeSpan(12, 0, 0) },
                    new EClock.DailySchedule { Start = new TimeSpan(13, 0, 0), End = new TimeSpan(17, 30, 0) }
                };
                // Daily schedule 2 keeps both ranges in their order. Schedule 3, which was never
                // set, reads back as an empty list. An index past DailyCount gives null, and
                // writing to index 0 is refused.
                Assert.True(clock.SetDailySchedule(2, ranges));
                Assert.Equal(ranges.Select(r => (r.Start, r.End)), clock.GetDailySchedule(2).Select(r => (r.Start, r.End)));
                Assert.Empty(clock.GetDailySchedule(3));
                Assert.Null(clock.GetDailySchedule(E512Terminal.DailyCount + 1));
                Assert.False(clock.SetDailySchedule(0, ranges));

                var week = new EClock.WeeklySchedule { Saturday = 2, Sunday = 2, Monday = 2, Tuesday = 3, Wednesday = 2, Thursday = 1, Friday = 0 };
                Assert.True(clock.SetWeeklySchedule(1, week));
                Assert.Equal(week, clock.GetWeeklySchedule(1));
                // An unset weekly schedule reads back equal to a default WeeklySchedule, and index
                // 0 gives null.
                Assert.Equal(new EClock.WeeklySchedule(), clock.GetWeeklySchedule(2));
                Assert.Null(clock.GetWeeklySchedule(0));

                // One call reaches the terminal as a single opening of door 3.
                Assert.True(clock.OpenGate(3));
                Assert.Equal(new[] { 3 }, terminal.DoorOpenings);
                clock.Dispose();
            }
        }

        [Fact]
        public void SetAutoDateTimeOfAFaceFingerDeviceSetsTheTimeOfAValidTextOnly()
        {
            // Nothing in this test listens on port 1. SetAutoDateTime works from the text alone:
            // hour 25 makes it return false, while a valid text sets the machine's local clock.
            // That shared clock is why the class sits in the clock collection.
            FaceFingerDevice clock = new EClock(Connection(1), 0);
            Assert.False(clock.SetAutoDateTime("2025-02-03 25:15:00"));
            Assert.True(clock.SetAutoDateTime("2025-02-03 10:15:00"));
            FaceTests.SystemTime time;
            FaceTests.GetLocalTime(out time);
            // The local time read back is accepted within ten minutes of the value that was set.
            Assert.InRange(new DateTime(time.Year, time.Month, time.Day, time.Hour, time.Minute, time.Second), new DateTime(2025, 2, 3, 10, 15, 0), new DateTime(2025, 2, 3, 10, 25, 0));
        }
    }
}
