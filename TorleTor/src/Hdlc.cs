/*
 * Wraps commands in HDLC frames and reads them back for the Protocol base. An outgoing command
 * first goes through the encryption step, then into an HdlcPacket built from the source and
 * destination addresses, and GetHdlcBytes produces the wire bytes. Incoming streams are split on
 * 0x7E flag bytes into frame index pairs. DecodePacket only applies the decryption step. Both the
 * encryption and decryption steps depend on EncryptionMode, and LoadSession reads a key from a
 * session packet through that same step. Static helpers convert between bytes and little-endian
 * numbers, dates and strings.
 */
namespace TorleTor
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text;

    public class Hdlc : Protocol
    {
        /// <summary>کلید</summary>
        short _key;

        /// <summary>
        /// Represent Size Of IponStamp
        /// </summary>
        public const int IPD = 20;

        /// <summary>MAC آدرس</summary>
        public byte SourceAddress { get; set; }
        /// <summary>MAC آدرس</summary>
        public byte DestinationAddress { get; set; }

        /// <summary>نوع نقل کردن داده ها بین کامپیوتر ها</summary>
        public EncryptionMode EncryptionMode { get; set; }

        /// <summary>Session ساخت یک </summary>
        /// <param name="sourceAddress"></param>
        /// <param name="destinationAddress"></param>
        /// <param name="encryptionMode"></param>
        public Hdlc(byte sourceAddress,
          byte destinationAddress,
          EncryptionMode encryptionMode)
        {
            this.SourceAddress = sourceAddress;
            this.DestinationAddress = destinationAddress;
            this.EncryptionMode = encryptionMode;
        }

        /// <summary>
        /// Load Key For Encryption/DesrEncryption
        /// </summary>
        /// <param name="hdlcPacket"></param>
        public void LoadSession(HdlcPacket hdlcPacket)
        {
            // The packet's data goes through the same mode-dependent decryption as received
            // frames, and only its first byte is kept as the key. Empty data makes the index
            // throw.
            var data = this.DecryptData(hdlcPacket.GetData());
            // first byte  is key
            _key = data[0];
        }

        /// <summary>تبدیل کردن رشته به یک مجموعه ای از بایت ها به صورت کاراکتر با ترتیب برای فریمبندی داده ها یه شماری که بخواهند جابجا کنند بین دو سر کامپیوتری که به هم وصل هستن</summary>
        public override byte[] EncodePacket(string command)
        {
            // Code page 1252 gives one byte per character, so the byte command's length equals the
            // string's length.
            return this.EncodePacket(Encoding.GetEncoding(1252).GetBytes(command));
        }

        /// <summary>تبدیل کردن آرایه بایتی  از داده ها به یک مجموعه ای از بایت ها به صورت کاراکتر با ترتیب برای فریمبندی داده ها یه شماری که بخواهند جابجا کنند بین دو سر کامپیوتری که به هم وصل هستن</summary>
        public override byte[] EncodePacket(byte[] command)
        {
            // Encryption runs before framing, so HdlcPacket wraps the already-transformed payload.
            // With EncryptionMode.None the original array is passed on unchanged.
            var toWriteData = this.EncryptData(command);

            var hdlcPacket = new HdlcPacket(
                toWriteData,
                this.SourceAddress,
                this.DestinationAddress);

            return hdlcPacket.GetHdlcBytes();
        }

        /// <summary>Packet باز کردن </summary>
        public override bool DecodePacket(ref byte[] buffer)
        {
            // No flag, address or checksum check happens here: the buffer is replaced by its
            // decrypted form and true is returned whenever the mode does not throw.
            buffer = this.DecryptData(buffer);
            return true;
        }
        
        /// <summary>
        /// Each frame runs from one 0x7E flag to the next. Two flags side by side close one frame and open the next, so
        /// the second is taken as a start. Bytes before the first flag belong to no frame.
        /// </summary>
        public override List<List<int>> ProcessRecievedData(byte[] recievedBytesRepository, bool packetRecieveMode, out List<int> startBytes, out List<int> endBytes, out int standardLength)
        {
            startBytes = new List<int>();
            endBytes = new List<int>();
            // Zero means frames have no fixed length; a frame is bounded only by its flags.
            standardLength = 0;
            var startEndRes = new List<List<int>>();
            for (var i = 0; i < recievedBytesRepository.Length; i++)
            {
                if (recievedBytesRepository[i] != 0x7E)
                    continue;
                // When the counts are equal the right side is never evaluated, so an empty
                // startBytes list is not indexed. Trace for 7E 7E 41 7E: i=0 opens start 0; i=1 is
                // adjacent, so start 0 is dropped and 1 recorded; i=3 closes it, giving the pair
                // {0,0} with startBytes [1] and endBytes [3].
                if (startBytes.Count == endBytes.Count || i == startBytes[startBytes.Count - 1] + 1)
                {
                    if (startBytes.Count != endBytes.Count)
                        startBytes.RemoveAt(startBytes.Count - 1);
                    startBytes.Add(i);
                }
                else
                {
                    endBytes.Add(i);
                    // Each pair holds positions in the startBytes and endBytes lists, not byte
                    // offsets. A start that is still open when the buffer ends produces no pair.
                    startEndRes.Add(new List<int> { startBytes.Count - 1, endBytes.Count - 1 });
                }
            }
            return startEndRes;
        }

        /// <summary>رمزگزاری اطلاعات</summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private IEnumerable<byte> EncryptData(byte[] data)
        {
            // Only EncryptionMode.None returns data; Aes and any other value throw
            // ArgumentOutOfRangeException, so EncodePacket fails in those modes.
            switch (this.EncryptionMode)
            {
                case EncryptionMode.None:
                    return data;
                case EncryptionMode.Aes:
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>DecryptData</summary>
        /// <param name="buffer"></param>
        /// <returns></returns>
        private byte[] DecryptData(byte[] buffer)
        {
            // Mirrors EncryptData: None returns the same array, every other mode throws, which
            // also makes DecodePacket and LoadSession throw.
            switch (this.EncryptionMode)
            {
                case EncryptionMode.None:
                    return buffer;
                case EncryptionMode.Aes:
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>ساخت پکت درخواست Session</summary>
        /// <param name="sourceAddress"></param>
        /// <param name="destAddress"></param>
        /// <param name="encryptionMode"></param>
        /// <returns></returns>
        public static byte[] GetSessionRequestPacket(
            byte sourceAddress,
            byte destAddress,
            EncryptionMode encryptionMode)
        {
            // The request payload is a single byte: 0 when no encryption is asked for, 1 for any
            // other mode.
            var data = new byte[] { encryptionMode == EncryptionMode.None ? (byte)(0) : (byte)(1) };
            var hdlcPacket = new HdlcPacket(
                data,
                sourceAddress, destAddress,
                false, false, false, true);

            return hdlcPacket.GetHdlcBytes();
        }
        public static byte[] GetSessionRequestPacket(
          byte sourceAddress,
          byte destAddress,
          EncryptionMode encryptionMode,
            int guardSerial,
            int guardId)
        {
            var data = new byte[] { encryptionMode == EncryptionMode.None ? (byte)(0) : (byte)(1) };
            var hdlcPacket = new HdlcPacket(
                data,
                sourceAddress, destAddress,
                false, false, false, true);

            // Builds the same one-byte request as the shorter overload, but the bytes come from
            // the GetHdlcBytes overload that takes the guard serial and id.
            return hdlcPacket.GetHdlcBytes(guardSerial, guardId, false);
        }

        /// <summary>تبدیل آرایه بایت به رشته هگزادسیمال</summary>
        /// <param name="data"></param>
        /// <param name="offset">موقعیت شروع از ابتدای آرایه</param>
        /// <param name="count">تعداد بایت‌ها</param>
        /// <returns></returns>
        private static string BytesToNumber(byte[] data, int offset, int count)
        {
            var res = string.Empty;
            for (var i = 0; i < count; i++)
            {
                // Prepending each byte's hex reverses the order, so bytes are read little-endian:
                // {0x34, 0x12} gives "1234", which parses to 0x1234 = 4660.
                res = data[offset + i].ToString("X2") + res;
            }
            return res;
        }

        /// <summary>تبدیل آرایه بایت به عدد 16 بیتی</summary>
        public static short BytesToInt16(byte[] data, int offset, int count)
         {
            // Hex parsing of a signed type reads the digits as two's complement, so "FFFF" yields
            // -1. More than two bytes gives more than four digits, which overflows short and
            // throws.
            return short.Parse(BytesToNumber(data, offset, count),
                NumberStyles.HexNumber);
        }

        /// <summary>تبدیل آرایه بایت به عدد 16 بیتی</summary>
        public static short BytesToInt16(byte[] data)
        {
            return BytesToInt16(data, 0, data.Length);
        }
        public static int BytesToInt32(byte[] data, int offset, int count)
        {
            return int.Parse(BytesToNumber(data, offset, count),
                NumberStyles.HexNumber);
        }

        public static uint BytesToUInt32(byte[] data, int offset, int count)
        {
            return uint.Parse(BytesToNumber(data, offset, count),
                NumberStyles.HexNumber);
        }

        public static int BytesToInt32(byte[] data)
        {
            return BytesToInt32(data, 0, data.Length);
        }

        public static uint BytesToUInt32(byte[] data)
        {
            // Unlike the other single-argument overloads, this always reads exactly the first four
            // bytes, whatever the array's length.
            return BytesToUInt32(data, 0, 4);
        }

        public static long BytesToInt64(byte[] data, int offset, int count)
        {
            return long.Parse(BytesToNumber(data, offset, count),
                NumberStyles.HexNumber);
        }

        public static long BytesToInt64(byte[] data)
        {
            return BytesToInt64(data, 0, data.Length);
        }

        public static byte[] Int16ToBytes(short value)
        {
            var result = new byte[2];

            // Low byte first, matching BytesToInt16: 0x1234 becomes {0x34, 0x12}.
            result[0] = (byte)(value & 0xFF);
            result[1] = (byte)((value >> 0x08) & 0xFF);

            return result;
        }

        public static byte[] Int32ToBytes(int value)
        {
            var result = new byte[4];

            result[0] = (byte)(value & 0xFF);
            result[1] = (byte)((value >> 0x08) & 0xFF);
            result[2] = (byte)((value >> 0x10) & 0xFF);
            result[3] = (byte)((value >> 0x18) & 0xFF);

            return result;
        }

        public static byte[] Int64ToBytes(long value)
        {
            var result = new byte[8];
            // Same little-endian order as Int32ToBytes, extended to eight bytes.
            result[0] = (byte)(value & 0xFF);
            result[1] = (byte)((value >> 0x08) & 0xFF);
            result[2] = (byte)((value >> 0x10) & 0xFF);
            result[3] = (byte)((value >> 0x18) & 0xFF);
            result[4] = (byte)((value >> 0x20) & 0xFF);
            result[5] = (byte)((value >> 0x28) & 0xFF);
            result[6] = (byte)((value >> 0x30) & 0xFF);
            result[7] = (byte)((value >> 0x38) & 0xFF);
            return result;
        }


        public static DateTime BytesToDateTime(byte[] data, int offset, int count)
        {
            // The year is two little-endian bytes: {0xE8, 0x07} gives 0x07E8 = 2024. The month
            // through second bytes are taken as plain binary values; formatting with D2 and
            // parsing back leaves the number unchanged.
            int year = (data[offset + 1] << 8) + data[offset];
            int month = int.Parse(data[offset + 2].ToString("D2"));
            int day = int.Parse(data[offset + 3].ToString("D2"));
            int hour = int.Parse(data[offset + 4].ToString("D2"));
            int minute = int.Parse(data[offset + 5].ToString("D2"));
            var second = 0;
            // && binds tighter than ||. With count 0 the seconds byte is read only if the array
            // reaches offset + 6. Any count above 6 always reads it. A count from 1 to 6 leaves
            // seconds at 0.
            if (data.Length > offset + 6 && count == 0 || count > 6)
                second = int.Parse(data[offset + 6].ToString("D2"));
            // Years above 1800 are taken as Gregorian. Smaller years, such as 1403, are read as
            // Persian calendar dates and converted to the matching DateTime.
            if (year > 1800)
            {
                var gc = new CultureInfo("en-US");
                return new DateTime(year, month, day, hour, minute, second, 0, gc.Calendar);
            }
            var pc = new PersianCalendar();
            return pc.ToDateTime(year, month, day, hour, minute, second, 0);
        }



        public static DateTime BytesToDateTime(byte[] data)
        {
            // Count 0 lets the seconds byte be used whenever the array is longer than six bytes.
            return BytesToDateTime(data, 0, 0);
        }

        public static byte[] DateTimeToBytes(DateTime value)
        {
            // DateTime.Year is always Gregorian here. The layout starts with a zero byte and puts
            // the little-endian year at bytes 1 and 2, one position later than where
            // BytesToDateTime expects it, so reading this back needs offset 1.
            var year = Convert.ToInt16(value.Year);
            var result = new byte[8];
            result[0] = 0;
            result[1] = (byte)(year & 0xFF);
            result[2] = (byte)((year >> 0x08) & 0xFF);
            result[3] = Convert.ToByte(value.Month);
            result[4] = Convert.ToByte(value.Day);
            result[5] = Convert.ToByte(value.Hour);
            result[6] = Convert.ToByte(value.Minute);
            result[7] = Convert.ToByte(value.Second);
            return result;
        }

        public static HdlcResults GetResultType(byte[] packet)
        {
            if (packet == null || packet.Length == 0)
                throw new InvalidRecordException(string.Empty);

            // Only the first byte counts, and it is cast without checking that it names a defined
            // HdlcResults value. A null or empty packet throws InvalidRecordException.
            return (HdlcResults)packet[0];
        }
        public static HdlcFullPersonItemResults GetHdlcFullPersonItemResultType(byte[] packet)
        {
            if (packet == null || packet.Length == 0)
                throw new InvalidRecordException(string.Empty);


            // Same rule as GetResultType, mapped to HdlcFullPersonItemResults.
            return (HdlcFullPersonItemResults)packet[0];
        }

        public static string BytesToString(byte[] data)
        {
            return System.Text.Encoding.UTF8.GetString(data);
        }
        public static byte[] StringToBytes(string str)
        {
            var data = new byte[str.Length];
            // The returned length is the UTF-8 byte count, which can exceed str.Length: "é"
            // becomes two bytes.
            data = System.Text.Encoding.UTF8.GetBytes(str);
            return data;
        }
    }
}
