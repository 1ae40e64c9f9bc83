namespace TorleTor
{
    using System;

    internal class GNetPlus : Protocol
    {   /// <summary>نتیجه پردازش دستگاه کد می باشند</summary>
        /// <summary>
        /// The values are the raw status bytes the device sends, so GetResultType can cast byte 2
        /// straight to this enum.
        /// </summary>
        public enum GNetPlusResults : int
        {
            /// <summary>پاسخ نتیجه این پکت مثبت و موفقیت آمیز بوده</summary>
            Ack = 6,
            /// <summary>به پورت دسترسی وجود ندارد</summary>
            AccessDenied = 0xE0,
            /// <summary>دستور ارسال شده نامعتبر می باشد</summary>
            IllegalQueryCode = 0xE4,
            /// <summary>بافربرنت برنامه سریال پورت</summary>
            Overrun = 0xE6,
            /// <summary>اشتباه بودن CRC پکت های دریافتی از کامپیوتر</summary>
            CRCError = 0xE7,
            /// <summary>حافظه پورت سریال کامپیوتر پر شده</summary>
            OutofMemory = 0xED,
            /// <summary>شماره ارسالی در حد مجاز نمی باشد</summary>
            AddressNumberOutofRange = 0xEE,
            /// <summary>خطای فریم بندی و خطای ارتباط</summary>
            ErrorUnknown = 0xEF,
            /// <summary>این پاسخ از نوع عمل کرد یک کارت خوان می باشد</summary>
            Event = 18,
            /// <summary>این پیام بی مفهوم و منفی می باشد</summary>
            NAck = 0x15,
        }

        /// <summary>ارسال می‌شوند SOH که در ابتدای تمامی پکت‌های مربوط به ساعت‌های ساکن</summary>
        private const byte SOH = 1;

        /// <summary>Source MAC Address</summary>
        public byte SourceAddress { get; set; }

        /// <summary>Destination MAC Address</summary>
        public byte DestinationAddress { get; set; }

        public GNetPlus()
        {
            this.SourceAddress = 1;
            this.DestinationAddress = 1;
        }

        public GNetPlus(byte sourceAddr, byte destAddr)
        {
            this.SourceAddress = sourceAddr;
            this.DestinationAddress = destAddr;
        }

        /// <summary>CRC16 را محاسبه می کند</summary>
        private static UInt16 calcCRC16(byte[] buffer, int offset, int count)
        {
            // This is a reflected CRC-16 with polynomial 0xA001 and initial value 0xFFFF.
            UInt16 crc = 0xFFFF;
            // count is used as an exclusive end index, not a length, so callers pass buffer.Length
            // - 2 to stop before the two CRC bytes.
            for (int i = offset; i < count; i++)
            {
                crc ^= buffer[i];
                for (int j = 0; j < 8; j++)
                {
                    UInt16 b = crc;
                    crc >>= 1;
                    if ((b & 1) != 0) crc ^= 0xA001;
                }
            }

            return crc;
        }

        /// <summary>CRC16 را محاسبه می کند</summary>
        private byte[] calcCRC16(byte[] buffer, bool isCheck)
        {
            UInt16 crc = 0xFFFF;
            // In check mode the last two bytes are left out. Index 0 is always skipped.
            for (int i = 1; i < (isCheck ? buffer.Length - 2 : buffer.Length); i++)
            {
                byte b = buffer[i];
                for (int j = 0; j < 8; j++)
                {

                    crc = (UInt16)(((b ^ crc) & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
                    b >>= 1;
                }
            }
            // BitConverter gives the bytes in machine order, which is low byte first on the
            // platforms .NET Framework runs on.
            return BitConverter.GetBytes(crc);
        }

        /// <summary>کردن و کامپیوتر به دستگاه و برعکس Frame بسته های ارسال شده به منظور برقرارسازی ارتباط </summary>
        /// <param name="buffer"></param>
        /// <returns></returns>
        public override bool DecodePacket(ref byte[] buffer)
        {
            // An empty or one-byte buffer throws IndexOutOfRangeException here instead of
            // returning false.
            if (buffer[0] != SOH)
                return false;

            // Incoming replies carry this side's own address in the address slot, so they are
            // compared with SourceAddress rather than DestinationAddress.
            if (buffer[1] != SourceAddress)
                return false;

            byte[] crc = BitConverter.GetBytes(calcCRC16(buffer, 1, buffer.Length - 2));

            // On the wire the CRC is high byte first: crc[1] is the high byte and crc[0] the low
            // byte on little-endian machines.
            if ((buffer[buffer.Length - 2] != crc[1]) || (buffer[buffer.Length - 1] != crc[0]))
                return false;

            // The SOH, the address and the two CRC bytes are stripped. A 6-byte frame leaves a
            // 2-byte payload.
            var res = new byte[buffer.Length - 4];
            Array.Copy(buffer, 2, res, 0, buffer.Length - 4);
            // The caller's array is replaced only after the CRC matches; on any false return it is
            // left as it was.
            buffer = res;
            return true;
        }

        /// <summary>Packet بسته‌ای داده شده آنلاین به منظور برقراری ارتباط بین دستگاه و کامپیوتر برای تبادلات Frame
        /// کردن بسته‌های ارسال شده از </summary>        
        public bool DecodePacketOnlineEnCoder(ref byte[] buffer)
        {
            if (buffer[0] != SOH)
                return false;

            if (buffer[1] != SourceAddress)
                return false;

            byte[] crc = BitConverter.GetBytes(calcCRC16(buffer, 1, buffer.Length - 2));
            //order is important, first lower byte then upper byte
          
            if ((buffer[buffer.Length - 2] != crc[1]) || (buffer[buffer.Length - 1] != crc[0]))
                return false;
            else
            {
                // Two more header bytes are dropped than in DecodePacket, so the payload starts at
                // index 4. A frame shorter than 6 bytes throws.
                var res = new byte[buffer.Length - 6];

                Array.Copy(buffer, 4, res, 0, buffer.Length - 6);
                buffer = res;
                return true;
            }
        }
        /// <summary>به منظور ارسل به دستگاه Packet تبدیل رشته‌های قالب رشته</summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public override byte[] EncodePacket(string command)
        {
            // An odd-length command drops its last digit from the size, and Substring then throws
            // on the final single character.
            var res = new byte[command.Length / 2 + 4];

            res[0] = SOH;
            res[1] = this.DestinationAddress;
            for (int i = 0; i < command.Length; i = i + 2)
                res[i / 2 + 2] = Convert.ToByte(command.Substring(i, 2), 16);

            // The CRC covers the address and the payload (indexes 1 to Length-3) and leaves out
            // the SOH.
            var crc = calcCRC16(res, 1, res.Length - 2);
            var ByteResult = BitConverter.GetBytes(crc);
            // The high byte comes first, matching what DecodePacket expects.
            res[(command.Length / 2) + 2] = ByteResult[1];
            res[(command.Length / 2) + 3] = ByteResult[0];
            return res;
        }

        /// <summary>بسته دریافتی به نتایج قابل درک و پردازش تبدیل می کند GetResultType</summary>
        public static GNetPlusResults GetResultType(byte[] packet)
        {
            if (packet == null || packet.Length == 0)
                throw new ArgumentNullException();

            if (packet[0] == (byte)GNetPlusResults.Ack)
                return GNetPlusResults.Ack;

            if (packet[0] == (byte)GNetPlusResults.Event)
                return GNetPlusResults.Event;

            // Any first byte other than ACK, Event or NAK, or a NAK that is not exactly 3 bytes,
            // is rejected. The message is the array's type name, not its contents.
            if (packet[0] != (byte)GNetPlusResults.NAck || packet.Length != 3)
                throw new InvalidRecordException(packet.ToString());

            // For a NAK, the third byte holds the status code.
            return (GNetPlusResults)(int)packet[2];
        }

        /// <summary>تبدیل آرایه بایت به رشته هگزادسیمال</summary>
        /// <param name="data"></param>
        /// <param name="offset">موقعیت شروع از ابتدای آرایه</param>
        /// <param name="count">تعداد بایت‌ها</param>
        /// <returns></returns>
        private static string BytesToNumber(byte[] data, int offset, int count)
        {
            var hex = string.Empty;
            for (var index = 0; index < count; index++)
            {
                // The bytes are read big-endian: the first byte is the most significant. For
                // example, {0x01, 0x02} gives "0102".
                hex += data[offset + index].ToString("X2");
            }
            return hex;
        }
          
        
         /// <summary>تبدیل آرایه بایت به عدد 16 بیتی</summary>
        public static short BytesToInt16(byte[] data, int offset, int count)
        {
            // With HexNumber, a value whose high bit is set becomes negative. For example, "FFFF"
            // parses to -1. More than 4 digits overflows.
            return short.Parse(BytesToNumber(data, offset, count),
                System.Globalization.NumberStyles.HexNumber);
        }

        /// <summary>تبدیل آرایه بایت به عدد 16 بیتی</summary>
        public static short BytesToInt16(byte[] data)
        {
            return BytesToInt16(data, 0, data.Length);
        }

        /// <summary>تبدیل آرایه بایت به عدد 32 بیتی</summary>
        public static int BytesToInt32(byte[] data, int offset, int count)
        {
            // Eight hex digits fill an int, so more than 4 bytes throws OverflowException.
            return int.Parse(BytesToNumber(data, offset, count),
                System.Globalization.NumberStyles.HexNumber);
        }


        /// <summary>تبدیل آرایه بایت به عدد 32 بیتی</summary>
        public static uint BytesToUInt32(byte[] data, int offset, int count)
        {
            return uint.Parse(BytesToNumber(data, offset, count),
                System.Globalization.NumberStyles.HexNumber);
        }

        /// <summary>تبدیل آرایه بایت به عدد 32 بیتی</summary>
        public static int BytesToInt32(byte[] data)
        {
            return BytesToInt32(data, 0, data.Length);
        }

        /// <summary>تبدیل آرایه بایت به عدد 64 بیتی</summary>
        public static long BytesToInt64(byte[] data, int offset, int count)
        {
            // Up to 8 bytes fit; "FFFFFFFFFFFFFFFF" parses to -1.
            return long.Parse(BytesToNumber(data, offset, count),
                       System.Globalization.NumberStyles.HexNumber);
        }

        /// <summary>تبدیل آرایه بایت به عدد 64 بیتی</summary>
        public static long BytesToInt64(byte[] data)
        {
            return BytesToInt64(data, 0, data.Length);
        }
    }
}
