using System;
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
    /// <summary>J40-J43: the POS terminal and the GPS card logger against their stand-ins, record files and photos.</summary>
    public class PosTests
    {
        private static PosDevice OpenPos(MifarePosTerminal terminal)
        {
            return new PosDevice(ConnectionFactory.CreateTCPIPConnection("127.0.0.1", terminal.ListenTcp(), 0, 5000, 2000));
        }

        // J40: time, terminal info, firmware, a sale from a card whose sector needs its key, the sale record dumped, sale info.
        [Fact]
        public void PosTerminalSellsFromCardAndDumpsTheSale()
        {
            using (var terminal = new MifarePosTerminal { CardUid = 0x1A2B3C4D, CardCredit = 50000, CardKey = "A1B2C3D4E5F6" })
            {
                var pos = OpenPos(terminal);
                var time = new DateTime(2024, 5, 1, 8, 30, 0);
                pos.SetDateTime(time);
                Assert.InRange(pos.GetDateTime() - time, TimeSpan.Zero, TimeSpan.FromMinutes(5));
                Assert.True(pos.GetTerminalInfo(out var group, out var terminalId));
                Assert.Equal(new[] { 12, 34 }, new[] { group, terminalId });
                Assert.Equal("POS 2.10", pos.GetFirmwareVersion());
                Assert.True(pos.IsEmpty());

                Assert.Equal(PosDeviceResult.Success, pos.GetCardUId(out var uid));
                Assert.Equal(0x1A2B3C4D, uid);
                Assert.NotEqual(PosDeviceResult.Success, pos.GetCardCredit(out var credit));
                Assert.True(pos.SetSectorKey(1, MifareDeviceKeyType.KeyA, "A1B2C3D4E5F6"));
                Assert.Equal(PosDeviceResult.Success, pos.GetCardCredit(out credit));
                Assert.Equal(50000, credit);
                Assert.Equal(PosDeviceResult.Success, pos.DecrementCredit(1500));
                Assert.NotEqual(PosDeviceResult.Success, pos.DecrementCredit(60000));
                Assert.Equal(48500, terminal.CardCredit);
                Assert.Equal(PosDeviceResult.Success, pos.GetSaleInfo(out var total, out var count));
                Assert.Equal(new long[] { 1500, 1 }, new long[] { total, count });

                Assert.False(pos.IsEmpty());
                var sale = (PosDeviceRecord)pos.GetRecord();
                Assert.Equal(new long[] { 0x1A2B3C4D, 1500 }, new long[] { sale.ID, sale.Amount });
                Assert.InRange(sale.DateTime - time, TimeSpan.Zero, TimeSpan.FromMinutes(5));
                pos.NextRecord();
                Assert.True(pos.IsEmpty());
                pos.Disconnect();
            }
        }

        // The service menu stops the dump; the sale limit refuses sales until it is reset; a key must have 12 characters;
        // a record's year up to 1800 is Persian and a damaged record is refused.
        [Fact]
        public void PosTerminalRules()
        {
            using (var terminal = new MifarePosTerminal { CardUid = 7, CardCredit = 5000, SaleLimit = 1000, IsServiceOpen = true })
            {
                var pos = OpenPos(terminal);
                Assert.Throws<PosDeviceServiceIsOpenException>(() => pos.IsEmpty());
                Assert.Equal("Not In Dump Mode Error", Assert.Throws<HardwareException>(() => pos.GetRecord()).Message);
                Assert.Equal("Not In Dump Mode Error", Assert.Throws<HardwareException>(() => pos.NextRecord()).Message);
                terminal.IsServiceOpen = false;
                Assert.Equal("NextRecord Error", Assert.Throws<HardwareException>(() => pos.NextRecord()).Message);

                Assert.Equal(PosDeviceResult.Success, pos.DecrementCredit(800));
                Assert.NotEqual(PosDeviceResult.Success, pos.DecrementCredit(300));
                Assert.True(pos.ResetDeviceSaleLimit());
                Assert.Equal(PosDeviceResult.Success, pos.DecrementCredit(300));
                Assert.Equal(PosDeviceResult.Success, pos.GetSaleInfo(out var total, out var count));
                Assert.Equal(new long[] { 300, 1 }, new long[] { total, count });
                Assert.Throws<HardwareException>(() => pos.SetSectorKey(1, MifareDeviceKeyType.KeyB, "A1B2C3"));
                pos.Disconnect();
            }
            Assert.True(PosDeviceRecord.TryParse("000000071403010108300000001500", out var record));
            Assert.Equal(new DateTime(2024, 3, 20, 8, 30, 0), record.DateTime);
            Assert.False(PosDeviceRecord.TryParse("000000071403130108300000001500", out record));
        }

        // J41 over a serial line: tag and delay set and read back, cards logged while started (not the tag), records read
        // 6 a call with the pointer moved on, nothing once all are read; a delay over 255 s is refused.
        [Fact]
        public void GpsLoggerOverSerial()
        {
            using (var logger = new GpsLogger())
            {
                var gps = new GPS(logger.OpenSerial().PortNumber);
                Assert.True(gps.SetTag(12300045));
                Assert.Equal(12300045, gps.ReadTag());
                Assert.True(gps.StartGPS());
                for (var card = 1; card <= 8; card++)
                    logger.ReadCard(card);
                logger.ReadCard(12300045);
                Assert.Equal(1, logger.Beeps);

                var first = gps.GetRecords();
                Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, Array.ConvertAll(first, r => (int)r.ID));
                Assert.Equal(35.6892, first[0].Latitude, 4);
                Assert.True(gps.IncreasePointer());
                Assert.Equal(new[] { 7, 8 }, Array.ConvertAll(gps.GetRecords(), r => (int)r.ID));
                Assert.True(gps.IncreasePointer());
                Assert.Null(gps.GetRecords());
                Assert.True(gps.StopGPS());
                Assert.False(logger.Running);

                Assert.True(gps.SetDelay(30));
                Assert.Equal(30, gps.ReadDelay());
                Assert.Throws<Exception>(() => gps.SetDelay(256));
                gps.Disconnect();
            }
        }

        // J41 on any link (GPS(Connection), here TCP): records read and saved to a file come back from the file; a missing
        // file throws.
        [Fact]
        public void GpsLoggerOverTcpAndRecordFile()
        {
            using (var logger = new GpsLogger())
            {
                var gps = new GPS(ConnectionFactory.CreateTCPIPConnection("127.0.0.1", logger.ListenTcp(), 0, 5000, 2000));
                Assert.True(gps.StartGPS());
                logger.ReadCard(4711);
                var records = gps.GetRecords();
                Assert.Equal(4711, Assert.Single(records).ID);
                gps.Disconnect();

                var file = Path.GetTempFileName();
                try
                {
                    File.WriteAllText(file, string.Join("\r\n", logger.Records) + "\r\nFFFF\r\n");
                    var fromFile = GPS.GetRecordsFromFile(file);
                    Assert.Equal(records[0].DateTime, Assert.Single(fromFile).DateTime);
                }
                finally
                {
                    File.Delete(file);
                }
                Assert.Throws<Exception>(() => GPS.GetRecordsFromFile(file));
            }
        }

        // J43: a landscape photo becomes a 480x640 24-bit JPEG, fitted on white (Safe) or stretched (24); a missing photo throws.
        [Fact]
        public void PhotoBecomesJpeg480x640()
        {
            var dir = Path.Combine(Path.GetTempPath(), "pos-photo-" + Guid.NewGuid().ToString("N"));
            var photo = Path.Combine(dir, "photo.png");
            Directory.CreateDirectory(dir);
            try
            {
                using (var bitmap = new Bitmap(1000, 500, PixelFormat.Format32bppArgb))
                {
                    using (var graphics = Graphics.FromImage(bitmap))
                        graphics.Clear(Color.Navy);
                    bitmap.Save(photo, ImageFormat.Png);
                }
                Assert.True(ImageHelper.ConvertToJpegSafe(photo, Path.Combine(dir, "out", "safe.jpg")));
                Assert.True(ImageHelper.ConvertToJpeg24(photo, Path.Combine(dir, "stretched.jpg")));
                foreach (var output in new[] { Path.Combine(dir, "out", "safe.jpg"), Path.Combine(dir, "stretched.jpg") })
                    using (var jpeg = new Bitmap(output))
                    {
                        Assert.Equal(ImageFormat.Jpeg, jpeg.RawFormat);
                        Assert.Equal(new object[] { 480, 640, PixelFormat.Format24bppRgb }, new object[] { jpeg.Width, jpeg.Height, jpeg.PixelFormat });
                        var corner = jpeg.GetPixel(2, 2);
                        Assert.Equal(output.EndsWith("safe.jpg"), corner.R > 200 && corner.G > 200 && corner.B > 200);
                    }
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
