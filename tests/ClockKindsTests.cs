using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Devices.Clock;
using Devices.Mmc;
using TorleTor;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The restaurant, GPS collector and card collector clocks against the stand-in clock, the bus MMC card
    /// reader on a serial line, and the file clock.
    /// </summary>
    public class ClockKindsTests : ClockLinks
    {
        /// <summary>
        /// A fixed start time keeps every expected timestamp exact.
        /// </summary>
        private static readonly DateTime Start = new DateTime(2025, 1, 2, 8, 0, 0);

        // Valid cards (plain and with meals), the week reserve list, a day's meals and the reserve check, on RS485.
        [Fact]
        public void RestaurantListsMealsAndReserveCheck()
        {
            var device = new ClockDevice(Framing.RS485) { Address = 2 };
            var clock = Open(device, c => new RestaurantClock(c, ProtocolType.RS485, 2, ProtocolType.Hdlc));
            Assert.True(clock.SendValidCards(new List<string> { "1234", "87654321" }));
            // Each card is left-padded with zeros to eight digits and followed by two hex digits,
            // here 1F, with every meal access left at its default.
            Assert.Equal(new[] { "000012341F", "876543211F" }, device.ValidCards);
            var card = new RestaurantValidList("55") { HasMeal2Access = false, HasMeal4Access = false, HasMeal5Access = false };
            Assert.True(clock.SendValidCards(new List<RestaurantValidList> { card }));
            // Clearing meals 2, 4 and 5 turns the trailing digits into 05. The device now holds
            // only this card, so the new list replaced the earlier one.
            Assert.Equal(new[] { "0000005505" }, device.ValidCards);

            var week = new RestaurantPersonWeekReserveData("777") { HasMeal2Access = false, HasMeal3Access = false, MaxRepeatCount = 2 };
            week[DayOfWeek.Monday].Meal1.ReservedFood = ReservedFood.Food2;
            week[DayOfWeek.Monday].Meal1.Dessert1Reserved = true;
            week[DayOfWeek.Monday].Meal2.ReservedFood = ReservedFood.Food3;
            week[DayOfWeek.Monday].Meal2.LimitCardRepeat = week[DayOfWeek.Monday].Meal2.AllowReserve = true;
            Assert.True(clock.SendWeekReserveList(new List<RestaurantPersonWeekReserveData> { week }));
            Assert.Equal(new[] { "000007771902" + "0000" + "12C4" + string.Concat(Enumerable.Repeat("0000", 5)) }, device.ValidCards);

            var lunch = new RestaurantMealData { MealName = "Lunch", Food1Name = "Kabab", Food2Name = "Rice", Food3Name = "Soup", Dessert1Name = "Salad", Dessert2Name = "Yogurt", StartTime = "12:00", EndTime = "14:30" };
            var dinner = new RestaurantMealData { MealName = "Dinner", Food1Name = "Fish", Food2Name = "Pasta", Food3Name = "Stew", Dessert1Name = "Cake", Dessert2Name = "Fruit" };
            Assert.True(clock.SendDayMealsData(new RestaurantDayMealsData { CompanyName = "Rostam Works", DayOfWeek = DayOfWeek.Tuesday, MealsData = new[] { lunch, dinner } }));
            Assert.Equal("Rostam Works", device.CompanyName);
            // Each meal arrives as its seven fields, with the times stripped of their colons and
            // joined by a dash; dinner sets no times and gets 0000-0000.
            Assert.Equal(new[] { "Lunch", "Kabab", "Rice", "Soup", "Salad", "Yogurt", "1200-1430" }, device.Meals[DayOfWeek.Tuesday][0]);
            Assert.Equal(new[] { "Dinner", "Fish", "Pasta", "Stew", "Cake", "Fruit", "0000-0000" }, device.Meals[DayOfWeek.Tuesday][1]);

            Assert.True(clock.SetReservePcCheck(true, "Bon appetit", "", new ReserveData { ReservedFood = ReservedFood.Food3, Dessert2Reserved = true }));
            // The reserve code changes with the reserved food and desserts: Food3 with dessert 2
            // gives 0x64, while an allowed food choice with dessert 1 gives 0x47.
            Assert.Equal(0x64, device.ReserveCode);
            Assert.Equal("Bon appetit", device.ReserveMessage.Trim());
            Assert.True(clock.SetReservePcCheck(true, "", "", new ReserveData { AllowSelectFood = true, Dessert1Reserved = true }));
            Assert.Equal(0x47, device.ReserveCode);
            Assert.True(clock.SetReservePcCheck(false, "No reserve", "", new ReserveData()));
            // A check answered with false leaves DM as the device's latest answer.
            Assert.Equal("DM", device.PcCheckAnswers.Last());
        }

        // The restaurant clock's rules: an empty card list sends nothing; the valid-card list is a text-protocol command.
        [Fact]
        public void ValidCardsRules()
        {
            var device = new ClockDevice(Framing.RS232);
            var clock = Open(device, c => new RestaurantClock(c, ProtocolType.RS232, 1, ProtocolType.Hdlc));
            Assert.True(clock.SendValidCards(new List<string> { "42" }));
            // An empty list still returns true, yet the device keeps only the earlier card, so
            // nothing was sent.
            Assert.True(clock.SendValidCards(new List<string>()));
            Assert.Equal(new[] { "000000421F" }, device.ValidCards);
            var hdlcClock = Open(new ClockDevice(), c => new Clock(c, ProtocolType.Hdlc, 1, 1, EncryptionMode.None, ProtocolType.Hdlc));
            // A plain Clock on HDLC throws HardwareException for this command instead of returning
            // false.
            Assert.Throws<HardwareException>(() => hdlcClock.SendValidCards(new List<string> { "42" }));
        }

        // 23-byte records one at a time and dumped, with their positions, and the configuration.
        [Fact]
        public void GpsCollectorRecordsAndConfiguration()
        {
            var device = new ClockDevice { GpsCollector = true, MifareAddress = 0x1234 };
            for (var i = 0; i < 6; i++)
                device.AddGpsRecord(500 + i, Start.AddMinutes(i), i % 2 == 0 ? IOType.Enter : IOType.Exit, 35.5 + i, -51.25 - i);
            var clock = Open(device, c => new GpsCollectorClock(c, ProtocolType.Hdlc, 1, 1, EncryptionMode.None, ProtocolType.Hdlc));

            var records = ReadAll<GpsClockRecord>(clock);
            Assert.Equal(Enumerable.Range(500, 6).Select(id => (long)id), records.Select(r => r.ID));
            Assert.Equal(Enumerable.Range(0, 6).Select(i => Start.AddMinutes(i)), records.Select(r => r.DateTime));
            Assert.Equal(Enumerable.Range(0, 6).Select(i => 35.5 + i), records.Select(r => r.Latitude));
            Assert.Equal(Enumerable.Range(0, 6).Select(i => -51.25 - i), records.Select(r => r.Longitude));
            Assert.Equal(IOType.Exit, records[1].IOType);

            var dump = clock.Dump(1, 5, out List<string> bad);
            Assert.Empty(bad);
            // Dump(1, 5) yields the records with IDs 501 to 505, and a clean device reports no bad
            // entries.
            Assert.Equal(new[] { 501L, 502, 503, 504, 505 }, dump.Select(r => r.ID));
            // dump[3] is record 504, whose longitude is -51.25 - 4 = -55.25.
            Assert.Equal(-55.25, ((GpsClockRecord)dump[3]).Longitude);

            Assert.True(clock.GetConfiguration(out int mifareAddress));
            Assert.Equal(0x1234, mifareAddress);
            device.GpsCollector = false;
            // Once the device stops acting as a GPS collector, GetConfiguration fails and sets the
            // address to 0.
            Assert.False(clock.GetConfiguration(out mifareAddress));
            Assert.Equal(0, mifareAddress);
        }

        // The card collector's records hold the card's serial number (hexadecimal).
        [Fact]
        public void CardCollectorRecords()
        {
            var device = new ClockDevice(Framing.RS232) { CardCollector = true };
            device.AddRecord(0x04A1B2C3, new DateTime(2025, 5, 6, 7, 8, 0), IOType.Enter);
            device.AddRecord(0xDEADBEEF, new DateTime(2025, 5, 6, 16, 30, 0), IOType.Exit);
            var clock = Open(device, c => new TehranCardCollectorClock(c, ProtocolType.RS232, 1, ProtocolType.Hdlc));
            var records = ReadAll<ClockRecord>(clock);
            // 0xDEADBEEF is larger than int allows, so the IDs are compared as long values.
            Assert.Equal(new[] { 0x04A1B2C3L, 0xDEADBEEFL }, records.Select(r => r.ID));
            Assert.Equal(new[] { new DateTime(2025, 5, 6, 7, 8, 0), new DateTime(2025, 5, 6, 16, 30, 0) }, records.Select(r => r.DateTime));
            Assert.Equal(new[] { IOType.Enter, IOType.Exit }, records.Select(r => r.IOType).ToArray());
            Assert.All(records, r => Assert.True(r.Card));
        }

        // The bus MMC card reader on a serial line: records as text and parsed, a damaged one, then none left.
        [Fact]
        public void BusMmcReaderRecords()
        {
            var reader = new MmcReader();
            _devices.Add(reader);
            reader.AddRecord(4000000001, Start);
            // A cut-short line sits between two good records. GetRecord returns an empty string
            // for it and then goes on to the next record.
            reader.AddLine("40000000,2025");
            reader.AddRecord(4000000002, Start.AddMinutes(12));
            using (var mmc = new ClockMMC { PortName = reader.OpenSerial().PortName })
            {
                // The raw record is the ID, a comma and the time as yyyyMMddHHmmss, here
                // 2025-01-02 08:00:00.
                Assert.Equal("4000000001,20250102080000", mmc.GetRecord());
                Assert.Equal(string.Empty, mmc.GetRecord());
                var record = mmc.GetClockMMCRecord();
                Assert.Equal(new object[] { 4000000002L, Start.AddMinutes(12) }, new object[] { record.ID, record.DateTime });
                // With no records left, GetClockMMCRecord returns null.
                Assert.Null(mmc.GetClockMMCRecord());
            }
        }

        // Records from a text file, a bad line among them, and the file closed.
        [Fact]
        public void FileClockRecords()
        {
            var path = Path.GetTempFileName();
            // The middle line has letters in its ID field. The last line has a different ID and
            // time, ends in 02 instead of 03, and reads as an exit.
            File.WriteAllLines(path, new[] { "A00000123X081501051250000103", "A00000abcX081501051250000103", "A00000124X170001051250000102" });
            var file = new FileClock(path);
            try
            {
                // Asking before Connect throws instead of reporting empty.
                Assert.Throws<HardwareException>(() => file.IsEmpty());
                file.Connect();
                Assert.False(file.IsEmpty());
                var record = (ClockRecord)file.GetRecord();
                Assert.Equal(new object[] { 123L, new DateTime(2025, 1, 5, 8, 15, 0), IOType.Enter, true }, new object[] { record.ID, record.DateTime, record.IOType, record.IsLeaveOfAbsence });
                // GetRecord does not advance: a second call returns the same record until
                // NextRecord moves on.
                Assert.Equal(123, file.GetRecord().ID);
                file.NextRecord();
                // The bad line throws InvalidDataInRecordException, and NextRecord still steps
                // past it.
                Assert.Throws<InvalidDataInRecordException>(() => file.GetRecord());
                file.NextRecord();
                Assert.Equal(new object[] { 124L, IOType.Exit }, new object[] { file.GetRecord().ID, ((ClockRecord)file.GetRecord()).IOType });
                file.NextRecord();
                Assert.True(file.IsEmpty());
                // Past the last line the clock reports empty and GetRecord returns null.
                Assert.Null(file.GetRecord());
                file.Disconnect();
                Assert.False(file.Connected);
            }
            finally
            {
                // Dispose and delete run even when an assertion fails, so the temporary file is
                // always removed.
                file.Dispose();
                File.Delete(path);
            }
        }
    }
}
