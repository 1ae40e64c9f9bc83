/*
 * Tests the Clock's file, log-data and ST-Shine functions against a ClockDevice whose Files,
 * LogData and Users are filled before connecting and read back afterward. Bytes makes payloads
 * whose content depends on position and seed, so a byte-for-byte compare catches bytes dropped,
 * swapped or misplaced between packets. Person builds a complete EmployeeRecord with templates for
 * the chosen fingers, and the tests check every field on the device side. Several tests go past
 * int range for IDs and card numbers, and check both the refusals and the values that stay
 * unchanged after a refusal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Devices.Clock;
using TorleTor;
using Xunit;

namespace Tests
{
    /// <summary>Files, log data and the Shine valid-card list, people and fingerprint templates on the clock.</summary>
    public class ClockFilesTests : ClockLinks
    {
        /// <summary>
        /// Byte i is i * 7 + seed, cut to a byte: Bytes(3, 1) is 1, 8, 15. Different seeds give
        /// different contents of the same length.
        /// </summary>
        private static byte[] Bytes(int count, int seed)
        {
            return Enumerable.Range(0, count).Select(i => (byte)(i * 7 + seed)).ToArray();
        }

        /// <summary>
        /// Finger f gets quality 80 + f, templates seeded f and f + 50, and an image seeded f + 9.
        /// Person(501, 3) thus has quality 83 and seeds 3, 53 and 12, which FullPersonItem checks.
        /// </summary>
        private static EmployeeRecord Person(long id, params int[] fingers)
        {
            var person = new EmployeeRecord { EmployeeId = id, FirstName = "Sara", LastName = "Karimi", CardId = "0012345", Manager = true, IsIoAllowed = true, ManagerPassword = "4321", PersonalImage = Bytes(900, 1) };
            person.Templates.AddRange(fingers.Select(f => new FingerTemplate { FingerIndex = f, Quality = 80 + f, Template1 = Bytes(200, f), Template2 = Bytes(200, f + 50), TemplateImage = Bytes(300, f + 9) }));
            return person;
        }

        // The monthly log and record files (the latter named in the solar calendar), a missing file, and the
        // log data of an item type with its count.
        [Fact]
        public void FilesAndLogData()
        {
            var device = new ClockDevice();
            // Files are keyed by folder and name joined with a backslash.
            device.Files[@"Logs\2025-01.log"] = Bytes(700, 3);
            device.Files[@"Records\1403-10.txt"] = Encoding.ASCII.GetBytes("A00000123X081501051250000103\r\n");
            device.LogData[3] = new List<byte[]> { Bytes(400, 1), Bytes(400, 2), Bytes(10, 3) };
            var clock = Open(device);

            // 20 January 2025 maps to Logs\2025-01.log. 15 January 2025 falls in the tenth month
            // of solar year 1403, which gives Records\1403-10.txt.
            Assert.Equal(Bytes(700, 3), clock.GetDeviceLogFiles(new DateTime(2025, 1, 20), out var name));
            Assert.Equal("2025-01.log", name);
            Assert.Equal(device.Files[@"Records\1403-10.txt"], clock.GetDeviceRecordFiles(new DateTime(2025, 1, 15), out name));
            Assert.Equal("1403-10.txt", name);
            // A missing file comes back as an empty array, not null or an exception.
            Assert.Empty(clock.GetFile("Logs", "1999-01.log"));

            // The three entries of type 3 are joined in order into one stream of 400 + 400 + 10
            // bytes. Type 4 has none, so its count is 0 and GetLogData returns false.
            Assert.Equal(3, clock.GetLogDataCount(3));
            Assert.True(clock.GetLogData(3, out var data));
            Assert.Equal(device.LogData[3].SelectMany(e => e), data.ToArray());
            Assert.Equal(0, clock.GetLogDataCount(4));
            Assert.False(clock.GetLogData(4, out data));
        }

        // The Shine valid-card list sent (cards past int.MaxValue too), read back, added to and taken from; a file
        // sent without the daily password is refused.
        [Fact]
        public void ShineValidCards()
        {
            var device = new ClockDevice { Model = "ST_SHINE", SerialNumber = 30517 };
            var clock = Open(device);
            // 4294967296 is one past the uint range, and 1099511627775 is the largest value in
            // five bytes. "12x" is not a number and is dropped, so 62 cards come back.
            var cards = Enumerable.Range(0, 60).Select(i => (1000 + i).ToString()).Concat(new[] { "4294967296", "1099511627775", "12x" }).ToList();

            Assert.True(clock.SendShineValidCards(cards));
            Assert.Equal(cards.Take(62), clock.ReadShineValidCards());
            // The file starts with five fixed bytes, then holds five bytes per card.
            Assert.Equal(new byte[] { 0x44, 0x55, 0x66, 0x77, 0x88 }, device.Files[@"\ValidList.bin"].Take(5));
            // True adds and false removes. "1000" is already present and must not appear twice,
            // since the sorted sequences are compared element by element.
            Assert.True(clock.SendShineValidCards(new List<string> { "2147483648", "1000" }, true));
            Assert.True(clock.SendShineValidCards(new List<string> { "1001", "4294967296" }, false));
            var expected = cards.Take(62).Concat(new[] { "2147483648" }).Except(new[] { "1001", "4294967296" });
            Assert.Equal(expected.OrderBy(c => c), clock.ReadShineValidCards().OrderBy(c => c));

            // An upload with 12345 as the password is refused, and the file keeps the current 61
            // cards plus its five-byte header: (61 + 1) * 5 bytes.
            Assert.False(clock.SendFileToShineDevice(12345, @"\", "ValidList.bin", new byte[] { 0x44, 0x55, 0x66, 0x77, 0x88 }));
            Assert.Equal((61 + 1) * 5, device.Files[@"\ValidList.bin"].Length);
            // A refused upload fails even where the file left on the device has the length of the new list.
            var current = clock.ReadShineValidCards();
            device.On(61, data => new byte[] { 1 });
            Assert.ThrowsAny<Exception>(() => clock.SendShineValidCards(current));
            // Adding a card fails the same way under the same device answer.
            Assert.ThrowsAny<Exception>(() => clock.SendShineValidCards(new List<string> { "1000" }, true));
        }

        // A whole person with photo, templates and their images; its section; the rules that refuse one.
        [Fact]
        public void FullPersonItem()
        {
            var device = new ClockDevice();
            var clock = Open(device);
            var section = new SectionRecord { Name = "Workshop" };

            // Person 501 goes with photo and template images, 502 with neither. On the device,
            // 502's PersonalImage and TemplateImage are empty, while its three fingers keep their
            // order.
            Assert.Equal(HdlcFullPersonItemResults.Success, clock.AddFullPersonItem(section, Person(501, 3), true, true));
            Assert.Equal(HdlcFullPersonItemResults.Success, clock.AddFullPersonItem(section, Person(502, 1, 6, 7), false, false));
            var first = device.Users[501];
            Assert.Equal(new object[] { "Sara", "Karimi", "0012345", true, false, "4321", 0 },
                         new object[] { first.FirstName, first.LastName, first.CardId, first.Manager, first.GetIoImage, first.ManagerPassword, first.SectionId });
            Assert.Equal(Bytes(900, 1), first.PersonalImage);
            Assert.Equal(new object[] { 3, 83, Bytes(200, 3), Bytes(200, 53), Bytes(300, 12) },
                         new object[] { first.Templates[0].FingerIndex, first.Templates[0].Quality, first.Templates[0].Template1, first.Templates[0].Template2, first.Templates[0].TemplateImage });
            Assert.Equal(new[] { 1, 6, 7 }, device.Users[502].Templates.Select(t => t.FingerIndex));
            Assert.Empty(device.Users[502].PersonalImage);
            Assert.Empty(device.Users[502].Templates[0].TemplateImage);
            Assert.Equal(new[] { "Workshop" }, device.Sections);

            // A section name of 200 characters gives ArgumentException, and a person without
            // templates a plain Exception. A clock with RS232 framing refuses the whole item with
            // HardwareException.
            Assert.Throws<ArgumentException>(() => clock.AddFullPersonItem(new SectionRecord { Name = new string('s', 200) }, Person(503, 1), false, false));
            Assert.Throws<Exception>(() => clock.AddFullPersonItem(section, Person(503), false, false));
            Assert.Throws<HardwareException>(() => Open(new ClockDevice(Framing.RS232)).AddFullPersonItem(section, Person(503, 1), false, false));
        }

        // Over a serial line: a whole person, then its file read back.
        [Fact]
        public void FullPersonItemOverSerialLine()
        {
            var device = new ClockDevice();
            device.Files[@"Logs\2025-02.log"] = Bytes(300, 5);
            var clock = Open(device, serial: true);
            Assert.Equal(HdlcFullPersonItemResults.Success, clock.AddFullPersonItem(new SectionRecord { Name = "Gate" }, Person(77, 2), true, true));
            // Template bytes survive the serial link exactly, and the same link then carries a
            // file back.
            Assert.Equal(Bytes(200, 2), device.Users[77].Templates.Single().Template1);
            Assert.Equal(Bytes(300, 5), clock.GetDeviceLogFiles(new DateTime(2025, 2, 1), out _));
        }

        // ST-Shine users and templates: add, update, read, counts and list pages, templates by finger, enroll by
        // scan, delete; erasing all records takes the fixed password.
        [Fact]
        public void ShineUsersAndTemplates()
        {
            // Sixty users with IDs 1 to 60 exist before connecting, and one record makes the
            // device's WritePointer 1.
            var device = new ClockDevice { Model = "ST_SHINE" };
            for (var id = 1; id <= 60; id++)
                device.Users[id] = new EmployeeRecord { EmployeeId = id };
            device.AddRecord(1, DateTime.Now, IOType.Enter);
            var clock = Open(device);
            // 4000000001 is above int.MaxValue, so the ID must travel as a long.
            var person = Person(4000000001);

            Assert.Equal(HdlcFullPersonItemResults.Success, clock.AddFullPersonItemStShine(new SectionRecord(), person, false, false));
            person.FirstName = "Sarah";
            person.CardId = "987";
            // The update changes FirstName and CardId in place; the read-back shows them with the
            // flags Person set, and relay and I/O image both false.
            Assert.Equal(HdlcResults.Success, clock.AddUpdateUserStShine(person));
            Assert.True(clock.GetUserInfoStShine(4000000001, out var read));
            Assert.Equal(new object[] { 4000000001L, "987", "Sarah", "Karimi", true, true, false, false },
                         new object[] { read.EmployeeId, read.CardId, read.FirstName, read.LastName, read.Manager, read.IsIoAllowed, read.IsRelayAllowed, read.GetIoImage });
            Assert.False(clock.GetUserInfoStShine(999, out read));

            var template = Bytes(384, 11);
            // A 384-byte template goes to user 7, finger 4. Finger 0 reads null while empty, and
            // user 999 does not exist, so enrolling for it gives Error.
            Assert.Equal(HdlcResults.Success, clock.EnrollUserByTemplateStShine(template, 7, 4));
            Assert.Equal(template, clock.GetTemplateStShine(7, 4));
            Assert.Null(clock.GetTemplateStShine(7, 0));
            Assert.Equal(HdlcResults.Error, clock.EnrollUserByTemplateStShine(template, 999, 1));
            // The scan fails while the device has no Finger; once one is set, it is stored as user
            // 7's finger 0.
            Assert.False(clock.EnrollByScanStShine(7));
            device.Finger = Bytes(384, 12);
            Assert.True(clock.EnrollByScanStShine(7));
            Assert.Equal(device.Finger, clock.GetTemplateStShine(7, 0));

            Assert.Equal(HdlcResults.Success, clock.GetCountOfUsersAndTemplatesStShine(out var users, out var templates, out var packets));
            // 61 users (the sixty plus 4000000001), 2 templates (user 7's fingers 4 and 0) and 2
            // packets; the packet count is then passed to fetch the list.
            Assert.Equal(new[] { 61, 2, 2 }, new[] { users, templates, packets });
            Assert.True(clock.GetUserListAndUserTemplateCountStShine(out var list, packets));
            Assert.Equal(61, list.Count);
            // list[7] is expected to be 2, the number of templates user 7 has.
            Assert.Equal(2, list[7]);
            Assert.True(clock.DeleteUserAllTemplatesStShine(7));
            Assert.Null(clock.GetTemplateStShine(7, 4));
            Assert.True(clock.DeleteUserStShine(4000000001));
            // A second delete of the same user returns false.
            Assert.False(clock.DeleteUserStShine(4000000001));

            // A wrong password throws and erases nothing, leaving the write pointer at 1; only the
            // fixed value erases.
            Assert.Throws<HardwareException>(() => clock.EraseAllRecords(1234));
            Assert.Equal(1, device.WritePointer);
            Assert.True(clock.EraseAllRecords(-1683825772));
            Assert.Equal(0, device.WritePointer);
        }
    }
}
