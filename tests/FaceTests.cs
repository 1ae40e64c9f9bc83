/*
 * Drives the two face-terminal clients, FaceId and StFace, over TCP against a local FaceTerminal
 * that each test fills with punches and inspects directly. FaceId reaches the terminal through a
 * process-wide setting, while StFace is handed the port. Records flow from terminal.Log through
 * IsEmpty, GetRecord and NextRecord. Pictures are matched back to their punches by pixel size. The
 * Collection attribute groups these tests with the others that share the kernel32 clock, so xUnit
 * runs them one after another.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Devices.Face;
using TorleTor;
using Xunit;

namespace Tests
{
    /// <summary>The face terminals through the HwDevComm stand-in, against the face terminal stand-in.</summary>
    [Collection("kernel32 clock")]
    public class FaceTests
    {
        /// <summary>
        /// The field order and ushort widths follow the Win32 SYSTEMTIME layout that GetLocalTime
        /// fills, so reordering or retyping a field scrambles the values read back.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct SystemTime
        {
            public ushort Year, Month, DayOfWeek, Day, Hour, Minute, Second, Milliseconds;
        }

        /// <summary>The time the kernel32 stand-in keeps since SetLocalTime (this machine's clock is never set).</summary>
        [DllImport("kernel32")]
        internal static extern void GetLocalTime(out SystemTime time);

        private static readonly DateTime Day = new DateTime(2024, 5, 1);

        /// <summary>
        /// Builds a blank JPEG that matters only for its size. Each punch gets a different size, so
        /// the Size of a returned picture tells which punch it came from.
        /// </summary>
        private static byte[] Jpeg(int width, int height)
        {
            using (var bitmap = new Bitmap(width, height))
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Jpeg);
                return stream.ToArray();
            }
        }

        /// <summary>Two punches of 2024-05-01: a face check with its picture, a card check whose face was refused.</summary>
        private static void Punch(FaceTerminal terminal)
        {
            // With no CheckType, the first punch reads back as a face check with Camera set. The
            // second punch, with its card type and photo picture, reads back with Card set and
            // Camera clear, and its picture is listed among the Fail pictures.
            terminal.Log.Add(new FaceTerminal.Punch { Id = 7, Name = "Ali", Time = Day.AddHours(8), Picture = Jpeg(4, 3) });
            terminal.Log.Add(new FaceTerminal.Punch { Id = 8, Name = "Sara", Time = Day.AddHours(9), CheckType = "card", Picture = Jpeg(5, 2), PictureType = "photo" });
        }

        private static StFace StFace(FaceTerminal terminal)
        {
            // StFace takes the terminal's port as its second argument, so it does not depend on
            // HWDEVCOMM_PORT.
            return new StFace(new TCPIPConnection("127.0.0.1", 1, 3000, 3000), terminal.ListenTcp());
        }

        [Fact]
        public void FaceIdTerminalKeepsTimeRecordsPicturesAndUsers()
        {
            using (var terminal = new FaceTerminal())
            {
                // FaceId names no port: the SDK's default one, which HWDEVCOMM_PORT sets for the stand-in.
                Environment.SetEnvironmentVariable("HWDEVCOMM_PORT", terminal.ListenTcp().ToString());
                var face = new FaceId(new TCPIPConnection("127.0.0.1", 1, 3000, 3000));
                Assert.True(face.TestConnection(false, false));
                Assert.Equal(terminal.Serial, face.GetSerial());
                face.SetDateTime(new DateTime(2025, 3, 4, 5, 6, 7));
                // The window spans ten minutes because the terminal clock keeps running after it
                // is set.
                Assert.InRange(face.GetDateTime(), new DateTime(2025, 3, 4, 5, 6, 7), new DateTime(2025, 3, 4, 5, 16, 7));

                Punch(terminal);
                Assert.False(face.IsEmpty());
                // GetRecord returns the base record type, and the cast exposes the face fields.
                // The tuple then checks ID, name, time, check method and camera flag in one
                // assertion.
                var record = (FaceIdRecord)face.GetRecord();
                Assert.Equal((7L, "Ali", Day.AddHours(8), FaceIdCheckmethodType.Face, true), (record.ID, record.UserName, record.DateTime, record.FaceIdCheckmethodType, record.Camera));
                face.NextRecord();
                record = (FaceIdRecord)face.GetRecord();
                Assert.Equal((8L, true, false), (record.ID, record.Card, record.Camera));
                face.NextRecord();
                Assert.True(face.IsEmpty());
                // Single fails unless exactly one picture of that type exists for the day. The 4x3
                // success picture is the face check's and the 5x2 fail picture is the card
                // check's.
                Assert.Equal(new Size(4, 3), face.GetSecurityPictures(Day, FaceIdSecurityPictureType.Success).Single().Size);
                Assert.Equal(new Size(5, 2), face.GetSecurityPictures(Day, FaceIdSecurityPictureType.Fail).Single().Size);
                Assert.True(face.DeleteAllRecords());
                Assert.Empty(terminal.Log);

                // A non-Latin name, a negative CalculateID, two check methods combined as flags
                // and two face templates make the round trip below cover text encoding, signs,
                // flag sets and lists.
                var user = new FaceIdUserInfo { Id = 7, UserName = "علی", CalculateID = -1, CardNumber = "123", Authority = FaceIdAuthority.SeniorAdministrator,
                    CheckmethodType = FaceIdCheckmethodType.Card | FaceIdCheckmethodType.Face, OpenDoorType = FaceIdCheckmethodType.Face, FaceData = { "QUJD", "REVG" } };
                Assert.True(face.SetUserInfo(user));
                // Comparing ToString output checks only the fields that ToString renders.
                Assert.Equal(user.ToString(), face.GetUserInfo(7).ToString());
                // User 9 does not exist yet, yet it appears in GetUserIds afterwards, so
                // SetUsersName also adds the ids it does not find.
                Assert.True(face.SetUsersName(new Dictionary<long, string> { { 7, "Reza" }, { 9, "Sara" } }));
                Assert.Equal("Reza", face.GetUserInfo(7).UserName);
                Assert.Equal(new[] { 7, 9 }, face.GetUserIds());
                Assert.True(face.DeleteUser(9));
                Assert.Equal(new[] { 7 }, face.GetUserIds());
                Assert.True(face.DeleteAllUsers());
                Assert.Empty(face.GetUserIds());
            }
        }

        [Fact]
        public void StFaceTerminalTellsItsModelAndKeepsTimeUsersDaylightAndWorkCodes()
        {
            using (var terminal = new FaceTerminal())
            {
                var face = StFace(terminal);
                var user = new StFaceUserInfo { Id = 5, UserName = "Ali", CalculateID = 2, Authority = FaceIdAuthority.CommonUser, CheckmethodType = FaceIdCheckmethodType.Face, FaceData = { "QUJD" } };
                // The user is written before TestConnection, so SetUserInfo needs no earlier
                // connection test.
                Assert.True(face.SetUserInfo(user));
                Assert.True(face.TestConnection(false, false));
                // The terminal's default edition reads as StFace710 with capacity 1000, and the
                // available face print count is 1 while the one user above is stored.
                Assert.Equal((StFaceType.StFace710, 1000, 1, terminal.Serial, "3.006.200"),
                    (face.GetDeviceType(), face.GetDeviceCapacity(), face.GetDeviceAvailableFacePrint(), face.GetSerial(), face.GetFirmwareVersion()));
                face.SetDateTime(new DateTime(2025, 3, 4, 5, 6, 7));
                Assert.InRange(face.GetDateTime(), new DateTime(2025, 3, 4, 5, 6, 7), new DateTime(2025, 3, 4, 5, 16, 7));

                Assert.Equal(user.ToString(), face.GetUserInfo(5).ToString());
                Assert.True(face.SetUsersName(new Dictionary<long, string> { { 5, "Reza" }, { 6, "Sara" } }));
                Assert.Equal(new[] { "Reza", "Sara" }, face.GetUserList().Select(u => u.UserName));
                List<StFaceUserInfo> users;
                Assert.True(face.GetUserListAsync(out users));
                Assert.Equal(new long[] { 5, 6 }, users.Select(u => u.Id));
                Assert.True(face.DeleteUser(6));
                Assert.Equal(new long[] { 5 }, face.GetUserIds());
                Assert.True(face.DeleteAllUsers());
                Assert.Empty(face.GetUserIds());

                Assert.False(face.GetDayLightSaving());
                Assert.True(face.SetDayLightSaving(true));
                // Turning daylight saving on writes fixed start and end strings to the terminal,
                // which GetDayLightSaving then reads back as on.
                Assert.Equal(("03-22 00", "09-22 00"), (terminal.DayLightStart, terminal.DayLightEnd));
                Assert.True(face.GetDayLightSaving());

                Assert.True(face.SetWorkCode(new Dictionary<int, string> { { 1, "Lunch" }, { 2, "Mission abroad" } }));
                // Work code names are cut to twelve characters, so the fourteen-character name
                // loses its last two. The integer key is stored as text.
                Assert.Equal("Mission abro", terminal.WorkCodes["2"]);
                Assert.True(face.SetWorkStatus(new Dictionary<int, string> { { 1, "Enter" } }));
                Assert.Equal("Enter", terminal.WorkStatuses["1"]);
                Assert.True(face.ClearWorkCodes());
                Assert.Empty(terminal.WorkCodes);
            }
        }

        [Fact]
        public void StFaceDumpsNewRecordsOnceAndClearsTheTerminalAfterADump()
        {
            using (var terminal = new FaceTerminal())
            {
                var face = StFace(terminal);
                Punch(terminal);
                Assert.False(face.IsEmpty());
                // Records come out in the order they were added to the log, and HasNextRecord
                // turns false on the last one.
                Assert.Equal(7L, face.GetRecord().ID);
                Assert.True(face.HasNextRecord());
                face.NextRecord();
                Assert.Equal(8L, face.GetRecord().ID);
                Assert.False(face.HasNextRecord());
                Assert.Equal(new Size(4, 3), face.GetSecurityPictures(Day, FaceIdSecurityPictureType.Success).Single().Size);
                face.NextRecord();
                // The records read come back no more; once a read brings nothing new, the terminal is cleared.
                Assert.True(face.IsEmpty());
                Assert.Empty(terminal.Log);

                // With deletion after dumping off, reading to the end leaves both punches on the
                // terminal, yet the client reports empty because it keeps track of what it has
                // read.
                face.DeleteRecordAfterDumping = false;
                Punch(terminal);
                Assert.False(face.IsEmpty());
                face.NextRecord();
                face.NextRecord();
                Assert.True(face.IsEmpty());
                Assert.Equal(2, terminal.Log.Count);
                // Forgetting the read records makes the same two punches count as new again, until
                // DeleteDeviceRecords removes them from the terminal.
                face.ClearRecordBuffer();
                Assert.False(face.IsEmpty());
                Assert.True(face.DeleteDeviceRecords());
                Assert.Empty(terminal.Log);
            }
        }

        [Fact]
        public void StFaceSpeaksThePersianCalendarOfAPersianTerminalAndReadsWrappedYears()
        {
            var persian = new PersianCalendar();
            using (var terminal = new FaceTerminal { Persian = true })
            {
                var face = StFace(terminal);
                face.SetDateTime(new DateTime(2025, 3, 4, 5, 6, 7));
                // The terminal's clock text is in the Persian calendar and shows the same day as
                // the Gregorian value set above.
                Assert.StartsWith("1403-12-14 05:", terminal.Format(terminal.Clock));
                Assert.InRange(face.GetDateTime(), new DateTime(2025, 3, 4, 5, 6, 7), new DateTime(2025, 3, 4, 5, 16, 7));
                // A terminal whose year went from 1399 to 1300 writes 1403 as 1303.
                terminal.Log.Add(new FaceTerminal.Punch { Id = 3, Time = persian.ToDateTime(1303, 10, 5, 8, 0, 0, 0) });
                terminal.Log.Add(new FaceTerminal.Punch { Id = 4, Time = persian.ToDateTime(1403, 10, 5, 8, 0, 0, 0) });
                // Both punches read back with the same year, so the wrapped one is moved forward a
                // century and the correct one is left alone.
                Assert.Equal(persian.ToDateTime(1403, 10, 5, 8, 0, 0, 0), face.GetRecord().DateTime);
                face.NextRecord();
                Assert.Equal(persian.ToDateTime(1403, 10, 5, 8, 0, 0, 0), face.GetRecord().DateTime);
            }
        }

        [Fact]
        public void StFaceTellsTheModelByTheEditionAndReportsARefusedUserAsFalse()
        {
            // Two editions other than the 710N one both read as StFace110. Capacity 1 lets the
            // first user in, and the second gets false rather than an exception.
            foreach (var edition in new[] { ("1.007.010", StFaceType.StFace710N), ("1.004.003", StFaceType.StFace110), ("1.100.002", StFaceType.StFace110) })
                using (var terminal = new FaceTerminal { Edition = edition.Item1, Capacity = 1 })
                {
                    var face = StFace(terminal);
                    Assert.Equal(edition.Item2, face.GetDeviceType());
                    Assert.True(face.SetUserInfo(new StFaceUserInfo { Id = 1, UserName = "A" }));
                    Assert.False(face.SetUserInfo(new StFaceUserInfo { Id = 2, UserName = "B" }));
                }
        }

        [Fact]
        public void ARefusedCommandThrowsAndAnUnreachableTerminalFailsTheTest()
        {
            using (var terminal = new FaceTerminal())
            {
                Environment.SetEnvironmentVariable("HWDEVCOMM_PORT", terminal.ListenTcp().ToString());
                // User 12 was never stored, and the terminal's refusal surfaces as
                // HardwareException from both clients.
                Assert.Throws<HardwareException>(() => new FaceId(new TCPIPConnection("127.0.0.1", 1, 3000, 3000)).GetUserInfo(12));
                Assert.Throws<HardwareException>(() => StFace(terminal).GetUserInfo(12));
            }
            // The terminal is disposed but the environment variable still names its port.
            // TestConnection reports this as false, while SetDateTime throws.
            Assert.False(new FaceId(new TCPIPConnection("127.0.0.1", 1, 3000, 3000)).TestConnection(false, false));
            Assert.Throws<HardwareException>(() => new FaceId(new TCPIPConnection("127.0.0.1", 1, 3000, 3000)).SetDateTime(Day));
            int closedPort;
            using (var terminal = new FaceTerminal())
                closedPort = terminal.ListenTcp();
            Assert.False(new StFace(new TCPIPConnection("127.0.0.1", 1, 3000, 3000), closedPort).TestConnection(false, false));
        }

        [Fact]
        public void TokensAreFoundByTheirWholeName()
        {
            // Each lookup must match the whole name. id must skip dev_id and calid to return 7,
            // and time must skip start_time. Spaces around the equals sign are accepted, and the
            // absent card gives an empty string.
            const string reply = "Return(result=\"success\" dev_id=\"99\" calid=\"3\" start_time = \"1\" time=\"2024-05-01 08:00:00\" id = \"7\")";
            Assert.Equal(("7", "2024-05-01 08:00:00", ""), (FaceIdUtilities.ExtractTokenData(reply, "id"), FaceIdUtilities.ExtractTokenData(reply, "time"), FaceIdUtilities.ExtractTokenData(reply, "card")));
        }

        [Fact]
        public void SetAutoDateTimeSetsTheTimeOfAValidTextOnly()
        {
            // No terminal runs in this test, so SetAutoDateTime works from the text alone.
            var face = new StFace(new TCPIPConnection("127.0.0.1", 1, 3000, 3000));
            Assert.False(face.SetAutoDateTime("2024-13-01 08:30:00"));
            // Month 13 fails while the date in Persian digits parses, and GetLocalTime then reads
            // that time back within ten minutes.
            Assert.True(face.SetAutoDateTime("۲۰۲۴-۰۵-۰۱ 08:30:00"));
            SystemTime time;
            GetLocalTime(out time);
            Assert.InRange(new DateTime(time.Year, time.Month, time.Day, time.Hour, time.Minute, time.Second), new DateTime(2024, 5, 1, 8, 30, 0), new DateTime(2024, 5, 1, 8, 40, 0));
        }
    }
}
