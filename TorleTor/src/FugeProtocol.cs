namespace TorleTor
{
    using System;
    using System.Globalization;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>پروتکل فایجه که توسط تعدادی از دستگاه‌های ساعت کار استفاده می شود.</summary>
    public class FugeProtocol : Protocol
    {
	    /// <summary>CRC چک می‌کند</summary>
	    /// <param name="cmd"></param>
	    /// <returns></returns>
	    public static bool CrcCheck(byte[] cmd)
	    {
            // A null packet fails the check instead of throwing; an empty array would still throw
            // when the last byte is read.
            if (cmd == null)
                return false;
		    int n = 0;
		    // The first byte and the trailing checksum byte are excluded, so the sum covers only
		    // the bytes between them.
		    for (int i =1; i< cmd.Length-1; i++)
		    {
			    n+=cmd[i];
		    }
		    // The checksum is the low byte of a plain sum. For example, bytes 0x63, 0x62, 0x10 sum
		    // to 0xD5, which must equal the last byte.
		    return (byte) (n & 0xff) == cmd[cmd.Length-1];
	    }

        /// <summary>CRC محاسیبه می‌کند</summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public static byte CalcCrc(byte[] cmd)
        {
            var n = 0;
            // The sum runs to the end of the array, so the caller passes a buffer whose last slot
            // is still zero; zero adds nothing, so this gives the same sum CrcCheck later
            // rebuilds.
            for (int i = 1; i < cmd.Length; i++)
            {
                n += cmd[i];
            }
            return (byte)(n & 0xff);
        }

      
        public override bool DecodePacket(ref byte[] buffer)
        {
            return CrcCheck(buffer);
        }
        
        /// <summary>String به آرایه بایت تبدیل می‌کند</summary>
        /// <param name="hexString"></param>
        /// <returns></returns>
        internal static byte[] ConvertHexStringToByteArray(string hexString)
        {
            // Each byte needs two hex digits, so an odd length cannot be split into pairs.
            if (hexString.Length%2 != 0)
            {
                throw new ArgumentException(
                    "The binary key cannot have an odd number of digits: " + hexString);
            }

            var data = new byte[hexString.Length/2];
            for (var index = 0; index < data.Length; index++)
            {
                var byteValue = hexString.Substring(index*2, 2);
                // byte.Parse with HexNumber throws FormatException on any pair that is not hex.
                data[index] = byte.Parse(byteValue, NumberStyles.HexNumber);
            }

            return data;
        }

        /// <summary> واحد کامل فایجه را ایجاد میکند</summary>
        /// <param name="command"></param>
        /// <returns></returns>
        internal byte[] CreateCommand(byte[] command)
        {
            // Room for the three header characters, the payload and one checksum byte.
            var buff = new byte[command.Length + 4];

            buff[0] = (int)'l';
            buff[1] = (int)'c';
            buff[2] = (int)'b';
            Array.Copy(command, 0, buff, 3, command.Length);

            // CalcCrc runs while the last slot is still zero and skips index 0, so the checksum
            // covers "cb" plus the payload.
            buff[command.Length + 3] = CalcCrc(buff);

            return buff;
        }
        
        /// <summary>واحد کامل فایجه را به حالت رشته ایجاد می کند</summary>
        /// <param name="command"></param>
        /// <returns></returns>
        internal string CreateStringCommand(byte[] command)
        {
            var buff = new byte[command.Length + 4];

            buff[0] = (int)'l';
            buff[1] = (int)'c';
            buff[2] = (int)'b';
            Array.Copy(command, 0, buff, 3, command.Length);

            buff[command.Length + 3] = CalcCrc(buff);
            // The hex text has no separators, so the output uses the same format
            // ConvertHexStringToByteArray reads.
            return BitConverter.ToString(buff).Replace("-", string.Empty);
        }

        /// <summary>پکتِ فایجه را کد می شود</summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public override byte[] EncodePacket(string command)
        {
            return CreateCommand(ConvertHexStringToByteArray(command));
        }

        /// <summary>پکتِ فایجه را کد می شود</summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public override byte[] EncodePacket(byte[] command)
        {
            return CreateCommand(command);
        }

        /// <summary>
        /// این متد بایت های دریافت شده را بر اساس استاندارد فایجه مورد پردازش قرار می دهد و پکت های فایجه را استخراج کرده و به شکل لیست برمی گرداند
        /// </summary>
        /// <param name="recievedBytesRepository">بایت های دریافت شده</param>
        /// <param name="packetRecieveMode">برای بهتر اساس استاندارد پرتکل</param>
        /// <param name="startBytes">لیست بایت های شروع هر پکت</param>
        /// <param name="endBytes">لیست بایت های پایان هر پکت</param>
        /// <param name="standardLength">طول استاندارد پکت فایجه</param>
        /// <returns>لیست پکت های موجود در دریافتی های دستگاه</returns>
        public override List<List<int>> ProcessRecievedData(byte[] recievedBytesRepository, bool packetRecieveMode, out List<int> startBytes, out List<int> endBytes, out int standardLength)
        {
            byte start = (byte)'l';
            byte end = (byte)'l';

            startBytes = new List<int>();
            endBytes = new List<int>();
            standardLength = 8;
            var startEndRes = new List<List<int>>();

            #region find startBytes and endBytes   

            // Every 'l' is recorded as a start. An 'l' that follows an open start also closes it,
            // with the recorded end index being the byte before that 'l'; the last open start
            // ends at the final byte of the buffer.
            for (int i = 0; i < recievedBytesRepository.Length; i++)
            {
                if (recievedBytesRepository[i] == end && startBytes.Count > endBytes.Count)
                    endBytes.Add(i - 1);
                if (recievedBytesRepository[i] == start)
                    startBytes.Add(i);
            }
            if (startBytes.Count > endBytes.Count)
                endBytes.Add(recievedBytesRepository.Length - 1);
            #endregion

            for (int i = 0; i < startBytes.Count; i++)
            {
                for (int j = 0; j < endBytes.Count; j++)
                {
                    // Only start/end pairs spanning exactly standardLength (8) bytes count as
                    // packets. For example, a start at 0 pairs with an end at 7.
                    if (endBytes[j] - startBytes[i] + 1 == standardLength)
                    {
                        // The result holds indexes into startBytes and endBytes, not byte offsets
                        // in the buffer.
                        startEndRes.Add(new List<int> { i, j });
                        // Only the first matching end is taken for each start.
                        break;
                    }
                }
            }
            return startEndRes;
        }
    }
}
