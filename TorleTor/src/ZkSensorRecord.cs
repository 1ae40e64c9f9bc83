using System;
using System.Text;
using TorleTor.Enum;

namespace TorleTor
{

    /// <summary>
    /// Represents a record that has been received from clocks. داده ایی که توسط دستگاه مدیریت اثر انگشت ارسال شده باشد
    /// </summary>
    public class ZkSensorRecord : Record
    {
        #region Private parameters
        /// <summary>
        /// Offsets match SensorRecord: the command is byte 1, the param is bytes 2..5, the size is
        /// bytes 6..9, the scan state is byte 10 and anything after byte 12 is extra data.
        /// </summary>
        private byte _command;
        private long _param;
        private long _paramFirstHalf;
        private long _paramSecondHalf;
        private long _size;
        private long _sizeFirstHalf;
        private long _sizeSecondHalf;
        private byte[] _extraData;
        private ScanStateZk _scanStateZk;
        private int _helperForTwoPartFields;
        #endregion

        #region Properties
        /// <summary>
        /// Command field in the received data. فیلد فرمان در داده دریافت شده
        /// </summary>
        public byte Command { get { return _command; } set { _command = value; } }
        /// <summary>
        /// Param in received data. فیلد پارامتر در داده دریافت شده
        /// </summary>
        public long Param { get { return _param; } set { _param = value; } }
        /// <summary>
        /// The first half of param field. نصف اول پارامتر
        /// </summary>
        public long ParamFirstHalf { get { return _paramFirstHalf; } set { _paramFirstHalf = value; } }
        /// <summary>
        /// The second half of param field. نصف دوم پارامتر
        /// </summary>
        public long ParamSecondHalf { get { return _paramSecondHalf; } set { _paramSecondHalf = value; } }
        /// <summary>
        /// Parameters lenght field in the received data. فیلد طول پارامتر در داده دریافت شده
        /// </summary>
        public long Size { get { return _size; } set { _size = value; } }
        /// <summary>
        /// The first half of the field Parameters lenght. نصف اول طول پارامتر
        /// </summary>
        public long SizeFirstHalf { get { return _sizeFirstHalf; } set { _sizeFirstHalf = value; } }
        /// <summary>
        /// The second half of the field Parameters lenght. نصف دوم طول پارامتر
        /// </summary>
        public long SizeSecondHalf { get { return _sizeSecondHalf; } set { _sizeSecondHalf = value; } }
        /// <summary>
        /// Extra data in received data. فیلد داده های اضافی در داده دریافت شده
        /// </summary>
        public byte[] ExtraData { get { return _extraData; } set { _extraData = value; } }
        /// <summary>
        /// Scan state of received data. فیلد وضعیت اسکن در داده دریافت شده
        /// </summary>
        public ScanStateZk ScanStateZk { get { return _scanStateZk; } set { _scanStateZk = value; } }
        /// <summary>
        /// This property solves problem of having one more byte in two part scenario
        /// این پراپرتی مشکل بایت اضافه ایی که در دو تکه ارائه کردن مقدار پیش می آید را حل می کند
        /// </summary>
        public int HelperForTwoPartFields { get { return _helperForTwoPartFields; } set { _helperForTwoPartFields = value; } }
        #endregion

        #region Methods

        /// <summary>
        /// change data types 
        /// </summary>
        /// <returns></returns>
        public SensorRecord ConvertToSensorRecord()
        {
            var newSensorRecord = new SensorRecord();
            newSensorRecord.ID = this.ID;
            newSensorRecord.Command = this.Command;
            newSensorRecord.Size = (int)this.Size;
            newSensorRecord.Param = (int)this.Param;
            newSensorRecord.DateTime = this.DateTime;
            // Size and Param are long here and are cast to int, so values above int.MaxValue wrap
            // around.
            newSensorRecord.ScanState = this.ScanStateZk.ToScanState();
            return newSensorRecord;
        }

        /// <summary>
        /// The date comes from the low three bytes of Param (years after 2000, then month, then
        /// day), and the time from extra-data bytes 0, 1 and 3. Byte 2 is skipped.
        /// </summary>
        public void CalcDateTime()
        {
            try
            {
                if (_extraData != null)
                {
                    // Runs only for short frames, those with Size below 16, that carry extra data.
                    // An invalid date leaves DateTime unchanged, and any failure is swallowed.
                    if (Size < 16)
                    {
                        byte h = _extraData[0];
                        byte m = _extraData[1];
                        byte s = _extraData[3];

                        // BitConverter gives little-endian bytes on the usual platforms; for
                        // example, Param 0x0C0318 gives year 2024, month 3 and day 12.
                        byte[] dates = BitConverter.GetBytes(Param);
                        try
                        {
                            // The parts are passed straight to the constructor as year, month and
                            // day, so the machine's date settings do not affect them.
                            this.DateTime = new DateTime(2000 + dates[0], dates[1], dates[2], h, m, s);
                        }
                        catch
                        {

                        }

                    }
                }
            }
            catch
            {


            }

        }

        /// <summary>
        /// Parses an string to sensor records. تبدیل رشته میِاستیشن به داده هایی که توسط درستگاه ارسال شده
        /// </summary>
        /// <param name="s">Input string. رشته ورودی که از حروف اسکی تشکیل شده است</param>
        /// <returns></returns>
        public static ZkSensorRecord Parse(string s)
        {
            if (string.IsNullOrEmpty(s))
                throw new InvalidRecordException(s);
            var total = System.Text.Encoding.GetEncoding(1252).GetBytes(s);
            if (total.Length > 13)
            {
                var records = new ZkSensorRecord[total.Length / 13];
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
        /// Returns the raw code-page 1252 bytes with no frame checks.
        /// </summary>
        public static byte[] Parse2(string s)
        {
            if (string.IsNullOrEmpty(s))
                throw new InvalidRecordException(s);
            return System.Text.Encoding.GetEncoding(1252).GetBytes(s);
        }

        public static ZkSensorRecord ParseJustForReadTemplate(string s)
        {
            if (string.IsNullOrEmpty(s))
                throw new InvalidRecordException(s);
            var total = System.Text.Encoding.GetEncoding(1252).GetBytes(s);
            // The extra argument 4 picks the two-part size layout, which splits bytes 6..9 into
            // Size and HelperForTwoPartFields.
            return ParseRecord(total, 4);
        }

        public static byte[] ParseTemplate(string s)
        {
            // Called only so a malformed frame throws before the template is cut out; the parsed
            // record is not used.
            var sensorRecord = Parse(s);

            var total = System.Text.Encoding.GetEncoding(1252).GetBytes(s);
            // The template is whatever sits between a 26-byte header and a 4-byte tail. Input
            // shorter than 30 bytes makes a negative array length and throws.
            var rawTemplate = new byte[total.Length - 26 - 4];
            Array.Copy(total, 26, rawTemplate, 0, total.Length - 26 - 4);
            return rawTemplate;
        }

        /// <summary>
        /// Parses an string to sensor records. تبدیل رشته میِاستیشن به داده هایی که توسط درستگاه ارسال شده
        /// </summary>
        /// <param name="s">Input string. رشته ورودی که از حروف اسکی تشکیل شده است</param>
        /// <returns></returns>
        public static ZkSensorRecord Parse(byte[] s)
        {
            if (s == null || s.Length == 0)
                throw new InvalidRecordException("");
            return ParseRecord(s);
        }

        private static ZkSensorRecord ParseRecord(byte[] sArray)
        {
            try
            {
                var record = new ZkSensorRecord();
                record.Command = sArray[1];
                // All fields here are little-endian. The two halves split the same 4 bytes into
                // their low and high 16-bit words; for example, 01 00 02 00 gives ParamFirstHalf 1
                // and ParamSecondHalf 2.
                record.Param = ReverseAndConvertToDecimal(sArray, 2, 4);
                record.ParamFirstHalf = ReverseAndConvertToDecimal(sArray, 2, 2);
                record.ParamSecondHalf = ReverseAndConvertToDecimal(sArray, 4, 2);
                record.Size = ReverseAndConvertToDecimal(sArray, 6, 4);
                record.SizeFirstHalf = ReverseAndConvertToDecimal(sArray, 6, 2);
                record.SizeSecondHalf = ReverseAndConvertToDecimal(sArray, 8, 2);
                record.ScanStateZk = (ScanStateZk)sArray[10];
                // Bytes 11 and 12 are never stored; extra data starts at byte 13.
                if (sArray.Length > 13)
                {
                    record.ExtraData = new byte[sArray.Length - 13];
                    Array.Copy(sArray, 13, record.ExtraData, 0, sArray.Length - 13);
                }
                return record;
            }
            catch
            {
                throw new InvalidDataInRecordException(System.Text.Encoding.ASCII.GetString(sArray));
            }
        }

        /// <summary>
        /// Only 4 selects the split layout; any other value reads Size as a single 4-byte field.
        /// </summary>
        private static ZkSensorRecord ParseRecord(byte[] sArray, int indexOfTwoPartedField)
        {
            try
            {
                var record = new ZkSensorRecord();
                record.Command = sArray[1];
                int num = 0;
                try
                {
                    num = Convert.ToInt32(ReverseBytesOrderAndConvertToHexString(sArray, 5));
                }
                catch (Exception e)
                {
                }

                record.ID = num;
                record.Param = Convert.ToInt32(ReverseBytesOrderAndConvertToHexString(sArray, 5), 16);
                if (indexOfTwoPartedField == 4)
                {
                    // The two-byte reads end at index 7 and index 9, so they cover bytes 6..7 and
                    // 8..9. Each read is little-endian.
                    record.Size = Convert.ToInt32(ReverseBytesOrderAndConvertToHexStringTwoByteField(sArray, 7), 16);
                    record.HelperForTwoPartFields = Convert.ToInt32(ReverseBytesOrderAndConvertToHexStringTwoByteField(sArray, 9), 16);
                }
                else
                {
                    record.Size = Convert.ToInt32(ReverseBytesOrderAndConvertToHexString(sArray, 9), 16);
                }
                record.ScanStateZk = (ScanStateZk)sArray[10];
                return record;
            }
            catch
            {
                throw new InvalidDataInRecordException(System.Text.Encoding.ASCII.GetString(sArray));
            }
        }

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
        /// Reads count bytes at index as a little-endian unsigned value. For example, bytes 34 12
        /// with a count of 2 give 0x1234, which is 4660. count must not exceed 8, or the value
        /// overflows the long.
        /// </summary>
        public static long ReverseAndConvertToDecimal(byte[] total, int index, int count)
        {

            var fieldBytes = new byte[count];
            Array.Copy(total, index, fieldBytes, 0, count);
            var reversed = new byte[fieldBytes.Length];
            var i = 0;
            for (var j = fieldBytes.Length - 1; j >= 0; j--)
                reversed[i++] = fieldBytes[j];
            return Convert.ToInt64(ByteArrayToString(reversed), 16);
        }

        public static string ByteArrayToString(byte[] ba)
        {
            string hex = BitConverter.ToString(ba);
            return hex.Replace("-", "");
        }

        /// <summary>
        /// Two-byte form of the reverse reader; index must be at least 1, and the result has 4 hex
        /// digits.
        /// </summary>
        public static string ReverseBytesOrderAndConvertToHexStringTwoByteField(byte[] result, int index)
        {
            string temp = string.Empty;
            for (int i = index; i > (index - 2); i--)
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
        public static bool TryParse(string s, out ZkSensorRecord result)
        {
            result = new ZkSensorRecord();
            try
            {
                result = ZkSensorRecord.Parse(s);
            }
            catch (Exception)
            {
                result = null;
                return false;
            }
            return true;
        }

        public static bool TryParse(byte[] s, out ZkSensorRecord result)
        {
            result = new ZkSensorRecord();
            try
            {
                result = ZkSensorRecord.Parse(s);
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

    /// <summary>
    /// Header of a multi-packet transfer, decoded by shifting bytes into little-endian ushort and
    /// uint fields.
    /// </summary>
    public class ZkSensorRecordEx
    {
        #region Properties

        public byte Command
        {
            get; set;
        }
        public ushort NumberOfDataPackets
        {
            get;
            set;
        }
        public ushort Index
        {
            get; set;
        }
        public uint SizeOfDataBody
        {
            get;
            set;
        }
        public byte Flag
        {
            get;
            set;
        }
        #endregion

        #region Methods
        public static ZkSensorRecordEx Parse(string data)
        {
            if (data == null || data == string.Empty)
                throw new InvalidRecordException(data);
            var total = System.Text.Encoding.GetEncoding(1252).GetBytes(data);
            // Rejects only when both marker bytes are wrong, so either one alone is enough to
            // pass. The input needs at least 13 bytes, or indexing throws.
            if (total[0] != 64 && total[12] != 10)
                throw new InvalidRecordException(data);
            var record = new ZkSensorRecordEx();
            record.Command = total[1];
            ushort num = (ushort)(total[2]);
            // The packet count comes from bytes 2..3, low byte first; for example, 05 01 gives
            // 261.
            num = (ushort)(num | (ushort)(total[3] << 8));
            record.NumberOfDataPackets = num;
            num = (ushort)(total[4]);
            num = (ushort)(num | (ushort)(total[5] << 8));
            record.Index = num;
            uint num2 = (uint)(total[6]);
            num2 = num2 | ((uint)total[7] << 8);
            num2 = num2 | ((uint)total[8] << 16);
            num2 = num2 | ((uint)total[9] << 24);
            record.SizeOfDataBody = num2;
            record.Flag = total[10];
            return record;

        }
        public static bool TryParse(string data, out ZkSensorRecordEx result)
        {
            result = new ZkSensorRecordEx();
            try
            {
                result = ZkSensorRecordEx.Parse(data);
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
