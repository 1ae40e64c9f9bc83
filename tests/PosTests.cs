/*
 * Exercises, over loopback links, a POS card terminal (PosDevice), a GPS card logger (GPS), the
 * record-file reader StFile and the photo converter ImageHelper. Each POS or GPS test builds its
 * peer object in a using block, opens a TCP or serial link to the port that object reports, and
 * checks both the replies and the peer's own state, such as CardCredit, Beeps or Running. The file
 * and photo tests write their inputs to temp paths, parse or convert them, and delete them in
 * finally blocks. After deletion, each test checks how a missing file is reported.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using ImageFormat = System.Drawing.Imaging.ImageFormat;
using Devices.Gps;
using Devices.Pos;
using TorleTor;
using Xunit;

namespace Tests
{
    /// <summary>The POS terminal and the GPS card logger against their stand-ins, record files and photos.</summary>
    public class PosTests
    {
        /// <summary>
        /// The terminal picks its own listening port, and the device connects to that port, so each
        /// test gets a fresh link to its own terminal.
        /// </summary>
        private static PosDevice OpenPos(MifarePosTerminal terminal)
        {
            return new PosDevice(ConnectionFactory.CreateTCPIPConnection("127.0.0.1", terminal.ListenTcp(), 0, 5000, 2000));
        }

        // Time, terminal info, firmware, a sale from a card whose sector needs its key, the sale record dumped, sale info.
        [Fact]
        public void PosTerminalSellsFromCardAndDumpsTheSale()
        {
            // Giving the card a key protects its credit sector, so reading the credit fails until
            // SetSectorKey supplies the same key.
            using (var terminal = new MifarePosTerminal { CardUid = 0x1A2B3C4D, CardCredit = 50000, CardKey = "A1B2C3D4E5F6" })
            {
                var pos = OpenPos(terminal);
                var time = new DateTime(2024, 5, 1, 8, 30, 0);
                pos.SetDateTime(time);
                // The window allows the terminal clock to move on between the set and the read;
                // the read-back need not be exact.
                Assert.InRange(pos.GetDateTime() - time, TimeSpan.Zero, TimeSpan.FromMinutes(5));
                Assert.True(pos.GetTerminalInfo(out var group, out var terminalId));
                // The terminal reports group 12 and terminal id 34, and GetTerminalInfo returns
                // them through its out parameters.
                Assert.Equal(new[] { 12, 34 }, new[] { group, terminalId });
                Assert.Equal("POS 2.10", pos.GetFirmwareVersion());
                // No sale has been made yet, so there is nothing to dump.
                Assert.True(pos.IsEmpty());

                Assert.Equal(PosDeviceResult.Success, pos.GetCardUId(out var uid));
                Assert.Equal(0x1A2B3C4D, uid);
                // The key is not yet set, so the credit read must fail.
                Assert.NotEqual(PosDeviceResult.Success, pos.GetCardCredit(out var credit));
                Assert.True(pos.SetSectorKey(1, MifareDeviceKeyType.KeyA, "A1B2C3D4E5F6"));
                Assert.Equal(PosDeviceResult.Success, pos.GetCardCredit(out credit));
                Assert.Equal(50000, credit);
                // 50000 minus 1500 leaves 48500. The 60000 sale is above that balance and is
                // refused, so the card's credit stays at 48500.
                Assert.Equal(PosDeviceResult.Success, pos.DecrementCredit(1500));
                Assert.NotEqual(PosDeviceResult.Success, pos.DecrementCredit(60000));
                Assert.Equal(48500, terminal.CardCredit);
                // Only the successful sale counts: total 1500 in 1 sale. The refused 60000 adds
                // nothing.
                Assert.Equal(PosDeviceResult.Success, pos.GetSaleInfo(out var total, out var count));
                Assert.Equal(new long[] { 1500, 1 }, new long[] { total, count });

                Assert.False(pos.IsEmpty());
                // GetRecord returns the base record type, which is cast here. The sale record's ID
                // is the card UID, and its Amount is the sale.
                var sale = (PosDeviceRecord)pos.GetRecord();
                Assert.Equal(new long[] { 0x1A2B3C4D, 1500 }, new long[] { sale.ID, sale.Amount });
                Assert.InRange(sale.DateTime - time, TimeSpan.Zero, TimeSpan.FromMinutes(5));
                // NextRecord moves past the only record, so the dump is empty again.
                pos.NextRecord();
                Assert.True(pos.IsEmpty());

                // This UID has its top bit set; it still compares equal to the unsigned literal
                // when read back.
                terminal.CardUid = 0x9A2B3C4D;
                Assert.Equal(PosDeviceResult.Success, pos.GetCardUId(out uid));
                Assert.Equal(0x9A2B3C4D, uid);
                pos.Disconnect();
            }
        }

        // The service menu stops the dump; the sale limit refuses sales until it is reset; a key must have 12 characters;
        // a record's year up to 1800 is Persian and a damaged record is refused.
        [Fact]
        public void PosTerminalRules()
        {
            // A sale limit of 1000 caps the sum of sales until it is reset. The open service menu
            // blocks the dump calls below.
            using (var terminal = new MifarePosTerminal { CardUid = 7, CardCredit = 5000, SaleLimit = 1000, IsServiceOpen = true })
            {
                var pos = OpenPos(terminal);
                // While the service menu is open, IsEmpty throws rather than returning a value.
                Assert.Throws<PosDeviceServiceIsOpenException>(() => pos.IsEmpty());
                // GetRecord and NextRecord throw a HardwareException with this message rather than
                // the service exception.
                Assert.Equal("Not In Dump Mode Error", Assert.Throws<HardwareException>(() => pos.GetRecord()).Message);
                Assert.Equal("Not In Dump Mode Error", Assert.Throws<HardwareException>(() => pos.NextRecord()).Message);
                terminal.IsServiceOpen = false;
                // With the menu closed and no sales, NextRecord has no record to move past and
                // fails with a different message.
                Assert.Equal("NextRecord Error", Assert.Throws<HardwareException>(() => pos.NextRecord()).Message);

                Assert.Equal(PosDeviceResult.Success, pos.DecrementCredit(800));
                // 800 plus 300 is 1100, above the limit of 1000, so this sale is refused.
                Assert.NotEqual(PosDeviceResult.Success, pos.DecrementCredit(300));
                Assert.True(pos.ResetDeviceSaleLimit());
                // After the reset the same 300 goes through.
                Assert.Equal(PosDeviceResult.Success, pos.DecrementCredit(300));
                Assert.Equal(PosDeviceResult.Success, pos.GetSaleInfo(out var total, out var count));
                // The sale info now shows only the 300 sale, so resetting the limit also clears
                // the totals.
                Assert.Equal(new long[] { 300, 1 }, new long[] { total, count });
                // A 6-character key is refused by throwing, not by returning false.
                Assert.Throws<HardwareException>(() => pos.SetSectorKey(1, MifareDeviceKeyType.KeyB, "A1B2C3"));
                pos.Disconnect();
            }
            // The year field here is at most 1800, so it is read as Persian and converted to the
            // Gregorian date asserted next.
            Assert.True(PosDeviceRecord.TryParse("000000071403010108300000001500", out var record));
            Assert.Equal(new DateTime(2024, 3, 20, 8, 30, 0), record.DateTime);
            // This string differs from the first only in its date digits, which give no valid
            // date, so TryParse returns false.
            Assert.False(PosDeviceRecord.TryParse("000000071403130108300000001500", out record));
            // A year above 1800 is taken as Gregorian. The ID field is read as hex, so the first
            // record's ID is 7 and this one's is 0x9A2B3C4D.
            Assert.True(PosDeviceRecord.TryParse("9A2B3C4D2024050108300000001500", out record));
            Assert.Equal(0x9A2B3C4D, record.ID);
        }

        // The GPS card logger over a serial line: tag and delay set and read back (a tag whose low part passes 65535 is
        // refused), cards logged while started (not the tag), records read 6 a call with the pointer moved on, nothing once
        // all are read; a delay over 255 s is refused.
        [Fact]
        public void GpsLoggerOverSerial()
        {
            // The logger opens a serial port and reports its number, and GPS connects by that
            // number.
            using (var logger = new GpsLogger())
            {
                var gps = new GPS(logger.OpenSerial().PortNumber);
                // A tag is stored and read back unchanged. A tag whose low part passes 65535 makes
                // SetTag throw a plain Exception.
                Assert.True(gps.SetTag(12300045));
                Assert.Equal(12300045, gps.ReadTag());
                Assert.Throws<Exception>(() => gps.SetTag(12399999));
                // Cards are logged only after StartGPS. Eight cards are read, then the logger's
                // own tag.
                Assert.True(gps.StartGPS());
                for (var card = 1; card <= 8; card++)
                    logger.ReadCard(card);
                logger.ReadCard(12300045);
                // After all nine reads the logger has beeped once.
                Assert.Equal(1, logger.Beeps);

                // One call returns at most 6 records, in the order they were read. The tag's card
                // is not among them.
                var first = gps.GetRecords();
                Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, Array.ConvertAll(first, r => (int)r.ID));
                // The latitude is compared to 4 decimal places.
                Assert.Equal(35.6892, first[0].Latitude, 4);
                // IncreasePointer moves past the records just read, so the next call gives the
                // remaining 7 and 8.
                Assert.True(gps.IncreasePointer());
                Assert.Equal(new[] { 7, 8 }, Array.ConvertAll(gps.GetRecords(), r => (int)r.ID));
                Assert.True(gps.IncreasePointer());
                // Once every record has been read, GetRecords returns null rather than an empty
                // array.
                Assert.Null(gps.GetRecords());
                Assert.True(gps.StopGPS());
                Assert.False(logger.Running);

                // A delay of 30 s is stored and read back. 256 is over 255 and makes SetDelay
                // throw.
                Assert.True(gps.SetDelay(30));
                Assert.Equal(30, gps.ReadDelay());
                Assert.Throws<Exception>(() => gps.SetDelay(256));
                gps.Disconnect();
            }
        }

        // The GPS card logger on any link (GPS(Connection), here TCP): records read and saved to a file come back from the file; a missing
        // file throws.
        [Fact]
        public void GpsLoggerOverTcpAndRecordFile()
        {
            using (var logger = new GpsLogger())
            {
                // The same GPS class runs over a TCP link given as a Connection instead of a port
                // number.
                var gps = new GPS(ConnectionFactory.CreateTCPIPConnection("127.0.0.1", logger.ListenTcp(), 0, 5000, 2000));
                Assert.True(gps.StartGPS());
                logger.ReadCard(4711);
                var records = gps.GetRecords();
                // The single card read gives the single record, with the card number as its ID.
                Assert.Equal(4711, Assert.Single(records).ID);
                gps.Disconnect();

                var file = Path.GetTempFileName();
                try
                {
                    // The logger's raw record lines are joined with CRLF and followed by a FFFF
                    // line. The reader still returns one record, so that line gives none.
                    File.WriteAllText(file, string.Join("\r\n", logger.Records) + "\r\nFFFF\r\n");
                    var fromFile = GPS.GetRecordsFromFile(file);
                    // The record read from the file carries the same time as the one read over the
                    // link.
                    Assert.Equal(records[0].DateTime, Assert.Single(fromFile).DateTime);
                }
                finally
                {
                    File.Delete(file);
                }
                // Once the file is deleted, reading it throws.
                Assert.Throws<Exception>(() => GPS.GetRecordsFromFile(file));
            }
        }

        /// <summary>Writes the lines to the file (each import rewrites the same file, so one left open fails the next).</summary>
        private static List<ClockRecord> Import(string file, FileRecordType kind, DateType dateType, params string[] lines)
        {
            // Each call overwrites the same file, with CRLF after every line. The reader must
            // return true, so a failed parse stops the test here.
            File.WriteAllText(file, string.Join("\r\n", lines) + "\r\n");
            Assert.True(new StFile().GetRecordsFromFile(file, kind, out var records, dateType));
            return records;
        }

        private static void AssertRecord(ClockRecord record, long id, DateTime time, IOType? ioType = null)
        {
            // When no IOType is given, the record is compared with its own IOType, so only ID and
            // time are checked.
            Assert.Equal(new object[] { id, time, ioType ?? record.IOType }, new object[] { record.ID, record.DateTime, record.IOType });
        }

        // A file of each of the 12 kinds, written here, gives its records; Solar ST-Pro dates are converted; lines that
        // are no record (blank ones too) are skipped; deleted-log sections (after StFace's and the E512's markers) give
        // their records.
        [Fact]
        public void RecordFilesOfEachKindAreImported()
        {
            // may1 is the time every Christian-dated line holds. ordibehesht10 is the Gregorian
            // time that the Solar-dated lines convert to.
            var may1 = new DateTime(2024, 5, 1, 8, 30, 0);
            var ordibehesht10 = new DateTime(2024, 4, 29, 8, 30, 0);
            // GetTempFileName creates an empty file. Import rewrites it for every kind, and
            // finally deletes it.
            var file = Path.GetTempFileName();
            try
            {
                // The first line holds no record and is skipped. The tab-separated line gives ID
                // 11111, no in/out type and a leave flag.
                var face160 = Import(file, FileRecordType.Face160, DateType.Christian, "Face log", "11111\t2024-05-01 08:30:00\t1\t2\t0\t0");
                AssertRecord(Assert.Single(face160), 11111, may1, IOType.None);
                Assert.True(face160[0].IsLeaveOfAbsence);
                // This kind is quoted and comma-separated, with time before date. Its Solar date
                // converts to ordibehesht10, and the line is marked as a mission.
                var face120 = Assert.Single(Import(file, FileRecordType.Face120, DateType.Solar, "\"22\",\"08:30:00\",\"1403-02-10\",\"3\",\"0\",\"0\""));
                AssertRecord(face120, 22, ordibehesht10, IOType.None);
                Assert.True(face120.IsMission);
                // Both quoted layouts put the time first and the ID second, and only ID and time
                // are checked. The second uses a slash-separated Solar date.
                AssertRecord(Assert.Single(Import(file, FileRecordType.Face110, DateType.Christian, "\"2024-05-01 08:30:00\",\"33\"")), 33, may1);
                AssertRecord(Assert.Single(Import(file, FileRecordType.Face710, DateType.Solar, "\"1403/02/10 08:30:00\",\"44\"")), 44, ordibehesht10);

                // The ST-Shine header line is skipped. The record line gives an entry by
                // fingerprint marked as leave.
                var shine = Assert.Single(Import(file, FileRecordType.StShine, DateType.Christian, "ST-Shine;1", "A00000055X083005013240000503"));
                AssertRecord(shine, 55, may1, IOType.Enter);
                Assert.Equal(new[] { true, false, true, false }, new[] { shine.FingerPrint, shine.Card, shine.IsLeaveOfAbsence, shine.IsMission });
                // An ST-Vision line with a Solar date converts to ordibehesht10 and is read as an
                // exit.
                AssertRecord(Assert.Single(Import(file, FileRecordType.StVision, DateType.Solar, "B00000066X083002103140300002")), 66, ordibehesht10, IOType.Exit);
                // A type digit below 4 is a card; day 0 is the last day of the month before.
                var pro = Import(file, FileRecordType.StPro, DateType.Solar, "A00000077X083002103030000102", "A00000078X083002003030000102");
                // The first line's type digit is below 4, so it is read as a card, not a
                // fingerprint, and it is also leave.
                AssertRecord(pro[0], 77, ordibehesht10, IOType.Exit);
                Assert.Equal(new[] { false, true, true }, new[] { pro[0].FingerPrint, pro[0].Card, pro[0].IsLeaveOfAbsence });
                // The second line's day is 0, so it means the day before day 1 of the same month.
                // That is 10 days before ordibehesht10: 29 April minus 10 is 19 April.
                AssertRecord(pro[1], 78, new DateTime(2024, 4, 19, 8, 30, 0), IOType.Exit);
                // The R2 layout is a bare 24-digit line with a Christian date. It gives an entry
                // by fingerprint, marked as leave.
                var r2 = Assert.Single(Import(file, FileRecordType.StProR2, DateType.Christian, "000000008824050108300501"));
                AssertRecord(r2, 88, may1, IOType.Enter);
                Assert.True(r2.FingerPrint && r2.IsLeaveOfAbsence && !r2.IsMission);

                // The ST-Elite line is built here from values written as hex: ID 99 as 10 digits
                // (0000000063), the date number 20240501 as 8 and the time number 83000 as 6. The
                // parser reads these values back and turns them into a FaceIdRecord.
                var elite = (FaceIdRecord)Assert.Single(Import(file, FileRecordType.StElite, DateType.Christian, string.Format("{0:X10}{1:X8}{2:X6}C005", 99, 20240501, 83000)));
                AssertRecord(elite, 99, may1, IOType.Exit);
                Assert.Equal(FaceIdCheckmethodType.FingerPrint, elite.FaceIdCheckmethodType);

                // The header and the blank line are skipped. The ID and date written in Persian
                // digits parse to 123 and may1, and the "face fp" and "goin" fields give the Face
                // method, the fingerprint flag and an entry.
                var face122 = Import(file, FileRecordType.StFace122, DateType.Christian, "No\tDevice\tID\tName", "",
                                     "1\t1\t۱۲۳\tAli\t-\tface fp\tgoin\t-\t-\t۲۰۲۴-۰۵-۰۱ ۰۸:۳۰:۰۰",
                                     " Start Delete Record.BufferCount = 1", "2024/05/01 08:40  Buffer Records: (124_2024-05-01 08:35:00) , ");
                // The line after the delete marker adds one record from its bracketed part only
                // (ID 124 at 08:35). Its leading timestamp and the marker give no records.
                Assert.Equal(2, face122.Count);
                AssertRecord(face122[0], 123, may1, IOType.Enter);
                Assert.Equal(new object[] { "Ali", FaceIdCheckmethodType.Face, true }, new object[] { ((FaceIdRecord)face122[0]).UserName, ((FaceIdRecord)face122[0]).FaceIdCheckmethodType, face122[0].FingerPrint });
                AssertRecord(face122[1], 124, may1.AddMinutes(5), IOType.None);

                // E500 rows come in two widths, with a blank line between them that is skipped.
                // Each width sets the in/out type and the check method differently.
                var e500 = Import(file, FileRecordType.EClock_E500, DateType.Christian, "No\tDevice\tID\tName", "1\t1\t200\tSara\t3\t5\t2024/05/01 08:30:00",
                                  "", "2\t1\t201\tReza\t1073741824\t2024-05-01 08:30:00");
                // The row with two numeric columns is read as an exit by card.
                AssertRecord(e500[0], 200, may1, IOType.Exit);
                Assert.True(e500[0].Card);
                Assert.Equal(FaceIdCheckmethodType.Face, ((FaceIdRecord)e500[1]).FaceIdCheckmethodType);
                // The row with one numeric column gives a face check and no in/out type.
                AssertRecord(e500[1], 201, may1, IOType.None);
                // After the buffer marker, one line holds two bracketed records, and both are
                // returned in order.
                var e512 = Import(file, FileRecordType.EClock_E512, DateType.Christian, "UDiskLog", "Fill Buffer. BufferCount = 2", "(300_2024-05-01 08:30:00)(301_2024-05-01 08:31:00)");
                Assert.Equal(new long[] { 300, 301 }, e512.ConvertAll(r => r.ID));
            }
            finally
            {
                File.Delete(file);
            }
            // For a missing file, StFile returns false rather than throwing, unlike
            // GPS.GetRecordsFromFile.
            Assert.False(new StFile().GetRecordsFromFile(file, FileRecordType.StPro, out var none));
        }

        // One ST-Pro line parsed alone: the R2 and Solar form converts the Persian date; the old layout (two arguments)
        // reads E as leave; an empty line or a broken one gives null.
        [Fact]
        public void StProLineParsedAlone()
        {
            // The R2_ prefix marks the R2 layout, and the Solar date converts to 29 April. RawData
            // keeps the whole line, prefix included.
            var r2 = StFile.TryParseFileRecordStPro("R2_000000008803021008300501", DateType.Solar, false);
            AssertRecord(r2, 88, new DateTime(2024, 4, 29, 8, 30, 0), IOType.Enter);
            Assert.Equal("R2_000000008803021008300501", r2.RawData);
            // The two-argument overload reads the old, shorter layout, in which the E field marks
            // leave. Only ID and time are compared.
            var old = StFile.TryParseFileRecordStPro("A00000077X08300501E240503", DateType.Christian);
            AssertRecord(old, 77, new DateTime(2024, 5, 1, 8, 30, 0));
            Assert.True(old.IsLeaveOfAbsence);
            // An empty line or a cut-off line gives null instead of throwing.
            Assert.Null(StFile.TryParseFileRecordStPro("", DateType.Christian, false));
            Assert.Null(StFile.TryParseFileRecordStPro("A00000077X0830", DateType.Christian, false));
        }

        // A landscape photo becomes a 480x640 24-bit JPEG, fitted on white (Safe) or stretched (24); a missing photo throws.
        [Fact]
        public void PhotoBecomesJpeg480x640()
        {
            // A GUID-named directory keeps runs apart. The recursive delete in finally removes it
            // with everything inside.
            var dir = Path.Combine(Path.GetTempPath(), "pos-photo-" + Guid.NewGuid().ToString("N"));
            var photo = Path.Combine(dir, "photo.png");
            Directory.CreateDirectory(dir);
            try
            {
                // A solid navy 1000x500 image, twice as wide as it is high, so fitting and
                // stretching give different results.
                using (var bitmap = new Bitmap(1000, 500, PixelFormat.Format32bppArgb))
                {
                    using (var graphics = Graphics.FromImage(bitmap))
                        graphics.Clear(Color.Navy);
                    bitmap.Save(photo, ImageFormat.Png);
                }
                // The Safe output goes into an "out" subdirectory that does not exist yet.
                // ConvertToJpegSafe creates it, since the file is opened below.
                Assert.True(ImageHelper.ConvertToJpegSafe(photo, Path.Combine(dir, "out", "safe.jpg")));
                Assert.True(ImageHelper.ConvertToJpeg24(photo, Path.Combine(dir, "stretched.jpg")));
                foreach (var output in new[] { Path.Combine(dir, "out", "safe.jpg"), Path.Combine(dir, "stretched.jpg") })
                    using (var jpeg = new Bitmap(output))
                    {
                        Assert.Equal(ImageFormat.Jpeg, jpeg.RawFormat);
                        // Both outputs are 480 wide, 640 high and 24-bit RGB, whatever the source
                        // size and format.
                        Assert.Equal(new object[] { 480, 640, PixelFormat.Format24bppRgb }, new object[] { jpeg.Width, jpeg.Height, jpeg.PixelFormat });
                        var corner = jpeg.GetPixel(2, 2);
                        // Fitting scales 1000x500 by 0.48 to 480x240, so 400 of the 640 rows are
                        // white fill and the (2,2) corner is white. Stretching fills the frame
                        // with navy. The >200 test leaves room for JPEG error.
                        Assert.Equal(output.EndsWith("safe.jpg"), corner.R > 200 && corner.G > 200 && corner.B > 200);
                    }
                // A missing source makes both converters throw rather than return false.
                Assert.Throws<Exception>(() => ImageHelper.ConvertToJpegSafe(Path.Combine(dir, "none.png"), Path.Combine(dir, "x.jpg")));
                Assert.Throws<Exception>(() => ImageHelper.ConvertToJpeg24(Path.Combine(dir, "none.png"), Path.Combine(dir, "x.jpg")));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
