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
    /// <summary>J09-J13: the Clock (joined with NewClock) against the stand-in clock in stubs/Devices/Clock.</summary>
    public class ClockTests
    {
        // The record layouts: text records (plain or RS485-framed, ST-Pro or R2) and 14-byte HDLC records.
        [Fact]
        public void RecordLayouts()
        {
            var clockTime = new DateTime(2025, 1, 10);
            var record = ClockRecord.Parse("A00000123X081501051250000103\r", clockTime, DateType.Christian);
            Assert.Equal(new object[] { 123L, new DateTime(2025, 1, 5, 8, 15, 0), IOType.Enter, true, 'A' },
                         new object[] { record.ID, record.DateTime, record.IOType, record.IsLeaveOfAbsence, record.Sequence });
            Assert.Equal(new DateTime(1999, 12, 31, 23, 0, 0), ClockRecord.Parse("A000001X230012316990000000", clockTime, DateType.Christian).DateTime);
            Assert.Equal(new PersianCalendar().ToDateTime(1403, 10, 15, 9, 30, 0, 0), ClockRecord.Parse("A000001X093010151030000000", clockTime, DateType.Solar).DateTime);
            var r2 = ClockRecord.Parse("000000004225010508150001X", clockTime, DateType.Christian, true);
            Assert.Equal(new object[] { 42L, new DateTime(2025, 1, 5, 8, 15, 0), IOType.Enter }, new object[] { r2.ID, r2.DateTime, r2.IOType });

            var text = "A00000123X081501051250000103";
            var check = (char)('0' + text.Sum(c => c) % 64);
            Assert.Equal(123, ClockRecord.Parse("\u000101" + text + check + "\r", clockTime, DateType.Christian).ID);
            Assert.Throws<InvalidRecordException>(() => ClockRecord.Parse("\u000101" + text + (char)(check + 1) + "\r", clockTime, DateType.Christian));
            Assert.Throws<InvalidRecordException>(() => ClockRecord.Parse("A00000123\r", clockTime, DateType.Christian));
            Assert.Throws<InvalidRecordException>(() => ClockRecord.Parse("", clockTime, DateType.Christian));
            Assert.Throws<InvalidDataInRecordException>(() => ClockRecord.Parse("A00000abcX081501051250000103", clockTime, DateType.Christian));
            Assert.Throws<InvalidDataInRecordException>(() => ClockRecord.Parse("A00000123X081513051250000103", clockTime, DateType.Christian));

            var hdlc = new byte[] { 0x39, 0x30, 0, 0, 0, 0xE9, 0x07, 2, 3, 4, 5, 6, (byte)IOType.Exit, 0x0C };
            Assert.True(ClockRecord.TryParseHdlc(hdlc, out record, true, "ST-PRO R2"));
            Assert.Equal(new object[] { 12345L, new DateTime(2025, 2, 3, 4, 5, 6), IOType.Exit, true, true, false, ClockRecordVersion.Ver2 },
                         new object[] { record.ID, record.DateTime, record.IOType, record.Camera, record.IsMission, record.Card, record.RecordVersion });
            Assert.False(ClockRecord.TryParseHdlc(Enumerable.Repeat((byte)0xFF, 14).ToArray(), out record, false, "ST-PRO"));
            hdlc[12] = 9;
            Assert.False(ClockRecord.TryParseHdlc(hdlc, out record, false, "ST-PRO"));
            hdlc[12] = 0;
            hdlc[7] = 13;
            Assert.False(ClockRecord.TryParseHdlc(hdlc, out record, false, "ST-PRO"));
        }
    }
}
