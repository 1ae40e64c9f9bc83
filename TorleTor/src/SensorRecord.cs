using System;

namespace TorleTor
{

    /// <summary>
    /// Represents a record that has been received from from clocks. داده ایی که توسط دستگاه مدیریت اثر انگشت ارسال شده باشد
    /// </summary>
    public class SensorRecord : Record
    {
        #region Private Parameters
        /// <summary>
        /// Holds one fixed 13-byte frame: byte 1 is the command, bytes 2..5 the param, bytes 6..9
        /// the size and byte 10 the scan state.
        /// </summary>
        private byte _command;
        private int _size;
        private int _param;
        private ScanState _scanState;
        #endregion

        #region Properties
        /// <summary>
        /// Command field in the received data. فیلد فرمان در داده دریافت شده
        /// </summary>
        public byte Command { get { return _command; } set { _command = value; } }
        /// <summary>
        /// Size in received data. فیلد سایز در داده دریافت شده
        /// </summary>
        public int Size { get { return _size; } set { _size = value; } }
        /// <summary>
        /// Param in received data. فیلد پارامتر در داده دریافت شده
        /// </summary>
        public int Param { get { return _param; } set { _param = value; } }
        /// <summary>
        /// Scan state of received data. فیلد وضعیت اسکن در داده دریافت شده
        /// </summary>
        public ScanState ScanState { get { return _scanState; } set { _scanState = value; } }

        /// <summary>
        /// Quality shares storage with Size, so writing either one overwrites the other.
        /// </summary>
        public int Quality
        {
            get { return Size; }
            set { Size = value; }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Parses an string to sensor records. تبدیل رشته میِاستیشن به داده هایی که توسط درستگاه ارسال شده
        /// </summary>
        /// <param name="s">Input string. رشته ورودی که از حروف اسکی تشکیل شده است</param>
        /// <returns></returns>
        public static SensorRecord Parse(string s)
        {
            if (string.IsNullOrEmpty(s))
                throw new InvalidRecordException(s);
            // Code page 1252 maps each char below 256 to one byte, so a 13-char string gives 13
            // bytes.
            var total = System.Text.Encoding.GetEncoding(1252).GetBytes(s);
            // Each full 13-byte chunk is parsed, but those results are dropped; only the whole
            // buffer parsed at the end is returned, and any chunk that fails to parse throws.
            if (total.Length > 13)
            {
                // Trailing bytes past the last full 13-byte chunk are ignored here; for example,
                // 30 bytes give 2 chunks.
                var records = new SensorRecord[total.Length / 13];
                var temp = new byte[13];
                for (var i = 0; i < total.Length / 13; i++)
                {
                    Array.Copy(total, i * 13, temp, 0, 13);
                    records[i] = ParseRecord(temp);
                }
            }
            return ParseRecord(total);
        }

        /// <summary>
        /// Parses an string to sensor records. تبدیل رشته میِاستیشن به داده هایی که توسط درستگاه ارسال شده
        /// </summary>
        /// <param name="s">Input string. رشته ورودی که از حروف اسکی تشکیل شده است</param>
        /// <returns></returns>
        public static SensorRecord Parse(byte[] s)
        {
            if (s == null || s.Length == 0)
                throw new InvalidRecordException("");
            return ParseRecord(s);
        }

        /// <summary>
        /// Input needs at least 11 bytes, because byte 10 is read; anything shorter ends in
        /// InvalidDataInRecordException.
        /// </summary>
        private static SensorRecord ParseRecord(byte[] sArray)
        {
            try
            {
                var record = new SensorRecord();
                record.Command = sArray[1];
                int num = 0;
                try
                {
                    // Reads the 4-byte field at bytes 2..5 as hex digits but parses them as
                    // decimal, so any byte above 9 fails and ID stays 0. For example, bytes 07 00
                    // 00 00 give "00000007", so ID is 7.
                    num = Convert.ToInt32(ReverseBytesOrderAndConvertToHexString(sArray, 5));
                }
                catch (Exception e)
                {
                }


                record.ID = num;
                // The same 4 bytes are read little-endian as hex; for example, 10 01 00 00 gives
                // 0x110, which is 272.
                record.Param = Convert.ToInt32(ReverseBytesOrderAndConvertToHexString(sArray, 5), 16);
                record.Size = Convert.ToInt32(ReverseBytesOrderAndConvertToHexString(sArray, 9), 16);
                record.ScanState = (ScanState)sArray[10];
                return record;
            }
            catch
            {
                throw new InvalidDataInRecordException(System.Text.Encoding.ASCII.GetString(sArray));
            }
        }
        /// <summary>
        /// Walks from index down to index-3, so the byte at index becomes the most significant and
        /// index must be at least 3. Returns 8 upper-case hex digits.
        /// </summary>
        public static string ReverseBytesOrderAndConvertToHexString(byte[] result, int index)
        {
            string temp = string.Empty;
            for (int i = index; i > (index - 4); i--)
            {
                var target = Convert.ToString(Convert.ToByte(result.GetValue(i)), 16);
                if (target.Length < 2)
                    temp += "0" + target;
                else
                    temp += target;
            }
            return temp.ToUpper();
        }
        /// <summary>
        /// Try to parse an input to sensor records.
        /// </summary>
        /// <param name="s">Input string که رشته ورودی</param>
        /// <param name="result">Result of parsing (an error occurred while parsing, a null value returned. خروجی تبدیل رشته به داده های قابل درک. در صورت خطا،
        /// نال بر گردانده می شود.</param>
        /// <returns>True, if parse was successful and false otherwise. درست، در صورتی بر گردانده می شود که جایگزین داده خروجی با مقدار نال نشده باشد.</returns>
        public static bool TryParse(string s, out SensorRecord result)
        {
            // On failure, result is always null and false is returned; no exception escapes.
            result = new SensorRecord();
            try
            {
                result = SensorRecord.Parse(s);
            }
            catch (Exception)
            {
                result = null;
                return false;
            }
            return true;
        }

        public static bool TryParse(byte[] s, out SensorRecord result)
        {
            result = new SensorRecord();
            try
            {
                result = SensorRecord.Parse(s);
            }
            catch (Exception)
            {
                result = null;
                return false;
            }
            return true;
        }
        #endregion
    }
}
