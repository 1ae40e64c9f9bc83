using System;
using System.Drawing;
using System.Text;
using TorleTor;
using TorleTor.Enum;
using Xunit;

namespace Tests
{
    public class SensorTests
    {
        [Fact]
        public void ModuleRepliesParseOffline() // J54
        {
            // Suprema: the param carries id 12 as decimal digits.
            var frame = new byte[] { 0x40, 0x11, 0x12, 0, 0, 0, 3, 0, 0, 0, 0x61, 0, 0x0A };
            var record = SensorRecord.Parse(Encoding.GetEncoding(1252).GetString(frame));
            Assert.Equal(new[] { 12, 0x12, 3 }, new[] { (int)record.ID, record.Param, record.Size });
            Assert.Equal(ScanState.Success, record.ScanState);
            Assert.False(SensorRecord.TryParse(new byte[5], out record));

            // ZK: date in the param, time in the data after the frame; ZK's own codes convert.
            var zk = ZkSensorRecord.Parse(new byte[] { 0x70, 0x4B, 25, 3, 12, 0, 4, 0, 0, 0, 0x61, 0, 0x0A, 10, 20, 0, 30 });
            zk.CalcDateTime();
            Assert.Equal(new DateTime(2025, 3, 12, 10, 20, 30), zk.DateTime);
            Assert.Equal(new long[] { 25 | 3 << 8 | 12 << 16, 25 | 3 << 8, 12 }, new[] { zk.Param, zk.ParamFirstHalf, zk.ParamSecondHalf });
            zk.ScanStateZk = ScanStateZk.Time_Out;
            Assert.Equal(ScanState.Time_Out, zk.ConvertToSensorRecord().ScanState);
            Assert.Equal(ScanStateZk.Busy, ScanState.Busy.ToScanStateZk());

            // Packet header of a transfer: count, index, body size.
            var header = ZkSensorRecordEx.Parse(Encoding.GetEncoding(1252).GetString(new byte[] { 0x40, 0x84, 5, 1, 2, 0, 0, 2, 0, 0, 0, 0, 0x0A }));
            Assert.Equal(new uint[] { 261, 2, 512 }, new uint[] { header.NumberOfDataPackets, header.Index, header.SizeOfDataBody });

            // Users: id, template count, one bit per finger.
            var user = new byte[SensorUserZk.Length];
            user[0] = 0x2C; user[1] = 1; user[3] = 2; user[4] = 5;
            var users = SensorUserZk.GetUsers(user);
            Assert.Equal(300, users[0].UserId);
            Assert.Equal(2, users[0].TemplateCount);
            Assert.Equal(new[] { 1, 3 }, users[0].SubIds);
            Assert.Equal(new byte[] { 0x2C, 1 }, new[] { users[0].GetBytes()[0], users[0].GetBytes()[1] });
            Assert.Empty(SensorUserZk.GetUsersAsSensorUser(new byte[SensorUserZk.Length]));
        }

        [Fact]
        public void ImageBytesConvertToBitmap() // J50
        {
            var image = new byte[30];
            image[0] = 2; image[4] = 1; image[20] = 2;
            image[28] = 0x10; image[29] = 0x80;
            ImageFormat format;
            using (var bitmap = Sensor.ConvertToBitmap(image, out format))
            {
                Assert.Equal(ImageFormat.Gray, format);
                Assert.Equal(new Size(2, 1), bitmap.Size);
                Assert.Equal(Color.FromArgb(0x80, 0x80, 0x80).ToArgb(), bitmap.GetPixel(1, 0).ToArgb());
            }
            Assert.Throws<InvalidSensorImageException>(() => Sensor.ConvertToBitmap(new byte[10]));
        }
    }
}
