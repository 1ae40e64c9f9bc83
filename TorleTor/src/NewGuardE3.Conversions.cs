/*
 * Converts between .NET values and the byte layouts of the NewGuardE3 device. A date becomes a
 * seven-byte frame whose year is stored low byte first. Four big-endian bytes are read back as a
 * UTC time counted in seconds from 1970. Three bytes become a decimal number after the bit order
 * inside each nibble is reversed. It also defines the command, result and event codes, keeps only
 * a fixed set of battery levels and maps raw result bytes onto HdlcGaudE3Results.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using static System.Threading.Thread;
using System.IO.Ports;

namespace TorleTor
{
    public partial class NewGuardE3 : Device
    {
        /// <summary>
        /// Each member's value is the byte code of that command.
        /// </summary>
        public enum CommandType
        {
            OpenGate = 0x05,
            Status = 0x06,
            BuzzerTone = 0x07,
        }
        public class ResponseReceivedEventArgs : EventArgs
        {
            /// <summary>
            /// Holds the array reference given to the constructor; the bytes are not copied, so
            /// later changes by the caller show through.
            /// </summary>
            public byte[] Data { get; private set; }
            public ResponseReceivedEventArgs(byte[] data)
            {
                this.Data = data;
            }
        }

        /// <summary>
        /// Members count up from STATUS_OK = 0, so PACKET_ERROR is 1, CRC_ERROR 2 and
        /// UNDEFINED_COMMAND_ERROR 3.
        /// </summary>
        public enum CommandResultStatus
        {
            STATUS_OK = 0x00, // تکمیل پیام ها
            PACKET_ERROR, // خظای پاکت های مربوط به موقعیت ی نادرست دیتا لینک
            CRC_ERROR,   //خظای رسیدن کرید برای بسته های ارسالی
            UNDEFINED_COMMAND_ERROR, // فرمان ناشناخته تعریف نشده
        }

        #region Internal
        public byte[] DateTimeToBytesNewGuardE3(DateTime value)
        {
            // The year goes through its hex text: 2024 gives "7E8", whose last two digits "E8"
            // become byte 0 (0xE8) and the rest "7" becomes byte 1 (0x07), so the year is stored
            // low byte first.
            var yearInHex = value.Year.ToString("X");
            var dateTo4FirstBytsInHex = yearInHex.Substring(yearInHex.Length - 2, 2);
            var dateTo5LastBytsInHex = yearInHex.Substring(0, yearInHex.Length - 2);

            var frame = new byte[7];
            frame[0] = (byte)Convert.ToInt32(dateTo4FirstBytsInHex, 16);
            frame[1] = (byte)Convert.ToInt32(dateTo5LastBytsInHex, 16);
            // Month, day, hour, minute and second are each stored as one plain binary byte, not
            // BCD.
            frame[2] = Convert.ToByte(value.Month);
            frame[3] = Convert.ToByte(value.Day);
            frame[4] = Convert.ToByte(value.Hour);
            frame[5] = Convert.ToByte(value.Minute);
            frame[6] = Convert.ToByte(value.Second);

            return frame;
        }
        private DateTime ByteToDateTimeForRecord(byte[] sencondsBytes)
        {
            // The four bytes are read as a big-endian hex count of seconds since 1970-01-01 UTC;
            // for example 00 00 01 00 gives 256 seconds, which is 00:04:16 on that day.
            var seconds = long.Parse(BytesToNumber(sencondsBytes), NumberStyles.HexNumber);
            return FromUnixTime(seconds);
        }
        private static string BytesToNumber(byte[] data)
        {
            // Prepending each byte from index 3 down to 0 leaves data[0] first, so
            // {0x12,0x34,0x56,0x78} gives "12345678"; only the first four bytes are used.
            var ret = string.Empty;
            ret = data[3].ToString("X2") + ret;
            ret = data[2].ToString("X2") + ret;
            ret = data[1].ToString("X2") + ret;
            ret = data[0].ToString("X2") + ret;
            return ret;
        }
        private DateTime FromUnixTime(long unixTime)
        {
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return epoch.AddSeconds(unixTime);
        }
        private long ConvertTo3_5Digit(byte[] input)
        {
            // Each of the three bytes becomes two hex digits: byte 0 is the head, and bytes 1 and
            // 2 form the four-digit tail.
            var hex = input[0].ToString("X");
            if (hex.Length<2) hex = "0" + hex;
            var headHex = hex;
            hex = input[1].ToString("X");
            if (hex.Length < 2) hex = "0" + hex;
            var tailHex = hex;
            hex = input[2].ToString("X");
            if (hex.Length < 2) hex = "0" + hex;
            tailHex += hex;

            // Each nibble becomes four bits and those bits are reversed, while the nibble order
            // stays the same; head 0x01 gives "0000" + "1000", which is 8.
            var headBits1 = HexToBinary(headHex[0].ToString());
            headBits1 = ReverseString(headBits1);
            var headBits2= HexToBinary(headHex[1].ToString());
            headBits2 = ReverseString(headBits2);
            var tailBits1 = HexToBinary(tailHex[0].ToString());
            tailBits1 = ReverseString(tailBits1);
            var tailBits2 = HexToBinary(tailHex[1].ToString());
            tailBits2 = ReverseString(tailBits2);
            var tailBits3 = HexToBinary(tailHex[2].ToString());
            tailBits3 = ReverseString(tailBits3);
            var tailBits4 = HexToBinary(tailHex[3].ToString());
            tailBits4 = ReverseString(tailBits4);


            // The head is written in decimal without padding and the 16-bit tail is padded to five
            // digits, then both are joined: input {0x01,0x00,0x01} gives "8" + "00008" = 800008.
            var digit1 = Convert.ToInt32(headBits1 + headBits2, 2).ToString();
            var digit2 = Convert.ToInt32(tailBits1 + tailBits2 + tailBits3 + tailBits4, 2).ToString().PadLeft(5,'0');
            return Convert.ToInt64(digit1 + digit2);
        }
        private static string HexToBinary(string hexValue)
        {
            // Only the low byte of the parsed value is used, which covers one hex digit (0 to 15);
            // the binary text is left-padded to four characters, so "5" gives "0101".
            var num = ulong.Parse(hexValue, NumberStyles.HexNumber);
            var bytes = BitConverter.GetBytes(num);
            var returnstr = string.Empty;
            returnstr += Convert.ToString(bytes[0], 2);
            var plus = string.Empty;
            if (returnstr.Length < 4)
            {
                for (var i = 0; i < 4 - returnstr.Length; i++)
                {
                    plus += "0";
                }
            }
            returnstr = plus + returnstr;
            return returnstr;
        }
        private string ReverseString(string input)
        {
            var plus = string.Empty;
            // Input shorter than four characters is zero-padded on the left before it is reversed,
            // so "101" becomes "0101" and then "1010".
            if (input.Length < 4)
            {
                for (var i = 0; i < (4 - input.Length); i++)
                    plus += "0";
                input = plus + input;
            }
            var output = string.Empty;

            for (var x = input.Length - 1; x > -1; x--)
            {
                output += input[x].ToString();
            }
            return output;
        }
        private int GetValidBatteryPowerValidPercentage(byte percent)
        {
            try
            {
                // A reading counts only when it is exactly one of these six levels; any other byte
                // gives -1.
                var validData = new byte[] { 5, 20, 40, 60, 80, 100 };
                return validData.Any(n => n == percent) ? percent : -1;
            }
            finally
            {
                _responseReceivedEvent?.Reset();
            }
        }
        private HdlcGaudE3Results FindEnumValue(byte valueToFind)
        {
            // Casting an undefined byte yields its number as text, which matches no member name,
            // so such bytes fall back to UnDefinedError.
            var isDefine = System.Enum.GetNames(typeof(HdlcGaudE3Results))
        .Any(enumName => enumName.Equals(((HdlcGaudE3Results)valueToFind).ToString(), StringComparison.OrdinalIgnoreCase));

            if (isDefine)
                return (HdlcGaudE3Results)valueToFind;
            else
                return HdlcGaudE3Results.UnDefinedError;
        }
        #endregion
        private enum GuardE2EventType
        {
            Record = 0x00,  //"Record"
            ConnectToPc = 0x01,   //"ConnectToPc"
            LowBatteryAlarm = 0x02,
            ClickWithoutValidTag = 0x03,   // "ClickWithoutValidTag"
            UnlockMemory = 0x04,   // "UnlockMemory"
            Invalid = 0x05,
            Empty = 0x06,
            Impact = 0x07,
        }
        private enum NewGuardE3EventType
        {
            Record = 0x00,  //"Record"
            /// <summary>
            /// Success is an alias of Record, so both equal 0.
            /// </summary>
            Success = Record,
            ConnectToPc = 0x01,   //"ConnectToPc"
            LowBatteryAlarm = 0x02,
            ClickWithoutValidTag = 0x03,   // "ClickWithoutValidTag"
            UnlockMemory = 0x04,   // "UnlockMemory"
            Invalid = 0x05,
            Empty = 0x06,
            Impact = 0x07,
        }
    }
}
